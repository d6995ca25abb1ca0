using System.Security.Cryptography;
using System.Text.Json;
using BmsServer;
using Talvitix.Bms;
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

/// <summary>
/// The BMS jobs through Core as the app calls them (BmsLinkStore, BmsServices, BmsAssignmentServer),
/// against the stand-in in stubs/BmsServer started in-process on a free loopback port.
/// </summary>
[Collection(nameof(RemoteSource.BmsOpener))]
public sealed class BmsServerTests : IAsyncLifetime
{
    private readonly TestEnv env = new();
    private readonly Func<string, CancellationToken, Task<Stream>>? opener = RemoteSource.BmsOpener;
    private RunningServer server = null!;
    private int devices;

    public async Task InitializeAsync() => server = await BmsStandIn.StartAsync();

    public async Task DisposeAsync()
    {
        RemoteSource.BmsOpener = opener;
        await server.DisposeAsync();
        env.Dispose();
    }

    private string TempFile(string name, int size)
    {
        var f = Path.Combine(env.Dir("files"), name);
        File.WriteAllBytes(f, RandomNumberGenerator.GetBytes(size));
        return f;
    }

    /// <summary>The link store of one more Controller (its own suite folder).</summary>
    private BmsLinkStore NewStore() =>
        new(new SuitePaths(env.Dir("device" + ++devices), new ControllerRole(RoleKind.Admin), env.Dir("machine")));

    /// <summary>A Controller paired with a fresh code; the first one paired is the BMS administrator.</summary>
    private async Task<BmsLinkStore> PairedStoreAsync(string? profileId = null)
    {
        var store = NewStore();
        await store.PairAsync(server.NewCode(profileId));
        return store;
    }

    private async Task<BmsServices> PairedAsync(string? profileId = null) => new(await PairedStoreAsync(profileId));

    [Fact]
    public async Task Pair_with_code_and_check()
    {
        var store = NewStore();
        var link = await store.PairAsync(server.NewCode());
        Assert.True(link.IsPaired);
        Assert.Equal((server.Url, server.Fingerprint, "BMS Stand-in"), (link.Url, link.Fingerprint, link.ServerName));
        var me = await store.CheckAsync();
        Assert.Equal(link.ClientId, me.ClientId);
        // A cancellation by the caller is not reported as a server timeout.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.CheckAsync(new CancellationToken(true)));
        Assert.NotNull(store.Load().LastOk);
    }

    [Fact]
    public async Task Pair_refuses_used_or_altered_code_and_pin_mismatch()
    {
        var used = server.NewCode();
        await NewStore().PairAsync(used);
        var store = NewStore();
        Assert.Equal(401, (await Assert.ThrowsAsync<BmsException>(() => store.PairAsync(used))).Status);
        var code = EnrollmentCode.Parse(server.NewCode());
        var altered = code with { Secret = code.Secret[..^1] + (code.Secret[^1] == 'A' ? 'B' : 'A') };
        Assert.Equal(401, (await Assert.ThrowsAsync<BmsException>(() => store.PairAsync(altered.Encode()))).Status);
        var otherPin = code with { Fingerprint = new string('0', 64) };
        var e = await Assert.ThrowsAsync<BmsException>(() => store.PairAsync(otherPin.Encode()));
        Assert.Equal(0, e.Status);
        Assert.Contains("Zertifikat", e.Message);
        Assert.False(store.Load().IsPaired);
        // Refused at the pin, the secret never reached the server: the code still pairs.
        Assert.True((await store.PairAsync(code.Encode())).IsPaired);
    }

    [Fact]
    public async Task Admin_pushes_profiles_and_adds_groups()
    {
        var bms = await PairedAsync();
        await bms.PushProfileAsync(new ProfileData
        {
            ProfileId = "p-sales", Name = "Vertrieb", Revision = 3, Groups = ["Nord"],
            Auth = new ProfileAuth { Method = "hello", Required = true },
        }, "key-1");
        await bms.AddGroupAsync("Süd West");
        var p = Assert.Single(await bms.ProfilesAsync());
        Assert.Equal(("p-sales", "Vertrieb", "key-1", 3), (p.Id, p.Name, p.Issuer, p.Revision));
        Assert.Equal(new AuthPolicy("hello", true), p.Auth);
        Assert.Equal(["Nord", "Süd West"], await bms.GroupsAsync());
    }

