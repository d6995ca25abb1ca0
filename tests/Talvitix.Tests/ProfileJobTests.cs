/*
 * Tests profiles. These cover drafts, building ProfileData from a draft, signed and
 * password-encrypted export, inspection, trust and opening. They also cover applying a profile on
 * a second suite root, staging it for an account and applying it pending, and deriving a module
 * policy from a profile. Suite roots "a" and "b" in one TestEnv act as the exporting and the
 * receiving machine. SourceMachine prepares root "a" with a feed, a licence, an installed module,
 * a software source, a resource with a secret and module settings. Draft and Exported reuse that
 * setup in every test.
 */
using System.Text.Json;
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

public class ProfileJobTests
{
    /// <summary>
    /// This password is accepted, while the seven-character "zu-kurz" is refused on export.
    /// </summary>
    const string Password = "ein-langes-passwort";

    /// <summary>The profile service of App.CreateAdminContext on the given suite root.</summary>
    static ProfileService Profiles(TestEnv env, ModuleService modules, string suite, RoleKind role = RoleKind.Admin) =>
        new(env.Paths(role, suite), modules, new SoftwareService(env.Paths(role, suite), new HttpClient()), env.Verifier);

    /// <summary>Machine "a": licensed, demo-mod installed from the feed, a software source, a connection with secret, module settings.</summary>
    static async Task<(ProfileService Profiles, ModuleService Modules, string Feed, SoftwareStore Store, WorkspaceResource Db)> SourceMachine(TestEnv env)
    {
        var feed = env.Dir("feed");
        var m = TestEnv.Package(feed, "demo-mod", "1.0.0");
        // The int setting "level" allows 1 to 5, which Build checks for every value given in a
        // draft.
        m.Settings = [new SettingDef { Key = "level", Label = "Stufe", Type = "int", Min = 1, Max = 5 }];
        var optional = TestEnv.Package(feed, "other-mod", "1.0.0");
        // other-mod shares the definition, so a value given for it is validated the same way.
        optional.Settings = m.Settings;
        env.Feed(feed, 1, m, optional);
        var modules = await env.Licensed(feed, "a");
        await modules.InstallOrUpdateAsync("demo-mod");
        var store = new SoftwareStore { Name = "Ordner", Location = env.Dir("software") };
        new SoftwareStoreService(env.Paths(suite: "a"), new HttpClient()).Save(store);
        var db = new WorkspaceResource { Name = "DB", Type = "postgresql", Host = "db1", Port = 5432, Modules = ["demo-mod"] };
        // The secret is passed apart from the resource; later it must reappear after applying and
        // never appear in the exported file as text.
        modules.Workspace.Save(db, "geheim");
        // Level 2 is this machine's own value, which FromThisMachineAsync takes over into a draft.
        modules.ModuleSettings.Save("demo-mod", "{\"level\":2}");
        return (Profiles(env, modules, "a"), modules, feed, store, db);
    }

    /// <summary>
    /// The e-mail has a leading space and capitals, which Build turns into lowercase without the
    /// space; demo-mod is both required and optional, and ModuleValues sets level 4 over the level
    /// 1 of ModuleSettingsJson.
    /// </summary>
    static ProfileDraft Draft(TestEnv env, SoftwareStore store, WorkspaceResource db) => new()
    {
        Name = "Büro", IncludeFeed = true, LicenseKey = env.License(DateTimeOffset.UtcNow.AddDays(30)),
        User = new ProfileUser { Name = "Anna", Email = " Anna@Firma.de", AccountKind = "domain", Domain = "corp.example", WindowsName = Environment.UserName },
        ModuleIds = ["demo-mod"], PinVersions = true, OptionalModuleIds = ["other-mod", "demo-mod"],
        ModuleSettingsJson = "{\"demo-mod\":{\"level\":1,\"x\":true}}", ModuleValues = { ["demo-mod"] = new() { ["level"] = "4" } },
        StoreIds = [store.Id], ResourceIds = [db.Id],
        OptionalApps = [new ProfileCustomApp { StoreId = store.Id, AppId = "tool" }], AppValues = { ["tool"] = new() { ["Pfad"] = "C:\\Daten" } },
    };

    /// <summary>Exports the draft from machine "a" and opens it as the import does.</summary>
    static async Task<(string Path, ProfileInfo Info, ProfileData Data)> Exported(TestEnv env)
    {
        var (profiles, _, _, store, db) = await SourceMachine(env);
        var path = Path.Combine(env.Root, "buero.inzprofile");
        profiles.Export(Draft(env, store, db), path, Password);
        // Both the header read by Inspect and the full content opened with the password are
        // returned.
        return (path, profiles.Inspect(path), ProfileCodec.Open(ProfileFile.Load(path), Password, env.Verifier));
    }

