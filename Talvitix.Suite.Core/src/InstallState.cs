/*
 * Holds the persisted install state and the feed and manifest records, and installs one module
 * package from a feed. InstallAsync runs a fixed sequence: validate the feed entry, stream the
 * package into a uniquely named temp zip while checking size and SHA-256, extract it into a
 * sibling temp folder, check the manifest against the feed entry, the controller version and the
 * dependencies recorded in state.json, check the entry executable, and only then move the folder
 * into the module's version directory. Every failure is raised as InstallException, and the temp
 * zip and folder are removed whether the install succeeded or not.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http;

namespace Talvitix.Suite.Core;

/// <summary>state.json.</summary>
public sealed class InstallState
{
    /// <summary>
    /// Zero until a feed serial has been stored.
    /// </summary>
    public long LastFeedSerial { get; set; }
    /// <summary>
    /// InstallAsync looks dependencies up here by Id and compares their CurrentVersion.
    /// </summary>
    public List<InstalledModule> Modules { get; set; } = new();
}

/// <summary>Ein installiertes Modul mit aktueller und voriger Version (für den Rollback).</summary>
public sealed class InstalledModule
{
    public string  Id              { get; set; } = "";
    public string  Name            { get; set; } = "";
    public string  CurrentVersion  { get; set; } = "";
    public string? PreviousVersion { get; set; }
}

/// <summary>Ein Modul-Eintrag im Feed. Das Paket liegt als <c>{Id}-{Version}.zip</c> im Feed-Ordner.</summary>
public sealed class FeedModule
{
    public string  Id          { get; set; } = "";
    public string  Version     { get; set; } = "";
    /// <summary>Paketgröße in Bytes.</summary>
    public long    Size        { get; set; }
    /// <summary>SHA-256 des Pakets, hexadezimal.</summary>
    public string  Sha256      { get; set; } = "";
    /// <summary>Relativer Pfad eines PNG-Symbols im Feed-Ordner.</summary>
    public string? Icon        { get; set; }
    public string? IconSha256  { get; set; }
    public string  Name        { get; set; } = "";
    public string? Title       { get; set; }
    public string  Description { get; set; } = "";
    public string  Publisher   { get; set; } = "";
    public List<string> Permissions { get; set; } = new();
    /// <summary>Lizenz-Feature, das das Modul freischaltet; null = frei.</summary>
    public string? LicenseFeature { get; set; }
    public List<SettingDef>? Settings { get; set; }
}

/// <summary>Manifest eines Modulpakets (<c>module.json</c> im Wurzelordner des Pakets).</summary>
public sealed class ModuleManifest
{
    public string  Id      { get; set; } = "";
    public string  Version { get; set; } = "";
    public string  Name    { get; set; } = "";
    public ModuleEntry Entry { get; set; } = new();
    /// <summary>Mindestversion des Controllers; null = jede.</summary>
    public string? MinControllerVersion { get; set; }
    public List<ModuleDependency> Dependencies { get; set; } = new();
    public string? LicenseFeature { get; set; }
}

/// <summary>Was installiert wurde.</summary>
public sealed record InstalledPackage(string Name, string Version);

/// <summary>
/// Lädt ein Modulpaket aus dem Feed, prüft Größe und SHA-256 gegen den Feed-Eintrag, entpackt es in
/// einen temporären Ordner, prüft das Manifest und tauscht es dann in den Versionsordner.
/// </summary>
public sealed class PackageInstaller(SuitePaths paths, HttpClient http)
{
    public const string ManifestFile = "module.json";

    /// <summary>
    /// Example: Id viewer and Version 1.2.0 give viewer-1.2.0.zip, the name DownloadAsync requests
    /// from the feed location.
    /// </summary>
    public static string PackageFile(FeedModule m) => $"{m.Id}-{m.Version}.zip";

    public async Task<InstalledPackage> InstallAsync(string feedLocation, FeedModule m, Version controllerVersion,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // ID and version are checked first because both end up in file and folder names; a version
        // such as latest fails Version.TryParse and stops the install before anything is written.
        if (!Ids.IsValidModuleId(m.Id) || !Version.TryParse(m.Version, out _))
            throw new InstallException("Ungültiger Feed-Eintrag.");
        Directory.CreateDirectory(paths.TempDir);
        // A fresh GUID per call gives each install its own work folder and zip, so concurrent or
        // leftover installs do not share files.
        var work = Path.Combine(paths.TempDir, Guid.NewGuid().ToString("N"));
        var zip = work + ".zip";
        try
        {
            await DownloadAsync(feedLocation, m, zip, progress, ct);
            Extract(zip, work);
            var man = ReadManifest(work);
            // Manifest and feed must agree as exact strings, so a manifest saying 1.0 for a feed
            // entry 1.0.0 is rejected.
            if (man.Id != m.Id || man.Version != m.Version)
                throw new InstallException($"Das Paket passt nicht zum Feed ({man.Id} {man.Version} statt {m.Id} {m.Version}).");
            // A minimum that does not parse is rejected like one that is too high; example:
            // minimum 2.3 with controller 2.2.5 throws.
            if (man.MinControllerVersion is { } min && (!Version.TryParse(min, out var mv) || mv > controllerVersion))
                throw new InstallException($"{m.Id} {m.Version} braucht Controller {min} (installiert: {controllerVersion}).");
            var state = new JsonStore(paths).LoadState();
            foreach (var dep in man.Dependencies)
            {
                var have = state.Modules.FirstOrDefault(i => i.Id == dep.Id);
                // A dependency fails when it is missing, when either version does not parse, or
                // when it is too old; example: MinVersion 2.0 against installed 1.9 throws.
                if (have is null || !Version.TryParse(have.CurrentVersion, out var hv)
                    || !Version.TryParse(dep.MinVersion, out var dv) || hv < dv)
                    throw new InstallException($"{m.Id} braucht das Modul {dep.Id} ab Version {dep.MinVersion}.");
            }
            // The entry point is checked last, in the fully extracted folder.
            ValidateEntry(work, man);

            // verifiziert, atomarer Swap: der fertige Ordner wird in einem Schritt an seinen Platz verschoben
            var target = paths.ModuleVersionDir(m.Id, m.Version);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // An existing version folder is first renamed aside under a unique name so the new
            // folder takes its place with one move, and the old copy is deleted only after that
            // move.
            var old = target + ".old-" + Guid.NewGuid().ToString("N");
            if (Directory.Exists(target)) Directory.Move(target, old);
            Directory.Move(work, target);
            if (Directory.Exists(old)) Directory.Delete(old, true);
            // Download progress stops at 0.9; the final 1 marks the swap as done.
            progress?.Report(1);
            // Falls back to the feed's Name when the manifest name is empty.
            return new InstalledPackage(man.Name.Length > 0 ? man.Name : m.Name, man.Version);
        }
        finally
        {
            try
            {
                if (File.Exists(zip)) File.Delete(zip);
                // After a successful swap the work folder has already moved, so only the zip
                // remains; IOException during cleanup is swallowed so it does not replace the
                // install's result or exception.
                if (Directory.Exists(work)) Directory.Delete(work, true);
            }
            catch (IOException) { }
        }
    }

    private async Task DownloadAsync(string feedLocation, FeedModule m, string zip, IProgress<double>? progress, CancellationToken ct)
    {
        await using var src = await RemoteSource.OpenReadAsync(http, feedLocation, PackageFile(m), ct);
        await using var dst = File.Create(zip);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[80 * 1024];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            // Size is checked before hashing or writing each chunk, so a package longer than the
            // feed says is rejected as soon as it passes the limit, without reading the rest.
            done += n;
            // Mehr als angekündigt wird nicht gelesen.
            if (done > m.Size) throw new InstallException($"Das Paket {m.Id} ist größer als im Feed angegeben.");
            sha.AppendData(buf, 0, n);
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            // Example: 400 of 1000 bytes reports 0.9 × 400 / 1000 = 0.36.
            progress?.Report(0.9 * done / m.Size);
        }
        // A shorter stream ends the loop without error and fails here, since the total must equal
        // Size exactly.
        if (done != m.Size) throw new InstallException($"Das Paket {m.Id} hat nicht die Größe aus dem Feed.");
        // Convert.ToHexString yields uppercase hex, so case is ignored to accept a lowercase hash
        // in the feed.
        if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InstallException($"Die Prüfsumme des Pakets {m.Id} stimmt nicht mit dem Feed überein.");
    }

    /// <summary>Entpackt das Paket; kein Eintrag darf den Zielordner verlassen.</summary>
    private static void Extract(string zip, string dir)
    {
        // The trailing separator makes the prefix test below match only paths inside the folder;
        // without it a sibling such as work2 would pass the test for work.
        var root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
        // A malformed archive surfaces as InvalidDataException and is reported as a damaged
        // package.
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            foreach (var e in archive.Entries)
            {
                // GetFullPath resolves .. segments, so an entry such as ../x resolves outside root
                // and is rejected.
                var dest = Path.GetFullPath(Path.Combine(root, e.FullName));
                if (!dest.StartsWith(root, StringComparison.Ordinal))
                    throw new InstallException("Das Paket enthält einen ungültigen Pfad: " + e.FullName);
                // Names ending in a slash are directory entries and only create the folder.
                if (e.FullName.EndsWith('/')) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // ExtractToFile without the overwrite flag throws IOException if the file exists,
                // so duplicate names in the archive fail the install.
                e.ExtractToFile(dest);
            }
        }
        catch (InvalidDataException) { throw new InstallException("Das Paket ist beschädigt."); }
    }

    public static ModuleManifest ReadManifest(string dir)
    {
        var file = Path.Combine(dir, ManifestFile);
        if (!File.Exists(file)) throw new InstallException("Das Modul hat kein Manifest (" + ManifestFile + ").");
        try
        {
            // A JSON literal null deserializes to null and gets the empty-manifest message; a
            // parse error gets the invalid-JSON message instead.
            return JsonSerializer.Deserialize<ModuleManifest>(File.ReadAllText(file), Json.Options)
                   ?? throw new InstallException("Das Manifest des Moduls ist leer.");
        }
        catch (JsonException) { throw new InstallException("Das Manifest des Moduls ist kein gültiges JSON."); }
    }

    /// <summary>Der Startpunkt muss im Versionsordner liegen und vorhanden sein.</summary>
    public static void ValidateEntry(string dir, ModuleManifest m)
    {
        var root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
        // The same trailing-separator prefix test as in Extract keeps the entry executable inside
        // the version folder; a blank path is rejected as well.
        var exe = Path.GetFullPath(Path.Combine(root, m.Entry.Exe));
        if (string.IsNullOrWhiteSpace(m.Entry.Exe) || !exe.StartsWith(root, StringComparison.Ordinal))
            throw new InstallException("Der Startpunkt des Moduls liegt außerhalb seines Ordners.");
        if (!File.Exists(exe)) throw new InstallException("Der Startpunkt des Moduls fehlt: " + m.Entry.Exe);
    }
}
