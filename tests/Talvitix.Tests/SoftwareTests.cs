/*
 * Tests software sources. A folder source is scanned into a catalog with guessed installer types
 * and silent arguments, then approved and edited by the admin. Approval is lost when an installer
 * changes, ids stay unique, and the BMS source is added once. A source with a public key must
 * carry a signed catalog. PrepareInstallAsync checks size and hash against the catalog and
 * requires role and licence. Software gives every service the module service's licence gate, so
 * activating or removing the licence there decides what software may install.
 */
using System.Text;
using Talvitix.Bms;
using Talvitix.Suite.Core;
using Xunit;

namespace Talvitix.Tests;

public class SoftwareTests
{
    /// <summary>A software service as App sets it up: the module service's licence gate.</summary>
    static SoftwareService Software(TestEnv env, ModuleService modules, RoleKind role = RoleKind.Admin) =>
        new(env.Paths(role), new HttpClient()) { Gate = modules.Gate };

    /// <summary>
    /// Three installers are distinguished only by content and extension: one carries the text the
    /// scan recognises as NSIS, one does not, and one is an .msi.
    /// </summary>
    static string Folder(TestEnv env)
    {
        var dir = env.Dir("software");
        File.WriteAllBytes(Path.Combine(dir, "nsis-setup.exe"), [.. "MZ.."u8, .. Encoding.ASCII.GetBytes("Nullsoft Install System v3"), 0]);
        File.WriteAllBytes(Path.Combine(dir, "plain.exe"), "MZ plain"u8.ToArray());
        File.WriteAllBytes(Path.Combine(dir, "paket.msi"), "MSI"u8.ToArray());
        return dir;
    }

    [Fact]
    public async Task Software_FolderSourceBuildsCatalogGuessesSwitchesAndApproves()
    {
        using var env = new TestEnv();
        var modules = env.Modules();
        var sw = Software(env, modules);
        var store = new SoftwareStore { Name = "Ordner", Location = Folder(env) };
        Assert.Throws<AccessDeniedException>(() => Software(env, modules, RoleKind.User).Stores.Save(store));
        sw.Stores.Save(store);
        // Reading catalogs installs nothing: it works while the licence gate is locked.
        Assert.True(modules.Gate.IsLocked);
        var loaded = await sw.LoadAsync();
        Assert.Empty(loaded.Errors);
        var apps = loaded.Modules.ToDictionary(m => m.App.Id, m => m.App);
        // Ids come from the file names without extension.
        Assert.Equal(["nsis-setup", "paket", "plain"], apps.Keys.Order());
        Assert.All(loaded.Modules, m => Assert.True(m is { State: SoftwareState.NotInstalled, Editable: true, Trust: CatalogTrust.Unsigned }));
        // The NSIS installer gets "/S" marked as guessed, the msi gets "/qn /norestart", and the
        // plain exe gets no arguments.
        Assert.Equal(("nsis", "/S", true), (apps["nsis-setup"].InstallerType, apps["nsis-setup"].SilentArgs, apps["nsis-setup"].ArgsGuessed));
        Assert.Equal(("msi", "/qn /norestart"), (apps["paket"].Kind, apps["paket"].SilentArgs));
        Assert.Equal("", apps["plain"].SilentArgs);

        // An app without silent arguments cannot be approved, so ApproveAll approves only the
        // other two and returns 2.
        Assert.Throws<SoftwareException>(() => sw.SetApproved(store, "plain", true));
        Assert.Equal(2, sw.ApproveAll(store));
        // The user role sees only approved apps.
        Assert.Equal(["nsis-setup", "paket"], (await Software(env, modules, RoleKind.User).LoadAsync()).Modules.Select(m => m.App.Id).Order());
        var plain = apps["plain"];
        plain.SilentArgs = "/quiet";
        // Once saved with "/quiet", the plain app can be approved.
        sw.SaveApp(store, plain);
        sw.SetApproved(store, "plain", true);
        // An extra file path climbing out with ".." is refused.
        Assert.Throws<SoftwareException>(() => sw.SaveApp(store, plain, ["../x.ini"]));

        // A replaced installer loses its approval on the next load.
        File.WriteAllBytes(Path.Combine(store.Location, "plain.exe"), "MZ other plain"u8.ToArray());
        // The changed content of plain.exe no longer matches what was approved.
        Assert.False((await sw.LoadAsync()).Modules.Single(m => m.App.Id == "plain").App.Approved);
        // A new installer named like an existing entry gets its own id, even when it is scanned first.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(store.Location, "a")).FullName, "plain.exe"), "MZ plain"u8.ToArray());
        // The second plain.exe in subfolder "a" receives the id "plain-2".
        Assert.Equal(["nsis-setup", "paket", "plain", "plain-2"], (await sw.LoadAsync()).Modules.Select(m => m.App.Id).Order());

        // The BMS source is added on the first call only, which returns true; the second call
        // returns false.
        Assert.True(sw.Stores.EnsureBmsSource());
        Assert.False(sw.Stores.EnsureBmsSource());
        Assert.Throws<AccessDeniedException>(() => Software(env, modules, RoleKind.User).Stores.Delete(store.Id));
        sw.Stores.Delete(store.Id);
        // Deleting the folder source leaves only the BMS source.
        Assert.Equal([BmsServices.SoftwareLocation], sw.Stores.Load().Select(s => s.Location));
    }

