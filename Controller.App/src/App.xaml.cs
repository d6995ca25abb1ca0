/*
 * Runs either as a command-line tool that performs one action and exits with a code, or as the
 * desktop interface. OnStartup checks --set-role, --import-profile and --install in that order,
 * and the first one found decides the run. Without them, a profile staged for the current user and
 * then first-run setup may be shown, and either one restarts the process once a profile is
 * applied. Otherwise the static Vm, Sw, Ws and Pr are set in that order: Sw takes Vm's gate, and
 * Ws and Pr take Vm.Service. LicenseServer is built on its first read and then cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Talvitix.Keygen;
using Talvitix.Suite.Core;
using Wpf.Ui.Appearance;
using WpfColor = System.Windows.Media.Color;

namespace Controller.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// These four hold null until OnStartup assigns them on the interface path. The command-line
    /// paths leave them unset.
    /// </summary>
    public static MainViewModel Vm { get; private set; } = null!;
    public static WorkspaceViewModel Ws { get; private set; } = null!;
    public static SoftwareService Sw { get; private set; } = null!;
    public static ProfileService Pr { get; private set; } = null!;

    static ILicenseServer? _licenseServer;
    static bool _licenseServerTried;

    /// <summary>Lizenzserver (Keygen – direkt in der Produkt-Datenbank), einmalig angelegt. Fehlt er, bleibt er
    /// <c>null</c>.</summary>
    public static ILicenseServer? LicenseServer
    {
        get
        {
            // The attempt is recorded by the flag, not by the field, so a null result from
            // TryCreate is cached as well and creation is tried once per process.
            if (!_licenseServerTried)
            {
                _licenseServerTried = true;
                _licenseServer = DbLicenseServer.TryCreate(SignatureVerifier.FromEmbedded());
            }
            return _licenseServer;
        }
    }

    /// <summary>Quelle der Geräteplätze: die BMS-DB im BMS-gekoppelten Betrieb, sonst der Lizenzserver.</summary>
    public static IAssignmentServer? AssignmentServer =>
        new BmsLinkStore(new SuitePaths()).Load().IsPaired
            ? new BmsAssignmentServer(new BmsLinkStore(new SuitePaths()))
            : LicenseServer as IAssignmentServer;

    /// <summary>Version der laufenden Oberfläche (Major.Minor.Build).</summary>
    static System.Version AppVersion
    {
        get
        {
            // Falls back to 0.1.0 when the assembly has no version. Build is -1 for a two-part
            // version, and Max clamps it, so 1.4 becomes 1.4.0; the revision part is dropped.
            var ver = typeof(App).Assembly.GetName().Version ?? new System.Version(0, 1, 0);
            return new System.Version(ver.Major, ver.Minor, System.Math.Max(ver.Build, 0));
        }
    }

    static System.Net.Http.HttpClient NewHttp()
    {
        // Each call builds its own client. The user agent carries the three-part version, for
        // example TALVITIX-Suite-Controller/1.4.0.
        var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"TALVITIX-Suite-Controller/{AppVersion}");
        return http;
    }

    static ModuleService CreateService()
    {
        // The license is enforced before the service is handed to any caller.
        var svc = new ModuleService(new SuitePaths(), SignatureVerifier.FromEmbedded(), NewHttp(), AppVersion);
        svc.EnforceLicense();
        return svc;
    }

    /// <summary>Profile einspielen ist eine Admin-Sache: Admins oder bereits erhöhte Rechte.</summary>
    public static bool CanImportProfile =>
        new ControllerRole().IsAdmin || Elevation.IsElevated();

    /// <summary>Administrator-Kontext für Verwaltung und Befehlszeile: Profile und Pakete mit Administratorrolle,
    /// die Lizenz wird dabei durchgesetzt.</summary>
    public static (ProfileService Profiles, ModuleService Modules) CreateAdminContext()
    {
        var paths = new SuitePaths(role: new ControllerRole(Talvitix.Suite.Core.RoleKind.Admin));
        var sig = SignatureVerifier.FromEmbedded();
        var modules = new ModuleService(paths, sig, NewHttp(), AppVersion);
        modules.EnforceLicense();
        // The software service shares the module service's Gate, the same pairing OnStartup makes
        // for Sw.
        var profiles = new ProfileService(paths, modules, new SoftwareService(paths, NewHttp()) { Gate = modules.Gate }, sig);
        return (profiles, modules);
    }

    /// <summary>Startet die Oberfläche neu (nach dem Anwenden eines Profils).</summary>
    public static void Restart()
    {
        try
        {
            // Starts a new instance from the application folder. If that fails with
            // Win32Exception, the error is swallowed and Shutdown below still ends this one.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = Path.Combine(AppContext.BaseDirectory, "SuiteController.exe"), UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { /* Neustart nicht möglich – die Sitzung wird auch so geschlossen */ }
        Current.Shutdown();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        ApplicationThemeManager.Apply(ApplicationTheme.Dark, Wpf.Ui.Controls.WindowBackdropType.None, updateAccent: true);
        // Akzent = Hausfarbe (CI): fest statt aus dem Windows-Systemakzent.
        ApplicationAccentColorManager.Apply(WpfColor.FromRgb(0xE0, 0x24, 0x3C), ApplicationTheme.Dark, systemGlassColor: false);
        // Akzentstufen von Wpf.Ui auf die CI-Marke.
        foreach (var (k, hex) in new[] { ("Primary", "#FFE0243C"), ("Secondary", "#FFC81F35"), ("Tertiary", "#FFB01B2E") })
        {
            var c = (WpfColor)ColorConverter.ConvertFromString(hex);
            // Each accent level overrides two resource keys, one for the colour and one for a
            // brush, so controls using either key pick up the fixed colours.
            Resources[$"SystemAccentColor{k}"] = c;
            Resources[$"SystemAccentColor{k}Brush"] = new SolidColorBrush(c);
        }
        // Kann eine Liste nicht scrollen, bewegt das Mausrad das übergeordnete Element statt ins Leere zu laufen.
        System.Windows.EventManager.RegisterClassHandler(typeof(ScrollViewer), System.Windows.UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(ForwardWheel));

        // Guards against a null Args array so the IndexOf calls below always get an array.
        var args = e.Args ?? [];
        // Rolle des Rechners setzen; ohne Rechte Exit-Code 5.
        var ri = System.Array.IndexOf(args, "--set-role");
        // The option needs a following value; a trailing --set-role falls through to the later
        // checks. "windows" selects the Windows-based role, "user" selects User, and any other
        // value, such as "guest", writes Admin.
        if (ri >= 0 && ri + 1 < args.Length)
        {
            // With explicit shutdown mode, only the Shutdown call with its exit code ends the
            // process.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                if (args[ri + 1].Equals("windows", System.StringComparison.OrdinalIgnoreCase))
                    ControllerRole.WriteWindowsBased();
                else
                    ControllerRole.Write(args[ri + 1].Equals("user", System.StringComparison.OrdinalIgnoreCase)
                        ? RoleKind.User : RoleKind.Admin);
                Shutdown(0);
            }
            catch (System.UnauthorizedAccessException) { Shutdown(5); }
            return;
        }
        // Profile einspielen – Exit-Code 0 ok · 1 Ausführung mit Einzelfehlern · 3 ungültige Signatur/nicht
        // anerkannt · 4 Lesefehler · 5 keine Rechte.
        var pi = System.Array.IndexOf(args, "--import-profile");
        if (pi >= 0 && pi + 1 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The import's return code becomes the process exit code unchanged.
            Shutdown(RunImportProfile(args, args[pi + 1]));
            return;
        }
        var ii = System.Array.IndexOf(args, "--install");
        if (ii >= 0)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Takes the arguments after --install up to the next one starting with "--". For
            // "--install a b --x" that is a and b; with none, only the feed is refreshed.
            Shutdown(RunInstall(args.Skip(ii + 1).TakeWhile(a => !a.StartsWith("--")).ToArray()));
            return;
        }

        // Ein für mich bereitgestelltes Profil hat Vorfahrt.
        var adminProfiles = CreateAdminContext().Profiles;
        var pendingApply = adminProfiles.PendingForCurrentUser();
        if (pendingApply is not null)
        {
            // The dialog is the first window, so without explicit mode, closing it would end the
            // application before the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var apply = new ProfileApplyDialog(pendingApply, adminProfiles);
            apply.ShowDialog();
            if (apply.Applied) { Restart(); return; }
            // nicht angewendet: ganz normal in die Oberfläche
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        // Erstbetrieb: einmalig (Datei-Flag).
        var paths = new SuitePaths();
        var setupFlag = Path.Combine(paths.Root, "setup.done");
        // Setup appears only when there is no settings file, no applied-profile record, no setup
        // flag and no --skip-setup.
        if (!File.Exists(paths.SettingsFile)
            && !File.Exists(Path.Combine(paths.Root, "applied-profile.json"))
            && !File.Exists(setupFlag)
            && !args.Contains("--skip-setup"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var setup = new SetupDialog();
            setup.ShowDialog();
            // The flag is written however setup ended, so setup is never offered again, even when
            // cancelled.
            File.WriteAllText(setupFlag, System.DateTime.Now.ToString("s"));
            if (setup.ProfileApplied) { Restart(); return; }
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        var sig = SignatureVerifier.FromEmbedded();
        var bmsStore = new BmsLinkStore(new SuitePaths());
        // Entfernte BMS-Quellen öffnen die BMS-Datenbank über die BMS-Dienste dieser Sitzung.
        RemoteSource.BmsOpener = (path, ct) =>
            new BmsServices(bmsStore, Vm.Service.Gate).OpenStoreAsync(path, ct);
        Vm = new MainViewModel(CreateService(), new SoftwareService(new SuitePaths(), NewHttp()));
        // Der Software-Dienst nutzt dieselbe Tür wie die Pakete.
        Sw = Vm.Software;
        Sw.Gate = Vm.Service.Gate;
        // Im BMS-gekoppelten Betrieb den Software-Katalog der BMS-DB als Quelle übernehmen.
        if (bmsStore.Load().IsPaired)
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    if (await new BmsServices(bmsStore, Vm.Service.Gate).HasSoftwareCatalogAsync())
                        if (Sw.Stores.EnsureBmsSource())
                            await Dispatcher.InvokeAsync(Vm.LoadCustomAsync);
                }
                catch (System.Exception) { /* vorerst nicht erreichbar – der Tab bleibt wie er ist */ }
            });
        Ws = new WorkspaceViewModel(Vm.Service);
        Pr = new ProfileService(new SuitePaths(), Vm.Service, Sw, sig);
        // Every static service is set before the main window is created, so the window can read
        // them.
        base.OnStartup(e);
        var win = new MainWindow();
        MainWindow = win;
        win.Show();
    }

    /// <summary>Kann ein ScrollViewer nicht scrollen, geht das Mausrad an sein übergeordnetes Element weiter.</summary>
    static void ForwardWheel(object sender, MouseWheelEventArgs e)
    {
        // Acts only when the viewer has no vertical scroll range, for example content shorter than
        // the view. It marks the event handled and raises a fresh MouseWheelEvent on the parent so
        // the wheel scrolls the enclosing element.
        if (!e.Handled && sender is ScrollViewer sv && sv.ScrollableHeight <= 0
            && sv.Parent is System.Windows.UIElement parent)
        {
            e.Handled = true;
            parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                { RoutedEvent = System.Windows.UIElement.MouseWheelEvent, Source = sv });
        }
    }

    static string? Opt(string[] a, string name)
    {
        var i = System.Array.IndexOf(a, name);
        // Returns the value after the option, or null when the option is missing or is the last
        // argument.
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    static int RunImportProfile(string[] args, string path)
    {
        // Every exit path adds its outcome to this list, and the finally block appends the whole
        // list as UTF-8 with a byte order mark.
        var log = new List<string> { $"{System.DateTime.Now:s} --import-profile {path}" };
        // Records the message and returns the code, so each exit is one statement.
        int Log(int code, string msg) { log.Add(msg); return code; }
        try
        {
            // Checked first, so without rights nothing is read and the exit code is 5.
            if (!CanImportProfile)
                return Log(5, "5 – Profile einspielen ist nur mit Administratorrechten möglich.");
            var (svc, _) = CreateAdminContext();
            var f = ProfileFile.Load(path);
            var info = svc.Inspect(path);
            var trustArg = Opt(args, "--trust");
            if (!info.SignatureValid) return Log(3, $"FEHLER: {info.SignatureError}");
            // The fingerprint passed with --trust is considered here. An untrusted issuer gives
            // exit code 3 and the fingerprint is logged.
            if (!svc.Trust.IsTrusted(info, trustArg))
                return Log(3, "FEHLER: Aussteller nicht vertrauenswürdig. Fingerabdruck: " + info.IssuerFingerprint
                    + " (mit --trust angeben, wenn er stimmt).");

            var prior = svc.Applied();
            // Skips the import unless --force is given. It needs the same issuer and name with a
            // successful prior run whose revision is at least the new one. Applied revision 3 with
            // import revision 3 exits 0 with nothing done; revision 4 proceeds.
            if (!args.Contains("--force") && prior is { Success: true }
                && prior.IssuerFingerprint == info.IssuerFingerprint && prior.Name == info.Name
                && prior.Revision >= info.Revision)
                return Log(0, $"Profil „{info.Name}“ Revision {prior.Revision} ist bereits angewendet.");

            var pwFile = Opt(args, "--password-file");
            // A password file takes precedence and is trimmed. Otherwise the environment variable
            // is used, which may be null.
            var password = pwFile is not null ? File.ReadAllText(pwFile).Trim() : System.Environment.GetEnvironmentVariable("TALVITIX_PROFILE_PASSWORD");
            var data = ProfileCodec.Open(f, password, SignatureVerifier.FromEmbedded());

            // per CLI bewusst eingespielter Aussteller gilt als vertraut
            if (!svc.Trust.IsTrusted(info))
                svc.Trust.Remember(info.IssuerFingerprint);

            var progress = new SyncProgress<Talvitix.Suite.Core.ProfileStep>(s => log.Add($"  {s.Status,-8} {s.Title}: {s.Detail}"));
            var setup = args.Contains("--setup");
            // Bei der Einrichtung für ein anderes Konto wird das Profil nur bereitgestellt und beim Start
            // dieses Anwenders angewendet.
            var assignee = !string.IsNullOrWhiteSpace(data.User?.WindowsName) ? data.User!.WindowsName! : null;
            // The profile is only staged with --setup, a named Windows user, and a false result
            // from WindowsAccount.Matches. Otherwise it is applied now.
            var assigning = setup && assignee is not null
                && !Talvitix.Suite.Core.WindowsAccount.Matches(data.User, null);
            // Task.Run moves the async work off the UI thread before blocking on it, so its
            // continuations do not need the blocked dispatcher.
            var report = assigning
                ? Task.Run(() => svc.StageAsync(path, data, info, password, progress, default, true, new Talvitix.Suite.Core.NetApiDomainJoiner())).GetAwaiter().GetResult()
                : Task.Run(() => svc.ApplyAsync(data, info, progress, default, LicenseServer, setup, default, new Talvitix.Suite.Core.NetApiDomainJoiner())).GetAwaiter().GetResult();
            var how = assigning
                ? $"bereitgestellt (wird beim ersten Start von {assignee} angewendet)"
                : "angewendet";
            // Exit 0 on success; otherwise exit 1, and the message gives the failure count.
            return Log(report.Success ? 0 : 1,
                report.Success ? $"Profil „{data.Name}“ {how}." : $"Profil „{data.Name}“ mit {report.Failed} Fehler(n) {how}.");
        }
        catch (ProfileException e) { return Log(4, "FEHLER: " + e.Message); }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException or System.InvalidOperationException)
        { return Log(4, "FEHLER: " + e.Message); }
        finally
        {
            // A failure to write the log is ignored and does not change the exit code.
            try { File.AppendAllLines(Path.Combine(new SuitePaths().Root, "profile-import.log"), log, new System.Text.UTF8Encoding(true)); }
            catch (System.IO.IOException) { /* Protokoll ist kein Grund zum Scheitern */ }
        }
    }

    static int RunInstall(string[] ids)
    {
        // CreateService enforces the license before any install is attempted.
        var svc = CreateService();
        var log = Path.Combine(new SuitePaths().Root, "cli.log");
        var lines = new List<string> { $"{System.DateTime.Now:s} --install {string.Join(' ', ids)}" };
        var exit = 0;
        try
        {
            // The feed is refreshed once, then the ids are installed in order. The first failure
            // stops the loop, and the OK lines already written stay in the log.
            Task.Run(async () =>
            {
                await svc.RefreshFeedAsync();
                foreach (var id in ids)
                {
                    await svc.InstallOrUpdateAsync(id);
                    // First throws InvalidOperationException when the id is not listed after
                    // install. That is caught below and gives exit 1.
                    var m = svc.List().First(x => x.Id == id);
                    lines.Add($"OK  {id} {m.InstalledVersion} (Premium: {(m.Premium ? "ja" : "nein")})");
                }
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is SignatureException or FeedException or InstallException or HttpRequestException or IOException or InvalidOperationException
                                   or LicenseRequiredException)
        {
            lines.Add("FEHLER " + ex.Message);
            exit = 1;
        }
        File.AppendAllLines(log, lines, new System.Text.UTF8Encoding(true));
        return exit;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Vm is still null after a command-line run, and ?. skips StopAll in that case.
        Vm?.Service.StopAll();
        base.OnExit(e);
    }
}
