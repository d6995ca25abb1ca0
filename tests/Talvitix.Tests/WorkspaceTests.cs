using System.Net;
using System.Net.Sockets;
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

public class WorkspaceTests
{
    [Fact]
    public void Workspace_SaveNewEditKeepingOrClearingSecretDelete()
    {
        using var env = new TestEnv();
        var ws = env.Modules().Workspace;
        // As the resource dialog: a new resource comes without an id.
        var db = new WorkspaceResource { Name = "DB", Type = "postgresql", Host = "db1", Port = 5432, Modules = ["*"] };
        var siem = new WorkspaceResource { Name = "SIEM", Type = "syslog-tcp", Host = "log1", Port = 514 };
        ws.Save(db, "geheim");
        ws.Save(siem, null!);
        Assert.False(string.IsNullOrEmpty(db.Id));
        Assert.NotEqual(db.Id, siem.Id);
        Assert.Equal(2, ws.Load().Count);
        Assert.DoesNotContain("geheim", File.ReadAllText(Path.Combine(env.Paths().Root, "workspace.json")));
        Assert.Equal("geheim", ws.GetSecret(ws.Load().First(r => r.Id == db.Id)));

        var edit = ws.Load().First(r => r.Id == db.Id);
        edit.Host = "db2";
        ws.Save(edit, null!);
        Assert.Equal(("db2", "geheim"), (ws.Load().First(r => r.Id == db.Id).Host, ws.GetSecret(ws.Load().First(r => r.Id == db.Id))));
        ws.Save(edit, "");
        Assert.Null(ws.GetSecret(ws.Load().First(r => r.Id == db.Id)));

        var user = env.Modules(RoleKind.User).Workspace;
        Assert.Throws<AccessDeniedException>(() => user.Save(edit, "x"));
        Assert.Throws<AccessDeniedException>(() => user.Delete(db.Id));
        ws.Delete(db.Id);
        Assert.Equal([siem.Id], ws.Load().Select(r => r.Id));

        // A damaged file is not overwritten with what a save or delete would leave.
        var file = Path.Combine(env.Paths().Root, "workspace.json");
        File.WriteAllText(file, "[{\"name\":");
        Assert.Throws<System.Text.Json.JsonException>(() => ws.Save(edit, null!));
        Assert.Throws<System.Text.Json.JsonException>(() => ws.Delete(siem.Id));
        Assert.Equal("[{\"name\":", File.ReadAllText(file));
    }

    [Fact]
    public async Task ResourceTester_ReachesLoopbackListenerAndReportsClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var serve = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                using var c = await listener.AcceptTcpClientAsync();
                var s = c.GetStream();
                try
                {
                    if (await s.ReadAsync(new byte[4096]) > 0)
                        await s.WriteAsync("HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                }
                catch (IOException) { }
            }
        });

        var tcp = await ResourceTester.TestAsync(new WorkspaceResource { Type = "postgresql", Host = "127.0.0.1", Port = port });
        Assert.True(tcp.Ok, tcp.Message);
        var http = await ResourceTester.TestAsync(new WorkspaceResource { Type = "webhook", Url = $"http://127.0.0.1:{port}/hook" });
        Assert.Equal(new TestResult(true, "Server antwortet (HTTP 401)."), http);
        await serve;
        listener.Stop();

        Assert.False((await ResourceTester.TestAsync(new WorkspaceResource { Type = "smtp", Host = "127.0.0.1", Port = port })).Ok);
        Assert.Equal("Kein Server angegeben.", (await ResourceTester.TestAsync(new WorkspaceResource { Type = "mysql", Port = 3306 })).Message);
        Assert.Equal("Datei nicht gefunden.", (await ResourceTester.TestAsync(new WorkspaceResource { Type = "sqlite", Path = "/nicht/da.db" })).Message);
    }
}
