/*
 * Shows this controller's role and lets the user switch between admin and user. ShowRole builds
 * the label and explanation from the current role and from whether the role follows Windows
 * rights. ChangeRole_Click asks for confirmation and starts the controller executable elevated
 * with a --set-role argument. It then waits for that process, refreshes the text and reports the
 * outcome based on the exit code.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Talvitix.Suite.Core;

namespace Controller.App;

public partial class SettingsPage
{
    public SettingsPage()
    {
        // The view model is assigned before InitializeComponent, so the XAML bindings find App.Vm
        // as soon as they are created.
        DataContext = App.Vm;
        InitializeComponent();
        ShowRole();
    }

    private void ShowRole()
    {
        var role = App.Vm.Service.Role.Kind;
        RoleText.Text = ControllerRole.Label(role) + (ControllerRole.IsWindowsBased()
            ? " (nach Windows-Rechten)" : "");
        RoleDetail.Text = ControllerRole.IsWindowsBased()
            ? (role == RoleKind.Admin
                ? "Dieses Windows-Konto ist lokaler Administrator und damit Admin im Business Manager. Andere Konten dieses Rechners sind Benutzer-Controller."
                : "Dieses Windows-Konto ist kein lokaler Administrator und damit Benutzer im Business Manager.")
            : (role == RoleKind.Admin
                ? "Dieser Controller darf Quellen, Arbeitsumgebung, Modulerstellung, Lizenz und Feed verwalten."
                : "Dieser Controller darf nur freigegebene Module und Programme installieren und starten.");
    }

    private void ChangeRole_Click(object sender, RoutedEventArgs e)
    {
        // The target is always the opposite of the current role.
        var target = App.Vm.Service.Role.Kind == RoleKind.Admin ? RoleKind.User : RoleKind.Admin;
        var note = target == RoleKind.User
            ? "Danach ist dieser Controller ein Benutzer-Controller: Quellen, Arbeitsumgebung, Modulerstellung, Lizenz und Feed lassen sich nur noch ändern, wenn ein Windows-Administrator die Rolle zurückstellt."
            : "Danach ist dieser Controller ein Admin-Controller und darf alle Einstellungen ändern.";
        if (MessageBox.Show($"Rolle auf „{ControllerRole.Label(target)}“ ändern?\n\n{note}\n\nWindows fragt nach Administratorrechten.",
                "Controller-Rolle", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // A Win32Exception, raised for example when the user declines the elevation prompt, is
        // swallowed, and the role text stays as it was.
        try
        {
            // The argument is the lowercased enum name, for example "--set-role user".
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SuiteController.exe"),
                "--set-role " + target.ToString().ToLowerInvariant());
            startInfo.UseShellExecute = true;
            // The "runas" verb, together with UseShellExecute, makes Windows show the
            // administrator prompt.
            startInfo.Verb = "runas";

            using var elevated = Process.Start(startInfo)!;
            // This blocks the UI thread until the elevated process has finished.
            elevated.WaitForExit();
            ShowRole();
            MessageBox.Show(elevated.ExitCode == 0
                    ? "Die Rolle wurde geändert. Bitte den Controller neu starten."
                    : "Die Rolle konnte nicht geändert werden (keine Administratorrechte?).",
                "Controller-Rolle", MessageBoxButton.OK,
                elevated.ExitCode == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
