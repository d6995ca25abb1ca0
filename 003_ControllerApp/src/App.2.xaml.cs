using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Talvitix.Suite.Core;
using Talvitix.Keygen;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Appearance;

namespace Controller.App;

public partial class App : Application
{
    public static MainViewModel Vm { get; private set; } = null!;
    public static WorkspaceViewModel Ws { get; private set; } = null!;
    public static SoftwareService Sw { get; private set; } = null!;
    public static ProfileService Pr { get; private set; } = null!;

    private static System.Net.Http.HttpClient NewHttp()
    {
        var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TALVITIX-Suite-Controller/" + AppVersion);
        return http;
    }

    private static ModuleService CreateService() => new(new SuitePaths(), SignatureVerifier.FromEmbedded(), NewHttp(), AppVersion);

    // Lizenzserver — null ohne erreichbare Datenbank ist normal
    private static bool _licenseServerTried;
    private static Talvitix.Suite.Core.ILicenseServer? _licenseServer;

    public static Talvitix.Suite.Core.ILicenseServer? LicenseServer
    {
        get
        {
            if (!_licenseServerTried)
            {
                _licenseServerTried = true;
                _licenseServer = Talvitix.Keygen.DbLicenseServer.TryCreate(SignatureVerifier.FromEmbedded());
            }
            return _licenseServer;
        }
    }

    /// <summary>Zuteilungsdienst: mit BMS-Verknüpfung der BMS-Server, sonst der lokale
    /// Lizenzserver, sofern er Zuteilungen unterstützt.</summary>
    public static Talvitix.Suite.Core.IAssignmentServer? AssignmentServer =>
        new BmsLinkStore(new SuitePaths()).Load().IsPaired
            ? new BmsAssignmentServer(new BmsLinkStore(new SuitePaths()))
            : LicenseServer as Talvitix.Suite.Core.IAssignmentServer;