    [Fact]
    public async Task Connections_create_update_assign_delete_and_my_connections()
    {
        var admin = await PairedAsync();
        var user = await PairedAsync("p-sales");
        var id = await admin.SaveConnectionAsync(null, new ConnectionSpec("Buchhaltung", "buha.intern", Username: "anna", Password: "geheim"));
        Assert.Equal(id, await admin.SaveConnectionAsync(id, new ConnectionSpec("Buchhaltung 2", "buha.intern", 3390, Username: "anna")));
        Assert.Empty(await user.MyConnectionsAsync());
        await admin.SetAssignmentAsync(id, new Assignment(["p-sales"], []));
        var a = Assert.Single(await admin.AdminConnectionsAsync());
        Assert.Equal((id, "Buchhaltung 2", 3390), (a.Connection.Id, a.Connection.Name, a.Connection.Port));
        Assert.Equal(["p-sales"], a.Assignment.Profiles);
        Assert.Equal(new MyConnection(id, "Buchhaltung 2", "buha.intern"), Assert.Single(await user.MyConnectionsAsync()));
        await admin.DeleteConnectionAsync(id);
        Assert.Empty(await admin.AdminConnectionsAsync());
        Assert.Empty(await user.MyConnectionsAsync());
    }

    [Fact]
    public async Task Start_session_for_an_assigned_connection()
    {
        var admin = await PairedAsync();
        var user = await PairedAsync("p-sales");
        var id = await admin.SaveConnectionAsync(null, new ConnectionSpec("Labor", "labor.intern", Username: "anna", Password: "x"));
        await admin.SetAssignmentAsync(id, new Assignment(["p-sales"], []));
        Assert.StartsWith(server.Url + "/session/", await user.StartSessionAsync(id, 0));
    }

    [Fact]
    public async Task Start_session_refused_when_not_assigned_or_without_profile()
    {
        var admin = await PairedAsync();
        var user = await PairedAsync("p-sales");
        var id = await admin.SaveConnectionAsync(null, new ConnectionSpec("Labor", "labor.intern", Username: "anna", Password: "x"));
        var e = await Assert.ThrowsAsync<BmsException>(() => user.StartSessionAsync(id, 0));
        Assert.Equal((403, "Diese Verbindung ist Ihnen nicht (mehr) zugewiesen."), (e.Status, e.Message));
        e = await Assert.ThrowsAsync<BmsException>(() => admin.StartSessionAsync(id, 0));
        Assert.StartsWith("Dieser Controller ist keinem Profil zugeordnet.", e.Message);
    }

    [Fact]
    public async Task Store_limit_set_and_get()
    {
        var bms = await PairedAsync();
        await bms.SetStoreLimitAsync(512);
        Assert.Equal(512, await bms.StoreLimitAsync());
    }

    [Fact]
    public async Task Upload_in_chunks_then_download_and_delete()
    {
        var bms = await PairedAsync();
        var file = TempFile("daten.bin", 2_500_000);
        await bms.UploadToStoreAsync("pakete/daten.bin", file);
        var f = Assert.Single(await bms.StoreFilesAsync());
        Assert.Equal(("pakete/daten.bin", 2_500_000L, CatalogBuilder.HashOf(file)), (f.Path, f.Size, f.Sha256));
        var got = new MemoryStream();
        await using (var s = await bms.OpenStoreAsync("pakete/daten.bin")) await s.CopyToAsync(got);
        Assert.Equal(await File.ReadAllBytesAsync(file), got.ToArray());
        await bms.DeleteStoreFileAsync("pakete/daten.bin");
        Assert.Equal(404, (await Assert.ThrowsAsync<BmsException>(() => bms.OpenStoreAsync("pakete/daten.bin"))).Status);
    }

    [Fact]
    public async Task Upload_above_the_limit_refused_before_upload()
    {
        var bms = await PairedAsync();
        await bms.SetStoreLimitAsync(1);
        var e = await Assert.ThrowsAsync<BmsException>(() => bms.UploadToStoreAsync("pakete/gross.bin", TempFile("gross.bin", 1024 * 1024 + 1)));
        Assert.Equal(413, e.Status);
        Assert.Empty(await bms.StoreFilesAsync());
    }

    [Fact]
    public async Task Publish_installer_into_software_catalog()
    {
        var bms = await PairedAsync();
        Assert.False(await bms.HasSoftwareCatalogAsync());
        var app = await bms.PublishInstallerAsync(TempFile("Demo Setup.exe", 4096), a => { a.Version = "1.2"; return a; });
        Assert.True(await bms.HasSoftwareCatalogAsync());
        Assert.Equal(["software/catalog.json", "software/files/Demo Setup.exe"], (await bms.StoreFilesAsync()).Select(f => f.Path));
        await using var s = await bms.OpenStoreAsync("software/catalog.json");
        var listed = Assert.Single((await JsonSerializer.DeserializeAsync<SoftwareCatalog>(s, SoftwareRules.Json))!.Apps);
        Assert.Equal((app.Id, "1.2", "files/Demo Setup.exe", true), (listed.Id, listed.Version, listed.File, listed.Approved));

        // The administrator's software sources list it, read through the BMS as App sets it up.
        RemoteSource.BmsOpener = bms.OpenStoreAsync;
        var sw = new SoftwareService(env.Paths(), new HttpClient());
        sw.Stores.EnsureBmsSource();
        var loaded = await sw.LoadAsync();
        Assert.Empty(loaded.Errors);
        Assert.True(Assert.Single(loaded.Modules) is { Editable: false } m && m.App.Id == app.Id);
    }

