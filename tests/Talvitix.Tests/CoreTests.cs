/*
 * Covers the core suite services with file-backed TestEnv fixtures. The areas are the licence gate
 * and trial detection, refusal to install while locked, per-module settings storage, signed and
 * encrypted profile files, and RemoteSource path handling. The collection attribute puts the class
 * in the collection named after RemoteSource.BmsOpener, because one test swaps that static
 * delegate and restores it in finally. Tests in one xUnit collection run one after another, so no
 * other test meets the swapped delegate.
 */
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

[Collection(nameof(RemoteSource.BmsOpener))]
public class CoreTests
{
    [Fact]
    public void LicenseGate_LocksWithoutValidLicenseAndUnlocksWithOne()
    {
        using var env = new TestEnv();
        var svc = env.Modules();
        // With no licence file the gate starts locked and gives a reason.
        Assert.True(svc.Gate.IsLocked);
        Assert.NotEmpty(svc.Gate.Reason);
        // A licence that expired yesterday is rejected and leaves the gate locked.
        Assert.False(svc.License.Activate(env.License(DateTimeOffset.UtcNow.AddDays(-1))).Valid);
        Assert.True(svc.Gate.IsLocked);
        Assert.True(svc.License.Activate(env.License(DateTimeOffset.UtcNow.AddDays(30))).Valid);
        Assert.False(svc.Gate.IsLocked);
        // Require returns quietly while the gate is unlocked; the same call throws once it is
        // locked.
        svc.Gate.Require("x");
        // An expired licence already on disk locks again.
        File.WriteAllText(env.Paths().LicenseFile, env.License(DateTimeOffset.UtcNow.AddMinutes(-1)));
        // IsLocked follows the licence file now on disk, without another Activate call.
        Assert.True(svc.Gate.IsLocked);
        Assert.Throws<LicenseRequiredException>(() => svc.Gate.Require("x"));
        // The static Open gate reports unlocked with no licence at all.
        Assert.False(LicenseGate.Open.IsLocked);
    }

    [Fact]
    public void LicenseInfo_TrialIsAShortTermLicense()
    {
        using var env = new TestEnv();
        var now = DateTimeOffset.UtcNow;
        // An expiry 6.5 days ahead counts as a trial, and DaysLeft rounds the remaining 6.5 days
        // up to 7.
        var trial = LicenseToken.Verify(LicenseToken.Create(new LicensePayload { Issued = now, Expires = now.AddDays(6.5) }, env.Key, env.KeyId), env.Verifier, now);
        Assert.True(trial.IsTrial);
        Assert.Equal(7, trial.DaysLeft(now));
        // A licence running 300 days is not a trial.
        Assert.False(LicenseToken.Verify(env.License(now.AddDays(300)), env.Verifier, now).IsTrial);
    }

    [Fact]
    public async Task InstallModule_IsRefusedWhileTheLicenseGateIsLocked()
    {
        using var env = new TestEnv();
        var feed = env.Dir("feed");
        env.Feed(feed, 1, TestEnv.Package(feed, "demo-mod", "1.0.0"));
        var svc = env.Modules();
        // The feed holds one package, demo-mod 1.0.0, so refreshing lists the module before its
        // install is refused.
        svc.SaveSettings(new SuiteSettings { FeedLocation = feed });
        await svc.RefreshFeedAsync();
        await Assert.ThrowsAsync<LicenseRequiredException>(() => svc.InstallOrUpdateAsync("demo-mod"));
        // The refused install leaves the module listed as NotInstalled.
        Assert.Equal(ModuleStatus.NotInstalled, Assert.Single(svc.List()).Status);
    }

    [Fact]
    public void ModuleSettingsStore_SavesPerModuleAndRefusesBadIds()
    {
        using var env = new TestEnv();
        var store = new ModuleSettingsStore(env.Paths());
        Assert.Null(store.Get("sec-manager"));
        store.Save("sec-manager", "{\"a\":1}");
        Assert.Equal("{\"a\":1}", store.Get("sec-manager"));
        Assert.Equal(["sec-manager"], store.ModuleIds());
        // An id containing ../ is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.Save("../x", "{}"));
    }

    [Fact]
    public void ProfileFile_SaveLoadInspectOpen_AndUnreadableFileRefused()
    {
        using var env = new TestEnv();
        var data = new ProfileData { Name = "Büro", Revision = 3, Created = DateTimeOffset.UtcNow, User = new ProfileUser { Email = "a@b.de" } };
        var path = Path.Combine(env.Root, "p.inzprofile");
        // Export signs with env.Key and encrypts with the password; Inspect checks the signature
        // through env.Verifier without the password.
        ProfileCodec.Export(data, env.Key, "ein-langes-passwort").Save(path);
        var file = ProfileFile.Load(path);
        var info = ProfileCodec.Inspect(file, env.Verifier);
        Assert.True(info.SignatureValid && info.Encrypted);
        Assert.Null(info.SignatureError);
        Assert.Equal("a@b.de", ProfileCodec.Open(file, "ein-langes-passwort", env.Verifier).User!.Email);
        // Changing the name after signing makes Inspect report a signature error.
        file.Name = "Anders";
        Assert.NotNull(ProfileCodec.Inspect(file, env.Verifier).SignatureError);
        // A file that is not valid JSON fails Load with ProfileException.
        File.WriteAllText(path, "{kaputt");
        Assert.Throws<ProfileException>(() => ProfileFile.Load(path));
    }

    [Fact]
    public async Task RemoteSource_BmsLocation_GoesThroughTheBmsOpener_FolderPathsStayInside()
    {
        // A folder source: a path into a sibling folder whose name begins with the source's is refused.
        using var env = new TestEnv();
        File.WriteAllText(Path.Combine(env.Dir("feed-old"), "feed.json"), "{}");
        // feed-old starts with the name feed, so a plain string prefix check would accept the
        // resolved path; the call must still fail with FeedException.
        await Assert.ThrowsAsync<FeedException>(() => RemoteSource.OpenReadAsync(new HttpClient(), env.Dir("feed"), "../feed-old/feed.json", default));

        string? asked = null;
        var old = RemoteSource.BmsOpener;
        // The replacement opener records the path it is given and returns two bytes; finally puts
        // the previous opener back.
        RemoteSource.BmsOpener = (p, _) => { asked = p; return Task.FromResult<Stream>(new MemoryStream([1, 2])); };
        try
        {
            await using var s = await RemoteSource.OpenReadAsync(new HttpClient(), BmsServices.SoftwareLocation, "catalog.json", default);
            // SoftwareLocation plus catalog.json reaches the opener as software/catalog.json.
            Assert.Equal("software/catalog.json", asked);
            await Assert.ThrowsAsync<FeedException>(() => RemoteSource.OpenReadAsync(new HttpClient(), "bms://software", "../x", default));
        }
        finally { RemoteSource.BmsOpener = old; }
    }
}
