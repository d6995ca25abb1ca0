/*
 * Manages modules against a signed feed. RefreshFeedAsync loads the feed and caches verified
 * icons, List merges that feed with the locally stored installation state, and
 * InstallOrUpdateAsync, Rollback and Uninstall change that state and the module directories. Start
 * launches a module's entry executable with an environment carrying its data path, license and
 * broker token, and records the process in an in-memory map that Stop, StopAll and EnforceLock
 * read. List and install see only the feed from the last successful refresh: before one, List
 * shows only installed modules and install throws. License checks apply only after EnforceLicense
 * replaces the open gate.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace Talvitix.Suite.Core;

/// <summary>
/// Verwaltung der Module: Feed-Liste mit Installationsstatus, Installation/Update,
/// Rollback, Deinstallation, Start/Stopp (Prozess-Umgebung mit Token).
/// </summary>
public sealed class ModuleService
{
    private readonly SuitePaths _paths;
    private readonly JsonStore _store;
    private readonly FeedClient _feed;
    private readonly PackageInstaller _installer;
    private readonly HttpClient _http;
    /// <summary>
    /// Feed from the last successful refresh; it stays null until one succeeds and keeps its old
    /// value when a refresh throws.
    /// </summary>
    private Feed? _lastFeed;

    /// <summary>Größenlimit für ein Modul-Icon.</summary>
    private const long MaxIconBytes = 512 * 1024;

    /// <summary>Einzige Quelle der Controller-Version (vom Host gesetzt; Kompatibilitätsprüfung).</summary>
    public Version ControllerVersion { get; }

    /// <summary>
    /// Processes started by this instance, keyed by module id. An entry stays after its process
    /// exits on its own until Stop removes it, which is why IsRunning also checks HasExited.
    /// </summary>
    private readonly Dictionary<string, Process> _running = new();

    public ModuleService(SuitePaths paths, SignatureVerifier verifier, HttpClient http, Version controllerVersion)
    {
        _paths = paths;
        _store = new JsonStore(paths);
        _feed = new FeedClient(verifier, http);
        _installer = new PackageInstaller(paths, http);
        _http = http;
        License = new LicenseService(paths, verifier);
        Workspace = new WorkspaceStore(paths);
        ModuleSettings = new ModuleSettingsStore(paths);
        // Der Broker wird erst in Start() hochgefahren.
        Broker = new SuiteBroker(paths, Workspace, settings: ModuleSettings);
        ControllerVersion = controllerVersion;
        // Unsicherer FTP (SSL ohne Zertifikatsprüfung): einmalig beim Start aus den
        // Feed-Einstellungen ziehen; die Wahl wirkt für alle ftp(s)-Zugriffe.
        RemoteSource.FtpAllowUntrustedCertificate = _store.LoadSettings().FtpAllowUntrustedCertificate;
    }

    /// <summary>Lizenz (Freischaltung lizenzpflichtiger Features).</summary>
    public LicenseService License { get; }

    /// <summary>Lizenzsperre; offen, bis EnforceLicense sie an die Lizenz bindet.</summary>
    public LicenseGate Gate { get; private set; } = LicenseGate.Open;

    /// <summary>Ab jetzt sperrt der Controller ohne gültige Lizenz.</summary>
    public void EnforceLicense() => Gate = LicenseGate.For(License);

    /// <summary>Während der Sperre laufen keine Module.</summary>
    public void EnforceLock()
    {
        if (!Gate.IsLocked) return;
        // The keys are copied first because Stop removes entries from the dictionary during the
        // loop.
        foreach (var id in _running.Keys.ToList()) Stop(id);
    }

    public ControllerRole Role => _paths.Role;

    public ModulePolicy Policy => new(_paths);

    /// <summary>Arbeitsflächenablage für Module.</summary>
    public WorkspaceStore Workspace { get; }

    /// <summary>Broker der Suite-Schnittstelle (Pipe, Token je gestartetem Modul).</summary>
    public SuiteBroker Broker { get; }

    /// <summary>Ablage der Moduleinstellungen.</summary>
    public ModuleSettingsStore ModuleSettings { get; }

    public SuiteSettings Settings => _store.LoadSettings();

    public void SaveSettings(SuiteSettings s)
    {
        _paths.Role.RequireAdmin("Die Feed-Adresse zu ändern");
        _store.SaveSettings(s);
    }

    /// <summary>
    /// Lädt den Feed (schützt gegen Rückschritt) und die Modul-Icons
    /// (content-adressiert, verifiziert, gecacht).
    /// </summary>
    public async Task RefreshFeedAsync(CancellationToken ct = default)
    {
        var s = Settings;
        // The FTP setting is re-applied on each refresh, so a changed setting takes effect without
        // rebuilding the service.
        RemoteSource.FtpAllowUntrustedCertificate = s.FtpAllowUntrustedCertificate;
        if (string.IsNullOrWhiteSpace(s.FeedLocation))
            throw new FeedException("Kein Feed konfiguriert (Einstellungen).");
        var state = _store.LoadState();
        // The stored serial is handed to the loader for the rollback check. It is only replaced
        // after a successful load, so a failed load leaves it unchanged.
        _lastFeed = await _feed.LoadAsync(s.FeedLocation, state.LastFeedSerial, ct);
        state.LastFeedSerial = _lastFeed.Serial;
        _store.SaveState(state);
        // Icons load after the state is saved, so an icon failure never undoes an accepted feed.
        await LoadIconsAsync(s.FeedLocation, ct);
    }

    /// <summary>
    /// The name embeds the first 12 hex characters of the expected hash, lowercased: id "notes"
    /// with hash "ABCDEF012345…" gives "notes-abcdef012345.png". A changed hash therefore yields a
    /// new file instead of reusing a stale one. Callers filter out null hashes.
    /// </summary>
    private string IconFile(FeedModule m) =>
        Path.Combine(_paths.IconsDir, $"{m.Id}-{m.IconSha256![..12].ToLowerInvariant()}.png");

    /// <summary>Holt und verifiziert die Feed-Icons; fehlgeschlagene Ladevorgänge werden beim nächsten Aktualisieren wiederholt.</summary>
    private async Task LoadIconsAsync(string location, CancellationToken ct)
    {
        Directory.CreateDirectory(_paths.IconsDir);
        foreach (var m in _lastFeed!.Modules.Where(m => m.Icon != null && m.IconSha256 != null))
        {
            var file = IconFile(m);
            // A file under the hash-based name was already verified when it was written, so it is
            // not fetched again.
            if (File.Exists(file)) continue;
            try
            {
                await using var s = await RemoteSource.OpenReadAsync(_http, location, m.Icon!, ct);
                var bytes = await FeedClient.ReadLimited(s, MaxIconBytes, ct);
                // ToHexString yields uppercase, so the comparison ignores case.
                if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(m.IconSha256, StringComparison.OrdinalIgnoreCase))
                    continue; // falscher Inhalt: verwerfen, beim nächsten Aktualisieren erneut laden
                // Writing to a temporary file and then moving it means a partly written icon never
                // appears under the final name, where the exists check would skip it forever.
                var tmp = file + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes, ct);
                File.Move(tmp, file, true);
            }
            catch (Exception x) when (x is IOException or FeedException or HttpRequestException
                                          or InvalidOperationException) { }
        }
    }

    /// <summary>Feed-Module mit lokalem Status (ohne weitere Aushandlung, rein lokal).</summary>
    public IReadOnlyList<ModuleInfo> List()
    {
        var inst = _store.LoadState();
        var result = new List<ModuleInfo>();
        // Duplicate entries per id collapse to the highest version, compared numerically: 1.10.0
        // beats 1.2.0. A malformed version string makes Version.Parse throw.
        var feedMods = _lastFeed?.Modules.GroupBy(m => m.Id).ToDictionary(
            g => g.Key,
            g => g.OrderByDescending(x => Version.Parse(x.Version)).First())
            ?? new();
        foreach (var f in feedMods.Values)
        {
            var i = inst.Modules.FirstOrDefault(x => x.Id == f.Id);
            // Precedence is not installed, then running, then update available, then installed. A
            // locally newer version also counts as Installed.
            var status = i is null ? ModuleStatus.NotInstalled
                : IsRunning(f.Id) ? ModuleStatus.Running
                : Version.Parse(i.CurrentVersion) < Version.Parse(f.Version) ? ModuleStatus.UpdateAvailable
                : ModuleStatus.Installed;
            // An icon path is offered only when the verified file is already cached.
            var icon = f.Icon is not null && f.IconSha256 is not null
                       && File.Exists(IconFile(f)) ? IconFile(f) : null;
            result.Add(new ModuleInfo(f.Id, f.Name, f.Description, f.Publisher,
                i?.CurrentVersion, f.Version, status, f.Permissions, icon,
                Premium(f.LicenseFeature), f.Title, f.Settings));
        }
        // Lokal installiert, aber nicht (mehr) im Feed gelistet.
        foreach (var i in inst.Modules.Where(i => !feedMods.ContainsKey(i.Id)))
            result.Add(new ModuleInfo(i.Id, i.Name, null, "", i.CurrentVersion, null,
                IsRunning(i.Id) ? ModuleStatus.Running : ModuleStatus.Installed,
                Array.Empty<string>(), null, false));
        return result.OrderBy(m => m.Name).ToList();
    }

    /// <summary>Modul gilt als lizenziert, wenn die aktuelle Lizenz sein Feature freischaltet.</summary>
    public bool Premium(string? licenseFeature) => License.Current()?.Grants(licenseFeature) ?? false;

    /// <summary>Installiert ein Modul bzw. aktualisiert es (verifiziert, Atomarer Swap).</summary>
    /// <param name="version">Exakte Version (Versionsauswahl); sonst höchste im Feed.</param>
    public async Task InstallOrUpdateAsync(string id, IProgress<double>? progress = null,
        CancellationToken ct = default, string? version = null)
    {
        // The gate is checked before anything is downloaded or stopped.
        Gate.Require("Die Installation von Modulen");
        var fmods = _lastFeed?.Modules.Where(m => m.Id == id).ToList() ?? new();
        // Matching uses parsed versions, so "1.02" equals "1.2". Unparseable entries, or an
        // unparseable requested version, match nothing and lead to the exception below.
        var f = version is null
            ? fmods.OrderByDescending(m => Version.Parse(m.Version)).FirstOrDefault()
            : fmods.FirstOrDefault(m =>
                Version.TryParse(m.Version, out var a) && Version.TryParse(version, out var b) && a == b);
        if (f is null)
            throw new InstallException(version is null ? "Modul nicht im Feed." : $"Version {version} von {id} steht nicht im Feed.");
        // The module is stopped first so its files are not in use while the package is installed.
        if (IsRunning(id)) Stop(id);
        var package = await _installer.InstallAsync(Settings.FeedLocation!, f, ControllerVersion, progress, ct);
        var st = _store.LoadState();
        var inst = st.Modules.FirstOrDefault(i => i.Id == id);
        // The first install has no previous version. Reinstalling the same version keeps
        // PreviousVersion. An update shifts the versions: current 1.0, installing 1.1 gives
        // previous 1.0 and current 1.1.
        if (inst is null)
            st.Modules.Add(new InstalledModule { Id = id, Name = package.Name, CurrentVersion = package.Version });
        else if (inst.CurrentVersion != package.Version)
        {
            inst.PreviousVersion = inst.CurrentVersion;
            inst.CurrentVersion = package.Version;
            inst.Name = package.Name;
        }
        _store.SaveState(st);
        // Pruning runs after the state is saved and keeps only the current and previous
        // directories. Installing 1.2 over 1.1/1.0 deletes the 1.0 directory.
        PruneOldVersions(id, st.Modules.First(i => i.Id == id));
    }

    /// <summary>Rollback auf die vorige Version.</summary>
    public void Rollback(string id)
    {
        var st = _store.LoadState();
        var inst = st.Modules.FirstOrDefault(i => i.Id == id);
        // Rollback needs both a recorded previous version and its directory on disk.
        if (inst?.PreviousVersion is null || !Directory.Exists(_paths.ModuleVersionDir(id, inst.PreviousVersion)))
            throw new InstallException("Keine frühere Version vorhanden.");
        if (IsRunning(id)) Stop(id);
        (inst.CurrentVersion, inst.PreviousVersion) = (inst.PreviousVersion, null);
        _store.SaveState(st);
    }

    /// <summary>Deinstallation inklusive Entfernen der Modulverzeichnisse.</summary>
    public void Uninstall(string id)
    {
        // An invalid id returns before any state change or recursive delete that would use it in a
        // path.
        if (!Ids.IsValidModuleId(id)) return;
        if (IsRunning(id)) Stop(id);
        var st = _store.LoadState();
        st.Modules.RemoveAll(i => i.Id == id);
        _store.SaveState(st);
        var dir = Path.Combine(_paths.ModulesDir, id);
        // The recursive delete removes every installed version of the module.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    public bool IsRunning(string id) => _running.TryGetValue(id, out var p) && !p.HasExited;

    /// <summary>
    /// Startet das Modul mit seiner Umgebung (Datenverzeichnis, Lizenz,
    /// Pipe-Name und Token der Suite-Schnittstelle).
    /// </summary>
    public void Start(string id)
    {
        Gate.Require("Der Start von Modulen");
        // A running module is left alone, and no second broker token is issued.
        if (IsRunning(id)) return;
        var st = _store.LoadState();
        var inst = st.Modules.FirstOrDefault(i => i.Id == id)
            ?? throw new InstallException("Modul nicht installiert.");
        var dir = _paths.ModuleVersionDir(id, inst.CurrentVersion);
        var m = PackageInstaller.ReadManifest(dir);
        // The manifest is read from the current version's directory and its entry is validated
        // before anything is launched.
        PackageInstaller.ValidateEntry(dir, m);

        var psi = new ProcessStartInfo(Path.GetFullPath(Path.Combine(dir, m.Entry.Exe)))
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
        };
        // Each argument is passed separately, so no quoting is needed here.
        foreach (var a in m.Entry.Args) psi.ArgumentList.Add(a);
        psi.Environment["TALVITIX_SUITE"] = "1";
        psi.Environment["TALVITIX_SUITE_MODULE"] = id;
        // The data directory is per module, not per version, so it survives updates and rollbacks.
        psi.Environment["TALVITIX_SUITE_DATA"] = Path.Combine(_paths.Root, "data", id);
        // Lizenzpaket nur durchreichen, wenn es das beantragte Feature hält — sonst
        // räumt ein vererbtes Token einen lizenzpflichtigen Start still frei.
        var lic = License.Current();
        if (lic?.Grants(m.LicenseFeature) == true)
        {
            psi.Environment["TALVITIX_LICENSE"] = lic.Token;
            psi.Environment["TALVITIX_LICENSE_FEATURE"] = m.LicenseFeature!;
        }
        else
        {
            // The environment starts as a copy of the host's, so inherited license variables are
            // removed explicitly.
            psi.Environment.Remove("TALVITIX_LICENSE");
            psi.Environment.Remove("TALVITIX_LICENSE_FEATURE");
        }

        // Suite-Schnittstelle: Pipe-Name und Token an den Prozess geben.
        Broker.Start();
        // A fresh token is registered for each launch and revoked when the process ends.
        var token = Broker.Register(id);
        psi.Environment["TALVITIX_SUITE_PIPE"] = Broker.PipeName;
        psi.Environment["TALVITIX_SUITE_TOKEN"] = token;

        // Keinen vererbten Arbeitsflächenpfad durchreichen.
        psi.Environment.Remove("TALVITIX_WORKSPACE");
        Directory.CreateDirectory(psi.Environment["TALVITIX_SUITE_DATA"]!);
        Process p;
        try
        {
            p = Process.Start(psi) ?? throw new InstallException("Prozess konnte nicht gestartet werden.");
        }
        catch
        {
            // If the launch fails, the token is revoked so no unused token stays registered.
            Broker.Unregister(token);
            throw;
        }
        // EnableRaisingEvents must be set for the Exited handler below to fire.
        p.EnableRaisingEvents = true;
        p.Exited += (_, _) => Broker.Unregister(token);
        _running[id] = p;
    }

    /// <summary>Geordneter Stopp (Close-Request, dann Kill). Vor der Deinstallation aufrufen.</summary>
    public void Stop(string id)
    {
        if (!_running.TryGetValue(id, out var p)) return;
        try
        {
            if (!p.HasExited)
            {
                // The module is asked to close its main window first. If it is still running after
                // 3000 ms, its whole process tree is killed.
                p.CloseMainWindow();
                if (!p.WaitForExit(3000)) p.Kill(true);
            }
        }
        catch (InvalidOperationException) { }
        _running.Remove(id);
    }

    public void StopAll()
    {
        foreach (var id in _running.Keys.ToList()) Stop(id);
        // The broker is disposed only after every module has been stopped.
        Broker.Dispose();
    }

    private void PruneOldVersions(string id, InstalledModule inst)
    {
        foreach (var dir in Directory.GetDirectories(Path.Combine(_paths.ModulesDir, id)))
        {
            var name = Path.GetFileName(dir);
            // Directory names are compared with the recorded version strings, so any directory not
            // named exactly after the current or previous version is deleted. Locked directories
            // are retried on the next install.
            if (name != inst.CurrentVersion && name != inst.PreviousVersion)
            {
                try { Directory.Delete(dir, true); } catch { /* gesperrt: ignorieren */ }
            }
        }
    }
}