    [Fact]
    public async Task Unreachable_bms_keeps_the_policy_and_the_other_software_sources()
    {
        var store = await PairedStoreAsync();
        var bms = new BmsServices(store);
        await bms.PublishInstallerAsync(TempFile("Demo Setup.exe", 4096), a => a);
        RemoteSource.BmsOpener = bms.OpenStoreAsync;
        var modules = env.Modules();
        var sw = new SoftwareService(env.Paths(), new HttpClient());
        sw.Stores.EnsureBmsSource();
        var folder = env.Dir("software");
        File.WriteAllBytes(Path.Combine(folder, "plain.exe"), "MZ plain"u8.ToArray());
        sw.Stores.Save(new SoftwareStore { Name = "Ordner", Location = folder });
        var profiles = new ProfileService(env.Paths(), modules, sw, env.Verifier);
        File.WriteAllText(Path.Combine(env.Paths().Root, "applied-profile.json"),
            JsonSerializer.Serialize(new AppliedProfile("Vertrieb", 1, "fp", DateTimeOffset.Now, true, "p-sales"), ProfileCodec.Json));
        var policy = new BmsAssignmentServer(store);
        await policy.SaveProfileAsync("", "p-sales", "Vertrieb", [new ModuleAssignment("crm", "required")]);
        Assert.True(await profiles.RefreshPolicyAsync(policy));
        Assert.Equal(2, (await sw.LoadAsync()).Modules.Count);

        // Restarted, the stand-in has a new certificate that no longer matches the pairing.
        await server.DisposeAsync();
        server = await BmsStandIn.StartAsync(new Uri(server.Url).Port);
        Assert.False(await profiles.RefreshPolicyAsync(policy));
        Assert.Equal("crm", Assert.Single(modules.Policy.Load()!.Items).Key);
        var loaded = await sw.LoadAsync();
        Assert.Equal("plain", Assert.Single(loaded.Modules).App.Id);
        Assert.Contains("Zertifikat", Assert.Single(loaded.Errors));
    }

    [Fact]
    public async Task Assignment_server_save_update_get_and_list()
    {
        var srv = new BmsAssignmentServer(await PairedStoreAsync());
        await srv.SaveProfileAsync("", "p-sales", "Vertrieb", [new ModuleAssignment("crm", "required")]);
        await srv.UpdateProfileAsync("p-sales", [new ModuleAssignment("crm", "optional")]);
        var set = await srv.GetByProfileAsync("p-sales");
        Assert.Equal(("p-sales", "Vertrieb", "BMS", "BMS Stand-in"), (set!.ProfileUid, set.ProfileName, set.CustomerNo, set.CustomerName));
        Assert.Equal(new ModuleAssignment("crm", "optional"), Assert.Single(set.Items));
        Assert.Equal("p-sales", Assert.Single(await srv.GetByCustomerAsync("")).ProfileUid);
        Assert.Null(await srv.GetByProfileAsync("p-none"));
    }

    [Fact]
    public async Task Assignment_server_gives_a_user_device_only_its_own_policy()
    {
        await new BmsAssignmentServer(await PairedStoreAsync()).SaveProfileAsync("", "p-sales", "Vertrieb", [new ModuleAssignment("crm", "required")]);
        var user = new BmsAssignmentServer(await PairedStoreAsync("p-sales"));
        Assert.Equal("crm", Assert.Single((await user.GetByProfileAsync("p-sales"))!.Items).Key);
        Assert.Null(await user.GetByProfileAsync("p-other"));
    }

    [Fact]
    public async Task Unpair_removes_the_link()
    {
        var store = await PairedStoreAsync();
        store.Clear();
        var bms = new BmsServices(store);
        Assert.False(bms.IsPaired);
        Assert.Equal("Nicht mit einem BMS gekoppelt.", (await Assert.ThrowsAsync<BmsException>(() => bms.MyConnectionsAsync())).Message);
        await Assert.ThrowsAsync<BmsException>(() => store.CheckAsync());
    }

    [Fact]
    public async Task Bms_access_refused_while_the_licence_gate_is_locked()
    {
        var bms = new BmsServices(await PairedStoreAsync(), new LicenseGate(() => "Keine Lizenz aktiviert."));
        await Assert.ThrowsAsync<LicenseRequiredException>(() => bms.MyConnectionsAsync());
    }
}
