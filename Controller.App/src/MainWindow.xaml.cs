/*
 * Hides the admin-only navigation entries for non-admin users and keeps the lock banner and
 * navigation in step with the shared view model's lock state. On load it applies the lock state.
 * If the app is locked, it stops at the settings page. Otherwise it refreshes the policy and, when
 * a feed location is set, runs the refresh command.
 */
using System.Windows;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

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
        // ApplyLock runs on every lock change as well as on load, and each run navigates.
        App.Vm.LockChanged += _ => ApplyLock();
        Loaded += (_, _) =>
        {
            ApplyLock();
            Nav.Navigate(App.Vm.IsLocked ? typeof(SettingsPage) : typeof(ModulesPage));
            if (App.Vm.IsLocked) return;
            App.Vm.RefreshPolicyAsync();
            if (!string.IsNullOrWhiteSpace(App.Vm.FeedLocation)) App.Vm.RefreshCommand.Execute(null);
        };
    }

    private void ApplyLock()
    {
        var locked = App.Vm.IsLocked;
        LockBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        LockText.Text = locked ? $"Gesperrt: {App.Vm.LockReason} Ohne gültige Lizenz sind Module, Verbindungen und BMS-Zugriff nicht verfügbar." : "";
        // The profiles entry is not in this list, so it stays enabled while locked.
        foreach (var item in new[] { NavModules, NavWorkspace, NavBuilder, NavRdp, NavSsh, NavBms })
            item.IsEnabled = !locked;
        // Because this always navigates, unlocking jumps back to the modules page from any page.
        if (locked)
            Nav.Navigate(typeof(SettingsPage));
        else
            Nav.Navigate(typeof(ModulesPage));
    }

    private void LockToSettings_Click(object sender, RoutedEventArgs e) => Nav.Navigate(typeof(SettingsPage));
}
