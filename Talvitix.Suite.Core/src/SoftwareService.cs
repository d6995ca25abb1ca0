using System.Security.Cryptography;
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>
/// Lädt Bausteine aus privaten Quellen – Ordner, Netzwerk, HTTP oder FTP – und pflegt Ordnerkataloge.
/// </summary>
public sealed class SoftwareService
{
    private readonly SuitePaths _paths;
    private readonly HttpClient _http;
    private const long MaxIconBytes = 512 * 1024;

    public SoftwareStoreService Stores { get; }
    public SoftwareInstaller Installer { get; }
    public ControllerRole Role => _paths.Role;

    /// <summary>Lizenzsperre für die Installation (die App setzt die der Module).</summary>
    public LicenseGate Gate { get; set; } = LicenseGate.Open;

    private string? IconFile(SoftwareApp a, SoftwareStore s) =>
        a.Icon != null && a.IconSha256 is { Length: >= 12 } iconSha
            ? Path.Combine(_paths.IconsDir, $"app-{s.Id}-{a.Id}-{iconSha.Substring(0, 12).ToLowerInvariant()}.png")
            : null;

    /// <summary>Pfad des zwischengespeicherten Symbols oder null, wenn keines vorliegt.</summary>
    public string? CachedIcon(CustomModule m)
    {
        var file = IconFile(m.App, m.Store);
        return file == null || !File.Exists(file) ? null : file;
    }