    [Fact]
    public async Task Profiles_DraftsSaveListDeleteAndFromThisMachine()
    {
        using var env = new TestEnv();
        var (profiles, modules, _, store, db) = await SourceMachine(env);
        // A draft from this machine includes feed and licence, the installed module, the store and
        // the resource, and the current module settings.
        var d = await profiles.FromThisMachineAsync("Neues Profil");
        Assert.True(d.IncludeFeed && d.IncludeLicense);
        Assert.Equal(["demo-mod", store.Id, db.Id], d.ModuleIds.Concat(d.StoreIds).Concat(d.ResourceIds));
        Assert.Equal(2, JsonDocument.Parse(d.ModuleSettingsJson).RootElement.GetProperty("demo-mod").GetProperty("level").GetInt32());

        // Saving the same draft id again replaces it; the list is ordered by name, and a draft
        // saved without a revision carries revision 1.
        profiles.SaveDraft(d);
        profiles.SaveDraft(new ProfileDraft { Name = "Anderes" });
        d.Revision = 2;
        profiles.SaveDraft(d);
        Assert.Equal([("Anderes", 1), ("Neues Profil", 2)], profiles.Drafts().Select(x => (x.Name, x.Revision)));
        profiles.DeleteDraft(d.Id);
        Assert.Equal(["Anderes"], profiles.Drafts().Select(x => x.Name));

        // A blank name and a settings key that is not a valid module id are both refused.
        Assert.Throws<ProfileException>(() => profiles.SaveDraft(new ProfileDraft { Name = " " }));
        Assert.Throws<ProfileException>(() => profiles.SaveDraft(new ProfileDraft { Name = "X", ModuleSettingsJson = "{\"Bad Id\":{}}" }));
        var user = Profiles(env, modules, "a", RoleKind.User);
        Assert.Throws<AccessDeniedException>(() => user.SaveDraft(d));
        Assert.Throws<AccessDeniedException>(() => user.DeleteDraft(d.Id));
        await Assert.ThrowsAsync<AccessDeniedException>(() => user.FromThisMachineAsync("X"));
    }

    [Fact]
    public async Task Profiles_BuildExportSignedAndEncrypted_InspectTrustOpen()
    {
        using var env = new TestEnv();
        var (profiles, modules, feed, store, db) = await SourceMachine(env);
        var d = Draft(env, store, db);
        d.ModuleValues["other-mod"] = new() { ["level"] = "2" };
        var data = profiles.Build(d);
        // The email is normalised, the feed is the machine's feed location, and the module version
        // is pinned to the installed 1.0.0.
        Assert.Equal(("anna@firma.de", feed, "1.0.0"), (data.User!.Email, data.Controller.Feed, data.Modules.Single().Version));
        Assert.Equal(d.LicenseKey, data.Controller.License);
        // The typed value 4 replaces level 1, and the unknown key "x" from the JSON is gone.
        Assert.Equal("{\"level\":4}", data.ModuleSettings["demo-mod"].GetRawText());
        Assert.Equal("{\"level\":2}", data.ModuleSettings["other-mod"].GetRawText());
        // Build keeps the secret as plain text with SecretProtected null; only export encrypts it,
        // as the file check below shows.
        Assert.Equal(("geheim", null), (data.Workspace.Single().Secret, data.Workspace.Single().Resource.SecretProtected));
        // demo-mod is dropped from the optional list because it is already required.
        Assert.Equal(["other-mod", "C:\\Daten", store.Id], data.OptionalModules.Append(data.AppSettings["tool"]["Pfad"]).Append(data.Stores.Single().Id));

        var path = Path.Combine(env.Root, "buero.inzprofile");
        // Export returns the fingerprint of this machine's signing key.
        var fp = profiles.Export(d, path, Password);
        Assert.Equal(profiles.Signer.Fingerprint(), fp);
        var info = profiles.Inspect(path);
        // BuiltInTrust is false because the profile is signed by the machine's own key.
        Assert.True(info is { SignatureValid: true, Encrypted: true, BuiltInTrust: false, Name: "Büro" });
        Assert.Equal(fp, info.IssuerFingerprint);
        Assert.DoesNotContain("geheim", File.ReadAllText(path));

        // The profile is trusted only once the fingerprint is confirmed, either typed in its
        // pretty form (any case) or remembered; Remember persists, so a new service on the same
        // root trusts it as well.
        Assert.False(profiles.Trust.IsTrusted(info));
        Assert.True(profiles.Trust.IsTrusted(info, ProfileCodec.Pretty(fp).ToUpperInvariant()));
        profiles.Trust.Remember(fp);
        Assert.True(Profiles(env, modules, "a").Trust.IsTrusted(info));

        var file = ProfileFile.Load(path);
        Assert.Equal("geheim", ProfileCodec.Open(file, Password, env.Verifier).Workspace.Single().Secret);
        // A wrong password and a missing password give different messages.
        Assert.Contains("Passwort ist falsch", Assert.Throws<ProfileException>(() => ProfileCodec.Open(file, Password + "!", env.Verifier)).Message);
        Assert.Contains("Passwort angeben", Assert.Throws<ProfileException>(() => ProfileCodec.Open(file, null, env.Verifier)).Message);

        // Refusals of build and export.
        d.ModuleValues["demo-mod"]["level"] = "9";
        // Level 9 exceeds the maximum of 5.
        Assert.Contains("höchstens 5", Assert.Throws<ProfileException>(() => profiles.Build(d)).Message);
        d.ModuleValues["demo-mod"] = new() { ["farbe"] = "rot" };
        Assert.Contains("unbekannte Einstellung", Assert.Throws<ProfileException>(() => profiles.Build(d)).Message);
        d.ModuleValues.Clear();
        d.LicenseKey = "INZ1.kaputt";
        Assert.Contains("Lizenzschlüssel ungültig", Assert.Throws<ProfileException>(() => profiles.Build(d)).Message);
        // ExportAsync called with null as its last argument is refused with a message naming the
        // licence server.
        Assert.Contains("Lizenzserver", (await Assert.ThrowsAsync<ProfileException>(() => profiles.ExportAsync(Draft(env, store, db), path, Password, null))).Message);
        Assert.Throws<ProfileException>(() => profiles.Export(Draft(env, store, db), path, "zu-kurz"));
        // A draft marked as template cannot be exported.
        Assert.Throws<ProfileException>(() => profiles.Export(new ProfileDraft { Name = "Vorlage", IsTemplate = true }, path, Password));
        // A signing key that cannot be opened is kept, not replaced by a new one.
        var keyFile = Path.Combine(env.Paths(suite: "a").Root, "profile-signing.key");
        var key = File.ReadAllBytes(keyFile);
        // Flipping the last byte of the key file makes the key unusable; Export must fail and
        // leave the file byte for byte as it was.
        key[^1] ^= 1;
        File.WriteAllBytes(keyFile, key);
        Assert.Throws<ProfileException>(() => profiles.Export(Draft(env, store, db), path, Password));
        Assert.Equal(key, File.ReadAllBytes(keyFile));
    }

