using Wpf.Ui.Controls;
using Talvitix.Suite.Core;

namespace Controller.App;

public partial class MainWindow : FluentWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // Verwaltungsseiten nur für Admins.
        if (!App.Vm.IsAdmin)
        {
            NavWorkspace.Visibility = System.Windows.Visibility.Collapsed;
            NavBuilder.Visibility = System.Windows.Visibility.Collapsed;
            NavProfiles.Visibility = System.Windows.Visibility.Collapsed;
        }
        Loaded += (_, _) =>
        {
            Nav.Navigate(typeof(ModulesPage));
            // Not awaited, so it runs while the window finishes loading.
            App.Vm.RefreshPolicyAsync();
            // Einmal nach dem Start aktualisieren, wenn ein Feed hinterlegt ist.
            if (!string.IsNullOrWhiteSpace(App.Vm.FeedLocation))
                App.Vm.RefreshCommand.Execute(null);
        };
    }
}
