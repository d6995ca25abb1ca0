/*
 * Drives a SuiteBroker end to end over its named pipe. A workspace and module settings are first
 * seeded on disk, then the broker is started and a module registered, and a SuiteClient built from
 * the returned token reads resources and settings. A raw pipe client then speaks the line protocol
 * directly to check the hello reply, an unknown command and a wrong token. A token must be
 * registered before any client call; once it is unregistered at the end, calls fail and a refusal
 * shows up in the audit log.
 */
using System.IO.Pipes;
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

public class BrokerTests
{
    [Fact]
    public async Task Broker_ServesAModuleItsOwnResourcesAndSettings_BadTokenCloses()
    {
        using var env = new TestEnv();
        var paths = env.Paths();
        var ws = new WorkspaceStore(paths);
        var settings = new ModuleSettingsStore(paths);
        // DB is offered only to demo-mod, and Fremd only to another module, so demo-mod must never
        // see Fremd.
        var db = new WorkspaceResource { Name = "DB", Type = "postgresql", Host = "db1", Port = 5432, Modules = ["demo-mod"] };
        var foreign = new WorkspaceResource { Name = "Fremd", Type = "postgresql", Host = "db9", Modules = ["other-mod"] };
        ws.Save(db, "geheim");
        ws.Save(foreign, "anderes");
        // A Modules list of "*" offers the resource to every module; Aus is disabled, so of the
        // four saved resources only DB and Log are expected below.
        ws.Save(new WorkspaceResource { Name = "Log", Type = "syslog-tcp", Host = "log1", Modules = ["*"] }, null!);
        ws.Save(new WorkspaceResource { Name = "Aus", Type = "smtp", Enabled = false, Modules = ["*"] }, null!);
        settings.Save("demo-mod", "{\n  \"level\": 3\n}");

        // As ModuleService builds it; its own pipe name keeps parallel tests apart.
        using var broker = new SuiteBroker(paths, ws, "talvitix-test-" + Guid.NewGuid().ToString("N")[..12], settings);
        broker.Start();
        var token = broker.Register("demo-mod");
        var client = SuiteClient.Create(broker.PipeName, token);

        var all = await client.GetResourcesAsync();
        Assert.Equal(["DB", "Log"], all.Select(r => r.Name));
        // The secret saved with DB travels with the resource, and the postgresql type is reported
        // under the kind database.
        Assert.Equal(("geheim", "database"), (all[0].Secret, all[0].Kind));
        // Filtering by the kind siem keeps only the syslog-tcp resource.
        Assert.Equal(["Log"], (await client.GetResourcesAsync("siem")).Select(r => r.Name));
        // The lowercase name db resolves to DB.
        Assert.Equal("db1", (await client.GetResourceAsync("db"))!.Host);
        // Asking by id for another module's resource throws rather than returning null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetResourceAsync(foreign.Id));
        Assert.Equal(3, (await client.GetSettingsAsync())!.Value.GetProperty("level").GetInt32());
        // A module with no saved settings gets null, not an empty object.
        Assert.Null(await SuiteClient.Create(broker.PipeName, broker.Register("free-mod")).GetSettingsAsync());

        await using (var pipe = new NamedPipeClientStream(".", broker.PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous))
        {
            await pipe.ConnectAsync(5000);
            var w = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
            var r = new StreamReader(pipe);
            // Each request is one JSON line carrying the token, and the hello reply names the
            // module and protocol 1.
            await w.WriteLineAsync($"{{\"cmd\":\"hello\",\"token\":\"{token}\"}}");
            Assert.Equal("{\"ok\":true,\"module\":\"demo-mod\",\"protocol\":1}", await r.ReadLineAsync());
            await w.WriteLineAsync($"{{\"cmd\":\"delete\",\"token\":\"{token}\"}}");
            Assert.Contains("Unbekannter Befehl", await r.ReadLineAsync());
            // After a wrong token the broker answers once with an error and then closes the pipe,
            // so the next read hits end of stream and returns null.
            await w.WriteLineAsync("{\"cmd\":\"hello\",\"token\":\"falsch\"}");
            Assert.StartsWith("{\"ok\":false,\"error\":\"Token ung", await r.ReadLineAsync());
            Assert.Null(await r.ReadLineAsync());
        }

        broker.Unregister(token);
        // Once the token is unregistered, the same client is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetResourcesAsync());
        Assert.Contains("abgelehnt", File.ReadAllText(Path.Combine(paths.Root, "audit.log")));
    }
}
