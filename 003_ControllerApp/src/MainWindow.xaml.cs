using System.Windows;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>The result dialog after a successful export.</summary>
public partial class ExportResultDialog : FluentWindow
{
    public ExportResultDialog(string name, string path, string fingerprint, bool encrypted)
    {
        InitializeComponent();
        Info.Text = $"Profil „{name}“ wurde nach\n{path}\nexportiert und signiert" + (encrypted ? " (verschlüsselt)." : " (nicht verschlüsselt).");
        // The box shows the Pretty form, while the command line uses the raw fingerprint.
        FpBox.Text = ProfileCodec.Pretty(fingerprint);
        // The password option is added only for encrypted exports, with a placeholder to replace.
        CmdBox.Text = "SuiteController.exe --import-profile \"" + path + "\" --trust " + fingerprint
                      + (encrypted ? " --password-file \"<Datei mit dem Passwort>\"" : "");
        Note.Text = "Der Fingerabdruck sorgt dafür, dass nur Profile dieses Admin-Controllers akzeptiert werden. " +
                    (encrypted ? "Das Passwort bitte nicht in der Kommandozeile übergeben, sondern aus einer geschützten Datei (--password-file) oder der Umgebungsvariable TALVITIX_PROFILE_PASSWORD lesen lassen. " : "") +
                    "Ein erneuter Import mit gleicher oder älterer Revision wird übersprungen (--force erzwingt ihn).";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access throws ExternalException while another process holds the clipboard. The
        // copy is then silently skipped.
        try { System.Windows.Clipboard.SetText(CmdBox.Text); } catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>Main window: NavigationView, lock banner.</summary>
public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // Non-admin: only the modules page is shown, no workspace/builder/profiles
        if (!App.Vm.IsAdmin)
        {
            ((UIElement)NavWorkspace).Visibility = Visibility.Collapsed;
            ((UIElement)NavBuilder).Visibility = Visibility.Collapsed;
            ((UIElement)NavProfiles).Visibility = Visibility.Collapsed;
        }
        // Every lock change reapplies the banner and navigation, so gaining or losing the licence
        // switches pages.
        App.Vm.LockChanged += _ => ApplyLock();
        Loaded += (_, _) =>
        {
            ApplyLock();
            Nav.Navigate(App.Vm.IsLocked ? typeof(SettingsPage) : typeof(ModulesPage));
            // While locked, no policy or feed refresh is started.
            if (App.Vm.IsLocked) return;
            App.Vm.RefreshPolicyAsync();
            // The feed is refreshed only when a location is configured.
            if (!string.IsNullOrWhiteSpace(App.Vm.FeedLocation)) App.Vm.RefreshCommand.Execute(null);
        };
    }

    private void ApplyLock()
    {
        var locked = App.Vm.IsLocked;
        LockBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        LockText.Text = locked ? $"Gesperrt: {App.Vm.LockReason} Ohne gültige Lizenz sind Module, Verbindungen und BMS-Zugriff nicht verfügbar." : "";
        // Settings is left out of this list so a licence can still be entered while locked.
        foreach (var item in new[] { NavModules, NavWorkspace, NavBuilder, NavRdp, NavSsh, NavBms })
            item.IsEnabled = !locked;
        // This navigates on every call, so unlocking always lands on the modules page.
        if (locked)
            Nav.Navigate(typeof(SettingsPage));
        else
            Nav.Navigate(typeof(ModulesPage));
    }

    private void LockToSettings_Click(object sender, RoutedEventArgs e) => Nav.Navigate(typeof(SettingsPage));
}
