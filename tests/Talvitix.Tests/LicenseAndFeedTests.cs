/*
 * Tests licence activation and the module feed. A signed licence key is activated, queried and
 * removed under the admin and user roles. A feed folder is then saved as the feed location,
 * refreshed and listed with per-module status, version, icon and premium flag. The theory writes
 * one broken feed.json per case and checks that refreshing throws with a German message and leaves
 * the stored feed serial as it was. Every test builds its own TestEnv and disposes it at the end,
 * so no licence, feed or state carries over between tests.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Talvitix.Bms;
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

public class LicenseAndFeedTests
{
    [Fact]
    public void License_ActivateCurrentRemove_RefusesInvalidKeysAndUserRole()
    {
        using var env = new TestEnv();
        var svc = env.Modules();
        Assert.Null(svc.License.Current());
        // The key is wrapped in spaces and a newline, and the file written afterwards holds
        // exactly the returned Token.
        var info = svc.License.Activate("  " + env.License(DateTimeOffset.UtcNow.AddDays(30)) + "\n");
        Assert.True(info.Valid && svc.License.Current()!.Valid);
        Assert.Equal(info.Token, File.ReadAllText(env.Paths().LicenseFile));

        // A key of another issuer, a damaged key and an expired key are refused and not stored.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This key is signed by a freshly created P-256 key but carries env.KeyId, so the key id
        // alone cannot refuse it; the signature check must.
        var foreign = LicenseToken.Create(new LicensePayload { Features = ["*"] }, other, env.KeyId);
        // The three refusals are a foreign signer, a string that is not a key, and a key that
        // expired one day ago.
        foreach (var bad in new[] { foreign, "INZ1.x.y.z", env.License(DateTimeOffset.UtcNow.AddDays(-1)) })
            Assert.False(svc.License.Activate(bad).Valid);
        // A refused activation leaves the earlier valid licence in place.
        Assert.Equal(info.Token, svc.License.Current()!.Token);

        // A second service on the same root under the user role may neither activate nor remove a
        // licence.
        var user = env.Modules(RoleKind.User);
        Assert.Throws<AccessDeniedException>(() => user.License.Activate(info.Token));
        Assert.Throws<AccessDeniedException>(() => user.License.Remove());

        svc.License.Remove();
        Assert.Null(svc.License.Current());
        // Removing the licence locks the gate that the module and software tests check before
        // starting or installing anything.
        Assert.True(svc.Gate.IsLocked);
    }

    [Fact]
    public async Task Feed_SaveLocationRefreshFromFolderAndListWithStatus()
    {
        using var env = new TestEnv();
        var feed = env.Dir("feed");
        // Arbitrary bytes serve as the icon content; their SHA-256 goes into b.IconSha256 so that
        // b's icon verifies.
        var icon = new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 };
        File.WriteAllBytes(Path.Combine(feed, "demo.png"), icon);
        // Two versions of demo-mod and one other-mod share one feed; the list must fold both
        // versions into one entry offering the higher one.
        var a = TestEnv.Package(feed, "demo-mod", "1.0.0");
        var b = TestEnv.Package(feed, "demo-mod", "1.2.0");
        b.Icon = "demo.png";
        b.IconSha256 = Convert.ToHexString(SHA256.HashData(icon));
        // c points at the same icon file but declares a hash the test expects not to match, and it
        // requires the feature "pro".
        var c = TestEnv.Package(feed, "other-mod", "2.0.0");
        c.Icon = "demo.png";
        c.IconSha256 = new string('0', 64); // falscher Inhalt: kein Symbol
        c.LicenseFeature = "pro";
        // The feed gets serial 3 so that the stored LastFeedSerial can be checked after the
        // refresh.
        env.Feed(feed, 3, a, b, c);

        Assert.Throws<AccessDeniedException>(() => env.Modules(RoleKind.User).SaveSettings(new SuiteSettings { FeedLocation = feed }));
        // env.Licensed activates a licence with feature "pro", saves the feed location and
        // refreshes, as the next two assertions confirm.
        var svc = await env.Licensed(feed, features: "pro");
        Assert.Equal(feed, svc.Settings.FeedLocation);
        Assert.Equal(3, new JsonStore(env.Paths()).LoadState().LastFeedSerial);

        var list = svc.List();
        // The list holds one entry per module id, ordered by id, and nothing is installed yet.
        Assert.Equal(["demo-mod", "other-mod"], list.Select(m => m.Id));
        Assert.All(list, m => Assert.Equal(ModuleStatus.NotInstalled, m.Status));
        Assert.Equal("1.2.0", list[0].AvailableVersion);
        // IconPath leads to a local file whose bytes equal the verified icon.
        Assert.Equal(icon, File.ReadAllBytes(list[0].IconPath!));
        // other-mod's icon fails its hash and gets no path, and its LicenseFeature still marks it
        // premium even though the licence grants "pro".
        Assert.Null(list[1].IconPath);
        Assert.True(list[1].Premium);
        Assert.False(list[0].Premium);
    }

    [Theory]
    [InlineData("none", "Kein Feed")]
    [InlineData("signature", "Signatur ungültig")]
    [InlineData("json", "kein gültiges JSON")]
    [InlineData("schema", "Schema 2")]
    [InlineData("rollback", "Rollback")]
    [InlineData("id", "Modul-ID")]
    [InlineData("version", "Version")]
    [InlineData("size", "Paketgröße")]
    [InlineData("hash", "Hash")]
    [InlineData("icon", "Icon")]
    public async Task Feed_RefusesBadFeeds(string fault, string message)
    {
        using var env = new TestEnv();
        var feed = env.Dir("feed");
        var svc = env.Modules();
        // The "none" case saves an empty feed location, so the refresh has no feed to read.
        svc.SaveSettings(new SuiteSettings { FeedLocation = fault == "none" ? "" : feed });
        var m = TestEnv.Package(feed, "demo-mod", "1.0.0");
        // A valid feed with serial 5 is written first; in the rollback case it is refreshed so the
        // stored serial becomes 5 and the feed rewritten below with serial 4 counts as older.
        env.Feed(feed, 5, m);
        if (fault == "rollback") await svc.RefreshFeedAsync();
        // The package entry is changed only after the valid feed was written, so only the
        // feed.json written below carries the fault.
        switch (fault)
        {
            case "id": m.Id = "Demo_Mod"; break;
            case "version": m.Version = "eins"; break;
            case "size": m.Size = 0; break;
            case "hash": m.Sha256 = "abc"; break;
            // The icon path climbs out of the feed folder with "..", and its hash is set to a real
            // hex value so that only the path is at fault.
            case "icon": m.Icon = "../x.png"; m.IconSha256 = m.Sha256; break;
        }
        // "json" writes a truncated array; every other case serializes a feed with schema 2 for
        // "schema" and serial 4 for "rollback".
        var bytes = fault == "json" ? "[1,2"u8.ToArray()
            : JsonSerializer.SerializeToUtf8Bytes(new Feed { Schema = fault == "schema" ? 2 : 1, Serial = fault == "rollback" ? 4 : 5, Modules = [m] }, Json.Options);
        // The signature covers the bytes before the "signature" case flips a bit in their
        // second-to-last byte, so only that case fails verification while the rest reach the
        // content checks.
        File.WriteAllBytes(Path.Combine(feed, "feed.json.sig"), JsonSerializer.SerializeToUtf8Bytes(env.Sign(bytes), Json.Options));
        if (fault == "signature") bytes[^2] ^= 1;
        File.WriteAllBytes(Path.Combine(feed, "feed.json"), bytes);

        // The exception type depends on the case, so any exception is caught and then narrowed to
        // the two feed-related types.
        var e = await Assert.ThrowsAnyAsync<Exception>(() => svc.RefreshFeedAsync());
        Assert.True(e is FeedException or SignatureException, e.ToString());
        Assert.Contains(message, e.Message);
        // A refused feed never moves the stored serial: it stays 0 when no feed was ever accepted,
        // and 5 from the earlier refresh in the rollback case.
        Assert.Equal(fault == "rollback" ? 5 : 0, new JsonStore(env.Paths()).LoadState().LastFeedSerial);
    }
}
