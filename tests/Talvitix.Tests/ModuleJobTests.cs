/*
 * Tests the module lifecycle against a folder feed. It covers install, update to a pinned or the
 * latest version, rollback and uninstall, and direct PackageInstaller refusals of broken packages.
 * It also starts modules with the suite environment and licence, stops them once the licence is
 * gone, and installs the modules a saved policy marks required. State reads the persisted record
 * of one installed module. Started modules dump their environment into their data folder, and
 * EnvOf waits for that file and parses it.
 */
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

public class ModuleJobTests
{
    /// <summary>
    /// The state is loaded anew on every call, so assertions see what the service persisted; Single
    /// throws if the id is missing or occurs twice.
    /// </summary>
    static InstalledModule State(TestEnv env, string id) => new JsonStore(env.Paths()).LoadState().Modules.Single(m => m.Id == id);

    [Fact]
    public async Task Modules_InstallUpdateRollbackUninstall()
    {
        using var env = new TestEnv();
        var feed = env.Dir("feed");
        var v1 = TestEnv.Package(feed, "demo-mod", "1.0.0");
        env.Feed(feed, 1, v1);
        var svc = await env.Licensed(feed);
        await svc.InstallOrUpdateAsync("demo-mod");

        // Feed serial 2 offers 1.0.0, 1.1.0 and 1.2.0 while 1.0.0 is installed, hence
        // UpdateAvailable.
        env.Feed(feed, 2, v1, TestEnv.Package(feed, "demo-mod", "1.1.0"), TestEnv.Package(feed, "demo-mod", "1.2.0"));
        await svc.RefreshFeedAsync();
        Assert.Equal(ModuleStatus.UpdateAvailable, svc.List().Single().Status);
        // The first call pins 1.1.0 and the second takes the latest, leaving current 1.2.0 and
        // previous 1.1.0; the folder of 1.0.0 is deleted, so only these two versions stay on disk.
        await svc.InstallOrUpdateAsync("demo-mod", version: "1.1.0");
        await svc.InstallOrUpdateAsync("demo-mod");
        Assert.Equal(("1.2.0", "1.1.0"), (State(env, "demo-mod").CurrentVersion, State(env, "demo-mod").PreviousVersion));
        Assert.False(Directory.Exists(env.Paths().ModuleVersionDir("demo-mod", "1.0.0")));

        // Rollback makes the previous version current and clears previous, so a second rollback
        // has nothing to return to and throws.
        svc.Rollback("demo-mod");
        Assert.Equal(("1.1.0", null), (State(env, "demo-mod").CurrentVersion, State(env, "demo-mod").PreviousVersion));
        Assert.Throws<InstallException>(() => svc.Rollback("demo-mod"));
        // A version absent from the feed and a module absent from the feed are both refused with
        // InstallException.
        await Assert.ThrowsAsync<InstallException>(() => svc.InstallOrUpdateAsync("demo-mod", version: "9.0.0"));
        await Assert.ThrowsAsync<InstallException>(() => svc.InstallOrUpdateAsync("other-mod"));

        // Uninstall removes the whole module folder, while the module stays listed from the feed
        // as not installed.
        svc.Uninstall("demo-mod");
        Assert.False(Directory.Exists(Path.Combine(env.Paths().ModulesDir, "demo-mod")));
        Assert.Equal((ModuleStatus.NotInstalled, null), (svc.List().Single().Status, svc.List().Single().InstalledVersion));
    }