    /// <summary>
    /// Holt fehlende Symbole der Bausteine. Übernommen wird ein Symbol nur, wenn seine Prüfsumme
    /// zum Katalog passt; Fehler lassen das Symbol einfach weg.
    /// </summary>
    public async Task EnsureIconsAsync(IEnumerable<CustomModule> modules, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_paths.IconsDir);
        foreach (var m in modules)
        {
            var file = IconFile(m.App, m.Store);
            if (file == null || File.Exists(file)) continue;
            try
            {
                await using var s = await RemoteSource.OpenReadAsync(_http, m.Store.Location, m.App.Icon!, ct);
                // The read stops at 512 KB, so an oversized icon never reaches memory in full.
                var bytes = await FeedClient.ReadLimited(s, MaxIconBytes, ct);
                // A checksum mismatch simply skips the icon; it will be tried again on the next
                // call because no file was written.
                if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(m.App.IconSha256, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Writing to a temporary file and then moving it means a cancelled write never
                // leaves a half-written icon under the final name.
                var tmp = file + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes, ct);
                File.Move(tmp, file, true);
            }
            catch (Exception ex) when (ex is IOException or FeedException or HttpRequestException
                                           or InvalidOperationException or UnauthorizedAccessException)
            {
            }
        }
    }

    public SoftwareService(SuitePaths paths, HttpClient http)
    {
        _paths = paths;
        _http = http;
        Stores = new SoftwareStoreService(paths, http);
        Installer = new SoftwareInstaller(paths, http);
    }

    public static bool IsFolder(SoftwareStore s) =>
        !RemoteSource.IsHttp(s.Location) && !RemoteSource.IsFtp(s.Location)
        && !s.Location.StartsWith("bms://", StringComparison.OrdinalIgnoreCase);

    private static string CatalogFile(SoftwareStore s) => Path.Combine(s.Location, "catalog.json");

    /// <summary>
    /// Baut den Katalog einer Ordnerquelle neu auf.
    /// Entfernte Quellen und Quellen mit signiertem Katalog bleiben unberührt.
    /// </summary>
    public void PrepareFolder(SoftwareStore store)
    {
        Role.RequireAdmin("Eine Softwarequelle vorzubereiten");
        // A folder with a public key expects a signed catalog, which a rebuild here would
        // invalidate.
        if (!IsFolder(store) || !string.IsNullOrWhiteSpace(store.PublicKey)) return;
        if (!Directory.Exists(store.Location)) throw new SoftwareException("Ordner nicht gefunden: " + store.Location);

        SoftwareCatalog? old = null;
        string? oldText = null;
        if (File.Exists(CatalogFile(store)))
        {
            oldText = File.ReadAllText(CatalogFile(store));
            // An unreadable old catalog is treated as absent, so the builder starts from scratch
            // instead of failing.
            try { old = JsonSerializer.Deserialize<SoftwareCatalog>(oldText, SoftwareRules.Json); }
            catch (JsonException) { old = null; }
        }

        var built = CatalogBuilder.Build(store.Location, old);
        // Nur schreiben, wenn sich etwas geändert hat – sonst bleibt die Datei unberührt.
        if (CatalogBuilder.Serialize(built.Catalog) == oldText) return;
        CatalogBuilder.Write(store.Location, built.Catalog);
    }

    public async Task<CustomLoadResult> LoadAsync(CancellationToken ct = default)
    {
        var modules = new List<CustomModule>();
        var errors = new List<string>();
        var snapshot = InstallDetector.Snapshot();
        var admin = _paths.Role.IsAdmin;

        foreach (var store in Stores.Load().Where(s => s.Enabled))
        {
            try
            {
                // Only administrators rebuild folder catalogs during loading; a failure is
                // reported for that source and the others still load.
                if (admin) PrepareFolder(store);
                var cat = await Stores.LoadCatalogAsync(store, ct);
                // Administrators see unapproved entries too so they can approve them; other users
                // only see approved ones.
                foreach (var a in cat.Catalog.Apps.Where(a => admin || a.Approved))
                {
                    var det = InstallDetector.Detect(a, snapshot);
                    modules.Add(new CustomModule(store, a, cat.Trust, InstallDetector.State(a, det), det.Version,
                        admin && IsFolder(store) && string.IsNullOrWhiteSpace(store.PublicKey)));
                }
            }
            catch (Exception ex) when (ex is SoftwareException or IOException or UnauthorizedAccessException)
            {
                errors.Add(store.Name + ": " + ex.Message);
            }
        }
        return new CustomLoadResult(modules, errors);
    }

    // ---------------- Ordner bearbeiten (Administrator) ----------------

    private SoftwareCatalog ReadCatalog(SoftwareStore store)
    {
        Role.RequireAdmin("Module zu erstellen");
        if (!IsFolder(store)) throw new SoftwareException("Module können nur in Ordner- oder Netzwerkquellen bearbeitet werden.");
        if (!string.IsNullOrWhiteSpace(store.PublicKey))
            throw new SoftwareException("Diese Quelle verlangt einen signierten Katalog und kann hier nicht verändert werden.");
        return JsonSerializer.Deserialize<SoftwareCatalog>(File.ReadAllText(CatalogFile(store)), SoftwareRules.Json)
               ?? throw new SoftwareException("Katalog leer.");
    }

    public void SaveApp(SoftwareStore store, SoftwareApp edited, IEnumerable<string>? extraFiles = null)
    {
        var c = ReadCatalog(store);
        var idx = c.Apps.FindIndex(a => a.Id == edited.Id);
        if (idx < 0) throw new SoftwareException("Baustein nicht gefunden.");

        // Prüfsummen der Zusatzdateien frisch bilden, damit der Katalog nie veraltet.
        var extras = new List<SoftwareFile>();
        foreach (var rel in (extraFiles ?? edited.ExtraFiles.Select(f => f.File))
                 .Select(f => f.Trim().Replace('\\', '/')).Where(f => f.Length > 0).Distinct())
        {
            if (!SoftwareRules.IsSafeRelativePath(rel))
                throw new SoftwareException("Ungültiger Pfad für Zusatzdatei: " + rel);
            var p = Path.GetFullPath(Path.Combine(store.Location, rel));
            // The second check catches paths that still resolve outside the source folder after
            // normalisation.
            if (!p.StartsWith(Path.GetFullPath(store.Location), StringComparison.OrdinalIgnoreCase) || !File.Exists(p))
                throw new SoftwareException("Zusatzdatei nicht gefunden: " + rel);
            extras.Add(new SoftwareFile { File = rel, Sha256 = CatalogBuilder.HashOf(p), Size = new FileInfo(p).Length });
        }
        edited.ExtraFiles = extras;

        var path = Path.Combine(store.Location, edited.File);
        if (!File.Exists(path)) throw new SoftwareException("Die Installationsdatei fehlt im Ordner.");
        var actual = CatalogBuilder.HashOf(path);
        // Die Prüfsumme wird nicht von Hand gepflegt: stimmt sie nicht, war die Datei
        // verändert oder ausgetauscht worden – dann muss der Baustein neu freigegeben werden.
        if (!actual.Equals(edited.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            edited.Sha256 = actual;
            edited.Size = new FileInfo(path).Length;
            edited.Approved = false;
        }

        edited.ArgsGuessed = false;   // von Hand bearbeitet gilt als bestätigt
        c.Apps[idx] = edited;
        // Validation runs on the whole catalog before writing, so an invalid edit leaves the file
        // on disk unchanged.
        SoftwareRules.Validate(c);
        CatalogBuilder.Write(store.Location, c);
    }

    public void SetApproved(SoftwareStore store, string appId, bool approved)
    {
        var c = ReadCatalog(store);
        var app = c.Apps.FirstOrDefault(a => a.Id == appId) ?? throw new SoftwareException("Baustein nicht gefunden.");
        // Ohne Parameter für die stille Installation würde eine .exe je nach Gerät einen
        // Dialog zeigen. Deshalb wird die Freigabe ohne Parameter abgelehnt.
        if (approved && string.IsNullOrWhiteSpace(app.SilentArgs) && app.Kind == "exe")
            throw new SoftwareException("Für diese .exe sind noch keine Parameter für die stille Installation hinterlegt. Bitte zuerst bearbeiten.");
        app.Approved = approved;
        CatalogBuilder.Write(store.Location, c);
    }

    /// <summary>
    /// Alle noch nicht freigegebenen Bausteine in einem Schritt freigeben.
    /// Berücksichtigt werden MSI-Pakete und Installer mit hinterlegten Parametern für die stille Installation.
    /// Gibt die Zahl der Freigaben zurück.
    /// </summary>
    public int ApproveAll(SoftwareStore store)
    {
        var c = ReadCatalog(store);
        var n = 0;
        // The same rule as in SetApproved: an .exe without silent parameters is skipped rather
        // than approved.
        foreach (var app in c.Apps.Where(a => !a.Approved && (a.Kind == "msi" || !string.IsNullOrWhiteSpace(a.SilentArgs))))
        {
            app.Approved = true;
            n++;
        }
        if (n > 0) CatalogBuilder.Write(store.Location, c);
        return n;
    }

    /// <summary>Bereitet die Installation eines Bausteins aus einem kundeneigenen Ordner vor.</summary>
    /// <param name="values">Werte für die Platzhalter der Voreinstellungen; leer = Voreinstellung greift.</param>
    public async Task<InstallPlan> PrepareInstallAsync(CustomModule m,
        IProgress<double>? progress = null, CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? values = null)
    {
        Gate.Require("Die Installation von Programmen");
        // The approval check is repeated here because a module could be passed in without going
        // through LoadAsync.
        if (!_paths.Role.IsAdmin && !m.App.Approved) throw new AccessDeniedException("Dieses Programm ist nicht freigegeben.");
        // The catalog passed on holds only this one app, keeping the source's trust level.
        var cat = new LoadedCatalog(m.Store, new SoftwareCatalog { Apps = new List<SoftwareApp> { m.App } }, m.Trust);
        // Ohne ausdrückliche Werte die an diesem Rechner gespeicherten nehmen, die für
        // genau diesen Baustein hinterlegt wurden.
        values ??= AppSettingsStore.Get(_paths, m.App.Id);
        return await Installer.PrepareAsync(cat, m.App, progress, ct, values);
    }

    public (SoftwareState state, string version) Recheck(SoftwareApp app)
    {
        var det = InstallDetector.Detect(app, null);
        return (InstallDetector.State(app, det), det.Version);
    }
}