    private static Version? AppVersion
    {
        get
        {
            var v = typeof(App).Assembly.GetName().Version ?? new Version(0, 1, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    public static void Restart()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Path.Combine(AppContext.BaseDirectory, "SuiteController.exe")) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
        Current.Shutdown();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        ApplicationThemeManager.Apply(ApplicationTheme.Dark);
        ApplicationAccentColorManager.Apply(System.Windows.Media.Color.FromRgb(0xE0, 0x24, 0x3C), ApplicationTheme.Dark, updateAccent: false);
        // Nebenfarben aus dem TALVITIX-Suite-Farbschema: Toggle-/Sync-Schalter (WPF-UI) folgen
        // SystemAccentColorPrimary/Secondary/Tertiary, sonst greift das Windows-Akzent-Blau durch
        foreach (var (name, hex) in new[] { ("Primary", "#FFE0243C"), ("Secondary", "#FFC81F35"), ("Tertiary", "#FFB01B2E") })
        {
            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            Resources["SystemAccentColor" + name] = c;
            Resources["SystemAccentColor" + name + "Brush"] = new System.Windows.Media.SolidColorBrush(c);
        }
        // ScrollViewer ohne eigenen Scrollbedarf reichen das Mausrad an den umgebenden Scrollbereich weiter
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ScrollViewer),
            UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(ForwardWheel));
        var args = e.Args;
        var roleArg = Array.IndexOf(args, "--set-role");
        if (roleArg >= 0 && roleArg + 1 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                if (args[roleArg + 1].Equals("windows", StringComparison.OrdinalIgnoreCase))
                    ControllerRole.WriteWindowsBased();
                else
                    ControllerRole.Write(args[roleArg + 1].Equals("user", StringComparison.OrdinalIgnoreCase) ? RoleKind.User : RoleKind.Admin);
                Shutdown(0);
            }
            catch (UnauthorizedAccessException)
            {
                Shutdown(5);
            }
            return;
        }
        var profArg = Array.IndexOf(args, "--import-profile");
        if (profArg >= 0 && profArg + 1 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(RunImportProfile(args, args[profArg + 1]));
            return;
        }
        // headless Standard-Software-Install für ein Firmen-Paket/GPO: --install <id>...
        var instArg = Array.IndexOf(args, "--install");
        if (instArg >= 0)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(RunInstall(args.Skip(instArg + 1).TakeWhile(a => !a.StartsWith("--")).ToArray()));
            return;
        }
        // Profil-Antworten zuerst: wartet für diesen Benutzer ein vorbereitetes Profil,
        // wird die Rückfrage vor dem Hauptfenster gestellt.
        var baseSvc = App.CreateAdminContext().Item1;
        var pending = baseSvc.PendingForCurrentUser();
        if (pending is not null)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var dlg = new ProfileApplyDialog(pending, baseSvc);
            dlg.ShowDialog();
            if (dlg.Applied) { Restart(); return; }
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
        // Einrichtungsassistent beim ersten Start: weder Einstellungen noch übernommenes Profil
        // noch abgeschlossene Einrichtung vorhanden. Danach gilt die Einrichtung als erledigt.
        var support = new SuitePaths();
        var setupDone = Path.Combine(support.Root, "setup.done");
        var skipSetup = args.Contains("--skip-setup");     // headless-Profilimport kennt keine Dialoge
        if (!File.Exists(support.SettingsFile) && !File.Exists(Path.Combine(support.Root, "applied-profile.json"))
            && !File.Exists(setupDone) && !skipSetup)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var setup = new SetupDialog();
            setup.ShowDialog();
            File.WriteAllText(setupDone, DateTime.Now.ToString("s"));
            if (setup.ProfileApplied) { Restart(); return; }
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        var paths = new SuitePaths();
        var verifier = SignatureVerifier.FromEmbedded();
        Vm = new MainViewModel(CreateService(), new SoftwareService(new SuitePaths(), NewHttp()));
        Sw = Vm.Software;
        Ws = new WorkspaceViewModel(Vm.Service);
        Pr = new ProfileService(paths, Vm.Service, Sw, verifier);
        base.OnStartup(e);
        var w = new MainWindow();
        MainWindow = w;
        w.Show();
    }

    /// <summary>Reicht das Mausrad-Ereignis eines ScrollViewers ohne Scrollbedarf an sein
    /// Elternelement weiter, damit der umgebende Scrollbereich scrollt.</summary>
    private static void ForwardWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not System.Windows.Controls.ScrollViewer sv || sv.ScrollableHeight > 0
            || sv.Parent is not UIElement parent) return;
        e.Handled = true;
        var args = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sv,
        };
        parent.RaiseEvent(args);
    }

    private static string? Opt(string[] a, string name)
    { var i = Array.IndexOf(a, name); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }

    public static (ProfileService, ModuleService) CreateAdminContext()
    {
        var p = new SuitePaths(null, new ControllerRole(RoleKind.Admin));
        var verifier = SignatureVerifier.FromEmbedded();
        var svc = new ModuleService(p, verifier, NewHttp(), AppVersion);
        return (new ProfileService(p, svc, new SoftwareService(p, NewHttp()), verifier), svc);
    }

    /// <summary>Profilimport erfordert die Admin-Rolle oder erhöhte Rechte.</summary>
    public static bool CanImportProfile => new ControllerRole().IsAdmin || Elevation.IsElevated();

    /// <summary>Profil-Übernahme headless — für Rollout per GPO-Anmeldeskript mit Admin-Rechten.
    /// Exit: 0 ok, 1 Teilfehler, 3 Signatur/Aussteller, 4 Laden, 5 fehlende Rechte.</summary>
    private static int RunImportProfile(string[] args, string path)
    {
        var log = new List<string> { $"{DateTime.Now:s} --import-profile {path}" };
        int Stop(int code, string msg) { log.Add(msg); return code; }
        try
        {
            if (!CanImportProfile) return Stop(5, "");
            var (svc, _) = CreateAdminContext();
            var file = ProfileFile.Load(path);
            var info = svc.Inspect(path);
            var trust = Opt(args, "--trust");
            if (!info.SignatureValid) return Stop(3, "");
            if (!svc.Trust.IsTrusted(info, trust))
                return Stop(3, $"FEHLER: Aussteller nicht vertrauenswürdig. Fingerabdruck: {info.IssuerFingerprint} (mit --trust angeben, wenn er stimmt).");
            var applied = svc.Applied();
            if (!args.Contains("--force") && applied is not null && applied.Success
                && applied.IssuerFingerprint == info.IssuerFingerprint && applied.Name == info.Name
                && applied.Revision >= info.Revision)
                return Stop(0, $"Profil „{info.Name}“ Revision {applied.Revision} ist bereits angewendet.");
            var pwFile = Opt(args, "--password-file");
            string? password = pwFile is null ? Environment.GetEnvironmentVariable("TALVITIX_PROFILE_PASSWORD") : File.ReadAllText(pwFile).Trim();
            var data = ProfileCodec.Open(file, password, SignatureVerifier.FromEmbedded());
            if (!svc.Trust.IsTrusted(info, null)) svc.Trust.Remember(info.IssuerFingerprint);
            var progress = new SyncProgress<ProfileStep>(s => log.Add($"  {s.Status,-8} {s.Title}: {s.Detail}"));
            bool setup = args.Contains("--setup");
            // bei --setup für einen anderen Benutzer: nur bereitstellen,
            // Übernahme erst beim ersten Start dieses Benutzers
            bool prepareOnly = setup && !string.IsNullOrWhiteSpace(data.User?.WindowsName)
                && !WindowsAccount.Matches(data.User!);
            var report = prepareOnly
                ? Task.Run(() => svc.StageAsync(path, data, info, password, progress, domainJoiner: new NetApiDomainJoiner())).GetAwaiter().GetResult()
                : Task.Run(() => svc.ApplyAsync(data, info, progress, licenseServer: LicenseServer, firstLogin: setup, domainJoiner: new NetApiDomainJoiner())).GetAwaiter().GetResult();
            var how = prepareOnly ? $"bereitgestellt (wird beim ersten Start von {data.User!.WindowsName} angewendet)" : "angewendet";
            return Stop(report.Success ? 0 : 1,
                report.Success ? $"Profil „{data.Name}“ {how}." : $"Profil „{data.Name}“ mit {report.Failed} Fehler(n) {how}.");
        }
        catch (ProfileException ex) { return Stop(4, "FEHLER: " + ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return Stop(4, "FEHLER: " + ex.Message); }
        finally
        {
            try { File.AppendAllLines(System.IO.Path.Combine(new SuitePaths().Root, "profile-import.log"), log, new System.Text.UTF8Encoding(true)); }
            catch (IOException) { }
        }
    }

    // headless Software-Verteilung ohne sichtbares Fenster (GPO/Paket/Skript)
    private static int RunInstall(string[] ids)
    {
        var svc = CreateService();
        var log = System.IO.Path.Combine(new SuitePaths().Root, "cli.log");
        var lines = new List<string> { $"{DateTime.Now:s} --install {string.Join(' ', ids)}" };
        var code = 0;
        try
        {
            Task.Run(async () =>
            {
                await svc.RefreshFeedAsync();
                foreach (var id in ids)
                {
                    await svc.InstallOrUpdateAsync(id);
                    var m = svc.List().First(x => x.Id == id);
                    lines.Add($"OK  {id} {m.InstalledVersion} (Premium: {(m.Premium ? "ja" : "nein")})");
                }
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is SignatureException or FeedException or InstallException
            or System.Net.Http.HttpRequestException or IOException or InvalidOperationException)
        { lines.Add($"FEHLER {ex.Message}"); code = 1; }
        File.AppendAllLines(log, lines, new System.Text.UTF8Encoding(true));
        return code;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Vm?.Service.StopAll();
        base.OnExit(e);
    }
}
