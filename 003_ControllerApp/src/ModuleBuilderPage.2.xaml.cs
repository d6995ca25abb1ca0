using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>
/// Modulerstellung: listet die Bausteine der Adminquellen; sie werden hier bearbeitet und
/// freigegeben.
/// </summary>
public partial class ModuleBuilderPage : Page
{
    /// <summary>
    /// Static, so list and search text outlive page instances created by navigation.
    /// </summary>
    public static BuilderViewModel Vm { get; } = new(App.Sw);

    public ModuleBuilderPage()
    {
        DataContext = Vm;
        InitializeComponent();
        // Bei jedem Laden der Seite neu aufbauen.
        Loaded += async (_, _) => await Vm.ReloadAsync();
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    // Escape im Suchfeld leert die Suche.
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Vm.SearchText = "";
            e.Handled = true;
        }
    }

    private async void Stores_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new StoresDialog { Owner = System.Windows.Window.GetWindow(this) };
        dlg.ShowDialog();
        // Reloaded whatever the dialog returned, because sources may have changed without the
        // dialog confirming.
        await Vm.ReloadAsync();
        // The main view model keeps its own list of custom modules, which also depends on the
        // sources.
        await App.Vm.LoadCustomAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not BlockItemVm item) return;
        var dlg = new BlockDialog(item.Source) { Owner = System.Windows.Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        await Guard(() => App.Sw.SaveApp(item.Source.Store, dlg.Result, dlg.ExtraFiles));
    }

    private async void ToggleApprove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not BlockItemVm item) return;
        // Toggles against the cached Approved flag; Guard then reloads so the buttons show the
        // stored state.
        await Guard(() => App.Sw.SetApproved(item.Source.Store, item.App.Id, !item.Approved));
    }

    private async void ApproveAll_Click(object sender, RoutedEventArgs e)
    {
        // Counts every editable, unapproved item, not only the ones the search shows.
        var count = Vm.Unapproved;
        if (count == 0)
        {
            System.Windows.MessageBox.Show("Es gibt keine Bausteine, die noch freigegeben werden müssen.", "Modulerstellung");
            return;
        }
        if (System.Windows.MessageBox.Show(
                $"{count} noch nicht freigegebene Bausteine freigeben?\nBenutzer-Controller können sie danach installieren. " +
                "Bausteine ohne bekannte Installationsparameter werden übersprungen.",
                "Alle freigeben", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes) return;
        await Guard(() =>
        {
            // Each source is approved once even when it holds several modules, and only sources
            // that are folders are included.
            foreach (var store in Vm.Items.Select(i => i.Source.Store).DistinctBy(s => s.Id)
                                              .Where(SoftwareService.IsFolder))
                App.Sw.ApproveAll(store);
        });
    }

    /// <summary>
    /// Only the listed exception types become a warning; anything else escapes the async void
    /// caller. The reload always runs, even after a failure, so the list shows what was actually
    /// saved.
    /// </summary>
    private async Task Guard(Action change)
    {
        try
        {
            change();
        }
        catch (Exception ex) when (ex is SoftwareException or AccessDeniedException or IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(ex.Message, "Modulerstellung", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
        await Vm.ReloadAsync();
        await App.Vm.LoadCustomAsync();
    }
}