    [Fact]
    public async Task Profiles_ApplyToThisMachine_ThenAnotherProfileIsRefused()
    {
        using var env = new TestEnv();
        var (path, info, data) = await Exported(env);
        var modules = env.Modules(suite: "b");
        var profiles = Profiles(env, modules, "b");
        var steps = new List<ProfileStep>();

        // Progress collects each step reported while applying to root "b".
        var report = await profiles.ApplyAsync(data, info, new Progress<ProfileStep>(steps.Add));
        Assert.True(report.Success, string.Join("\n", report.Steps));
        Assert.Equal(StepStatus.Warning, report.Steps.Single(s => s.Title == "Lizenz").Status); // ohne Lizenzserver
        Assert.Equal(StepStatus.Ok, report.Steps.Single(s => s.Title == "Modul demo-mod").Status);
        Assert.Equal(data.Controller.Feed, modules.Settings.FeedLocation);
        Assert.True(modules.License.Current()!.Valid);
        Assert.Equal("1.0.0", modules.List().Single(m => m.Id == "demo-mod").InstalledVersion);
        Assert.Equal(data.Stores.Single().Location, new SoftwareStoreService(env.Paths(suite: "b"), new HttpClient()).Load().Single().Location);
        Assert.Equal("geheim", modules.Workspace.GetSecret(modules.Workspace.Load().Single()));
        Assert.Equal(4, JsonDocument.Parse(modules.ModuleSettings.Get("demo-mod")!).RootElement.GetProperty("level").GetInt32());
        Assert.Equal("C:\\Daten", AppSettingsStore.Get(env.Paths(suite: "b"), "tool")!["Pfad"]);
        // The policy keeps the profile id and three items: demo-mod required, other-mod optional
        // and the optional app.
        Assert.Equal((data.ProfileId, 3), (modules.Policy.Load()!.ProfileUid, modules.Policy.Load()!.Items.Count));
        Assert.Equal(("Büro", true, info.IssuerFingerprint), (profiles.Applied()!.Name, profiles.Applied()!.Success, profiles.Applied()!.IssuerFingerprint));

        // Profiles do not switch; the same profile again, or a fresh install, may.
        profiles.RequireSwitchAllowed(data, info, false);
        var other = ProfileCodec.Open(ProfileFile.Load(path), Password, env.Verifier);
        other.ProfileId = "anderes-profil";
        Assert.Throws<ProfileException>(() => profiles.RequireSwitchAllowed(other, info, false));
        profiles.RequireSwitchAllowed(other, info, freshInstall: true);
    }