    [Fact]
    public async Task Software_CatalogWithPublicKeyMustCarryAValidSignature()
    {
        using var env = new TestEnv();
        var modules = env.Modules();
        modules.License.Activate(env.License(DateTimeOffset.UtcNow.AddDays(30)));
        var sw = Software(env, modules);
        var dir = Folder(env);
        // The catalog is built from the folder, written to catalog.json and signed with env's key,
        // and the store carries the matching public key.
        CatalogBuilder.Write(dir, CatalogBuilder.Build(dir).Catalog);
        var bytes = File.ReadAllBytes(Path.Combine(dir, "catalog.json"));
        File.WriteAllText(Path.Combine(dir, "catalog.json.sig"), System.Text.Json.JsonSerializer.Serialize(env.Sign(bytes), Json.Options));
        var store = new SoftwareStore { Name = "Signiert", Location = dir, PublicKey = Convert.ToBase64String(env.Key.ExportSubjectPublicKeyInfo()) };
        sw.Stores.Save(store);

        var loaded = await sw.LoadAsync();
        Assert.Equal(3, loaded.Modules.Count);
        // Signed entries cannot be edited, loading leaves the catalog file byte for byte as it
        // was, and approval is refused.
        Assert.All(loaded.Modules, m => Assert.True(m is { Trust: CatalogTrust.Signed, Editable: false }));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "catalog.json")));
        Assert.Throws<SoftwareException>(() => sw.SetApproved(store, "paket", true));

        // One appended space breaks the signature, so the whole catalog is refused with a single
        // error and no modules.
        File.WriteAllBytes(Path.Combine(dir, "catalog.json"), [.. bytes, (byte)' ']);
        loaded = await sw.LoadAsync();
        Assert.Empty(loaded.Modules);
        Assert.Contains("verlangt einen signierten Katalog", Assert.Single(loaded.Errors));
    }

    [Fact]
    public async Task Software_PrepareInstallChecksSizeAndHashAgainstTheCatalog()
    {
        using var env = new TestEnv();
        var modules = env.Modules();
        modules.License.Activate(env.License(DateTimeOffset.UtcNow.AddDays(30)));
        var sw = Software(env, modules);
        var store = new SoftwareStore { Name = "Ordner", Location = Folder(env) };
        sw.Stores.Save(store);
        // The folder is prepared and its apps approved so that the nsis app can be installed.
        sw.PrepareFolder(store);
        sw.ApproveAll(store);
        var m = (await sw.LoadAsync()).Modules.Single(x => x.App.Id == "nsis-setup");

        // Windows-only from here: Authenticode.Check (WinVerifyTrust in wintrust.dll) after the download.
        if (OperatingSystem.IsWindows())
        {
            // The plan carries the catalog's silent arguments and is cleaned up afterwards.
            var plan = await sw.PrepareInstallAsync(m);
            Assert.Equal("/S", plan.Arguments);
            SoftwareInstaller.Cleanup(plan);
        }
        else
            await Assert.ThrowsAsync<DllNotFoundException>(() => sw.PrepareInstallAsync(m));

        // The size is checked before the hash; it is restored so that the next call fails on the
        // hash alone.
        m.App.Size++;
        Assert.Contains("Dateigröße", (await Assert.ThrowsAsync<SoftwareException>(() => sw.PrepareInstallAsync(m))).Message);
        m.App.Size--;
        m.App.Sha256 = new string('a', 64);
        Assert.Contains("SHA-256", (await Assert.ThrowsAsync<SoftwareException>(() => sw.PrepareInstallAsync(m))).Message);
        // Refused downloads leave nothing in the temp folder.
        Assert.Empty(Directory.GetFileSystemEntries(env.Paths().TempDir));

        m.App.Approved = false;
        // Under the user role an app that is not approved is refused; after the licence is
        // removed, even the admin gets LicenseRequiredException.
        await Assert.ThrowsAsync<AccessDeniedException>(() => Software(env, modules, RoleKind.User).PrepareInstallAsync(m));
        modules.License.Remove();
        await Assert.ThrowsAsync<LicenseRequiredException>(() => sw.PrepareInstallAsync(m));
    }
}