    [Theory]
    [InlineData("controller", "braucht Controller")]
    [InlineData("dependency", "braucht das Modul base-mod")]
    [InlineData("outside", "außerhalb")]
    [InlineData("larger", "größer als im Feed")]
    [InlineData("smaller", "nicht die Größe")]
    [InlineData("corrupt", "beschädigt")]
    [InlineData("hash", "Prüfsumme")]
    [InlineData("escape", "ungültigen Pfad")]
    [InlineData("missing", "Startpunkt")]
    [InlineData("id", "passt nicht")]
    public async Task InstallModule_RefusesBadPackages(string fault, string message)
    {
        using var env = new TestEnv();
        var feed = env.Dir("feed");
        // Package accepts an optional hook on the zip (here adding an entry named "../evil.txt"),
        // the entry point and a hook on the manifest; each case changes exactly one of these or
        // the feed entry.
        var m = TestEnv.Package(feed, "demo-mod", "1.0.0", fault == "escape" ? z => TestEnv.Add(z, "../evil.txt", "x") : null,
            entry: fault switch { "outside" => "../run.sh", "missing" => "missing.sh", _ => "run.sh" }, manifest: man =>
        {
            if (fault == "controller") man.MinControllerVersion = "2.0";
            if (fault == "dependency") man.Dependencies = [new ModuleDependency { Id = "base-mod", MinVersion = "1.0" }];
        });
        if (fault == "hash") m.Sha256 = new string('0', 64);
        // The feed entry and the zip name say 2.0.0 while the package itself was built as 1.0.0.
        if (fault == "id") m.Version = "2.0.0";
        if (fault == "id") File.Move(Path.Combine(feed, "demo-mod-1.0.0.zip"), Path.Combine(feed, "demo-mod-2.0.0.zip"));
        // A size one below the real one makes the download larger than the feed says; one above
        // makes it too small.
        if (fault == "larger") m.Size--;
        if (fault == "smaller") m.Size++;
        if (fault == "corrupt")
        {
            // The zip is cut to 40 bytes, and size and hash are updated to match, so only opening
            // the archive fails.
            var bytes = File.ReadAllBytes(Path.Combine(feed, "demo-mod-1.0.0.zip"))[..40];
            File.WriteAllBytes(Path.Combine(feed, "demo-mod-1.0.0.zip"), bytes);
            (m.Size, m.Sha256) = (bytes.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)));
        }
        // The installer is called directly with controller version 1.0, which the "controller"
        // case's minimum of 2.0 exceeds.
        var e = await Assert.ThrowsAsync<InstallException>(() => new PackageInstaller(env.Paths(), new HttpClient()).InstallAsync(feed, m, new Version(1, 0)));
        Assert.Contains(message, e.Message);
        // No refused package may write outside the root or leave a modules folder behind.
        Assert.False(File.Exists(Path.Combine(env.Root, "evil.txt")));
        Assert.False(Directory.Exists(env.Paths().ModulesDir));
    }

    [Fact]
    public async Task Modules_StartGivesSuiteEnvironmentAndLicenseOnlyForItsFeature_StopWhenLocked()
    {
        using var env = new TestEnv();
        var feed = env.Dir("feed");
        // The script writes the environment to a temporary file and then renames it, so EnvOf
        // never reads a half-written file.
        const string dump = "#!/bin/sh\nenv > \"$TALVITIX_SUITE_DATA/env.tmp\" && mv \"$TALVITIX_SUITE_DATA/env.tmp\" \"$TALVITIX_SUITE_DATA/env.txt\"\n";
        // demo-mod keeps running through sleep 30, while free-mod exits after the dump and
        // requires the feature "extra", which the licence does not grant.
        env.Feed(feed, 1, TestEnv.Package(feed, "demo-mod", "1.0.0", script: dump + "exec sleep 30\n"),
            TestEnv.Package(feed, "free-mod", "1.0.0", script: dump, manifest: man => man.LicenseFeature = "extra"));
        var svc = await env.Licensed(feed, features: "pro");
        try
        {
            // Starting a module that is not installed throws.
            Assert.Throws<InstallException>(() => svc.Start("demo-mod"));
            await svc.InstallOrUpdateAsync("demo-mod");
            await svc.InstallOrUpdateAsync("free-mod");
            svc.Start("demo-mod");
            svc.Start("free-mod");
            var demo = await EnvOf(env, "demo-mod");
            var free = await EnvOf(env, "free-mod");
            Assert.True(svc.IsRunning("demo-mod"));
            Assert.Equal(ModuleStatus.Running, svc.List().First(m => m.Id == "demo-mod").Status);
            Assert.Equal(("1", "demo-mod", Path.Combine(env.Paths().Root, "data", "demo-mod"), svc.Broker.PipeName),
                (demo["TALVITIX_SUITE"], demo["TALVITIX_SUITE_MODULE"], demo["TALVITIX_SUITE_DATA"], demo["TALVITIX_SUITE_PIPE"]));
            // demo-mod receives the licence token and the feature "pro"; free-mod, whose feature
            // is not licensed, gets no licence variable at all.
            Assert.Equal((svc.License.Current()!.Token, "pro"), (demo["TALVITIX_LICENSE"], demo["TALVITIX_LICENSE_FEATURE"]));
            Assert.False(free.ContainsKey("TALVITIX_LICENSE"));
            // Every started module gets its own broker token.
            Assert.NotEqual(demo["TALVITIX_SUITE_TOKEN"], free["TALVITIX_SUITE_TOKEN"]);
            // The module reaches the broker with its pipe and token.
            Assert.Null(await SuiteClient.Create(demo["TALVITIX_SUITE_PIPE"], demo["TALVITIX_SUITE_TOKEN"]).GetSettingsAsync());

            // After the licence is removed, EnforceLock stops the running module, and Start then
            // throws LicenseRequiredException.
            svc.License.Remove();
            svc.EnforceLock();
            Assert.False(svc.IsRunning("demo-mod"));
            Assert.Throws<LicenseRequiredException>(() => svc.Start("demo-mod"));
        }
        finally { svc.StopAll(); }
    }

    static async Task<Dictionary<string, string>> EnvOf(TestEnv env, string id)
    {
        var file = Path.Combine(env.Paths().Root, "data", id, "env.txt");
        // Polls up to 100 times at 100 ms, about ten seconds, and then reads the file, which
        // throws if it never appeared.
        for (var i = 0; i < 100 && !File.Exists(file); i++) await Task.Delay(100);
        // Each line is split at its first '=' so values may contain '='; lines without one are
        // dropped, and for a repeated name the first value wins.
        return File.ReadAllLines(file).Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);
    }

    [Fact]
    public async Task Modules_RequiredByPolicyAreInstalled()
    {
        using var env = new TestEnv();
        var feed = env.Dir("feed");
        env.Feed(feed, 1, TestEnv.Package(feed, "demo-mod", "1.0.0"), TestEnv.Package(feed, "other-mod", "1.0.0"));
        var svc = await env.Licensed(feed);
        // The policy requires demo-mod and an app key and allows other-mod as optional.
        svc.Policy.Save(new ModulePolicy.Stored("profil-0001", "K-1", "Kunde", DateTimeOffset.Now,
            [new("demo-mod", "required"), new("other-mod", "optional"), new(ModulePolicy.AppKey("tool"), "required")]));
        // As MainViewModel.RefreshPolicyAsync: missing required modules are installed.
        foreach (var key in svc.Policy.RequiredKeys().Where(k => !k.StartsWith("app:")))
            if (svc.List().FirstOrDefault(x => x.Id == key) is { InstalledVersion: null })
                await svc.InstallOrUpdateAsync(key);
        // Only demo-mod is installed: optional modules are skipped, and app keys are filtered out
        // before installing.
        Assert.Equal(["demo-mod"], svc.List().Where(m => m.InstalledVersion != null).Select(m => m.Id));
    }
}