    [Fact]
    public async Task Profiles_StageForTheProfileAccountAndApplyPendingAtItsStart()
    {
        using var env = new TestEnv();
        // The password is kept under the machine scope of the DPAPI stand-in.
        var oldMachineDir = Environment.GetEnvironmentVariable("TALVITIX_DPAPI_MACHINE_DIR");
        // The variable points to a folder of this test and is restored in finally, so other tests
        // see their previous value.
        Environment.SetEnvironmentVariable("TALVITIX_DPAPI_MACHINE_DIR", env.Dir("dpapi-machine"));
        try
        {
            var (path, info, data) = await Exported(env);
            var modules = env.Modules(suite: "b");
            var profiles = Profiles(env, modules, "b");

            // Staging writes the pending profile, and the user half is not applied yet, so the
            // feed location stays empty.
            var report = await profiles.StageAsync(path, data, info, Password, freshInstall: true);
            // Off Windows no account resolves: a domain account is deferred (readable until it does).
            Assert.Equal(StepStatus.Warning, report.Steps[^1].Status);
            Assert.Equal("", modules.Settings.FeedLocation); // die Benutzerhälfte folgt beim Start des Kontos
            var pending = profiles.PendingForCurrentUser()!;
            Assert.Equal((data.ProfileId, info.IssuerFingerprint), (pending.ProfileId, pending.IssuerFingerprint));
            // The pending metadata file must not contain the password.
            Assert.DoesNotContain(Password, File.ReadAllText(env.Paths(suite: "b").PendingMeta));
            var other = ProfileCodec.Open(ProfileFile.Load(path), Password, env.Verifier);
            other.ProfileId = "anderes-profil";
            // With a profile staged, a different profile is refused even for the machine-only
            // scope.
            Assert.Throws<ProfileException>(() => profiles.RequireSwitchAllowed(other, info, false, ApplyScope.MachineOnly));

            // ApplyPendingAsync applies and consumes the pending profile, so a second call throws.
            var applied = await profiles.ApplyPendingAsync();
            Assert.True(applied.Success, string.Join("\n", applied.Steps));
            Assert.Equal("1.0.0", modules.List().Single(m => m.Id == "demo-mod").InstalledVersion);
            Assert.NotNull(profiles.Applied());
            Assert.Null(profiles.PendingForCurrentUser());
            await Assert.ThrowsAsync<ProfileException>(() => profiles.ApplyPendingAsync());

            // A local account that does not resolve, and a profile without an account, are not staged.
            data.User!.AccountKind = "local";
            // Each case reports its reason in the detail of the last step.
            Assert.Contains("existiert nicht", (await profiles.StageAsync(path, data, info, Password, freshInstall: true)).Steps[^1].Detail);
            data.User = null;
            Assert.Contains("kein Windows-Konto", (await profiles.StageAsync(path, data, info, Password, freshInstall: true)).Steps[^1].Detail);
        }
        finally { Environment.SetEnvironmentVariable("TALVITIX_DPAPI_MACHINE_DIR", oldMachineDir); }
    }

    [Fact]
    public void ModulePolicy_FromProfileAllowedModeOf()
    {
        using var env = new TestEnv();
        var d = new ProfileData
        {
            Modules = [new ProfileModule { Id = "a-mod" }], OptionalModules = ["a-mod", "b-mod"],
            CustomApps = [new ProfileCustomApp { AppId = "tool" }], OptionalApps = [new ProfileCustomApp { AppId = "viewer" }],
        };
        // Required modules come first, then required apps as "app:" keys, then the optional
        // modules not already required, then optional apps; a-mod appears only once, as required.
        var items = ModulePolicy.FromProfile(d);
        Assert.Equal([("a-mod", "required"), ("app:tool", "required"), ("b-mod", "optional"), ("app:viewer", "optional")], items.Select(i => (i.Key, i.Mode)));

        var policy = new ModulePolicy(env.Paths());
        // Without a saved policy, any id is allowed and optional.
        Assert.True(!policy.Active && policy.Allowed("x-mod") && policy.ModeOf("x-mod") == ModuleMode.Optional);
        // After saving, an unlisted id is NotAssigned and no longer allowed.
        policy.Save(new ModulePolicy.Stored("profil-0001", "K-1", "Kunde", DateTimeOffset.Now, items));
        Assert.Equal((ModuleMode.Required, ModuleMode.Optional, ModuleMode.NotAssigned),
            (policy.ModeOf("a-mod"), policy.ModeOf(ModulePolicy.AppKey("viewer")), policy.ModeOf("x-mod")));
        Assert.True(policy.Allowed("b-mod"));
        Assert.False(policy.Allowed("x-mod"));
        // RequiredKeys returns modules and app keys in the order of the items.
        Assert.Equal(["a-mod", "app:tool"], policy.RequiredKeys());
    }
}
