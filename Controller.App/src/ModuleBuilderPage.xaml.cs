/*
 * Page for editing and approving building blocks from admin sources, bound to one static
 * BuilderViewModel. Every change goes through App.Sw: editing via BlockDialog, toggling or bulk
 * approval, and managing stores. Afterwards the page reloads its own list and the app view model's
 * custom modules, so both views show the result. Guard turns the expected failure types into a
 * warning box and reloads even after a failure.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>
/// Modulerstellung: listet die Bausteine der Adminquellen; sie werden hier bearbeitet und
/// freigegeben.
/// </summary>
public partial class ModuleBuilderPage
{
    /// <summary>
    /// Static, so every page instance shares the same view model and its search text.
    /// </summary>
    public static BuilderViewModel Vm { get; } = new(App.Sw);

    public ModuleBuilderPage()
    {
        DataContext = Vm;
        InitializeComponent();
        // Reloads on every Loaded, so navigating back to the page refreshes the list.
        Loaded += async (_, _) => await Vm.ReloadAsync();
    }

    // Strg+F fokussiert das Suchfeld.
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in PreviewKeyDown so Ctrl+F works even while a child control has focus.
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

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
        // Quellen können Bausteine hinzufügen oder entfernen
        await Vm.ReloadAsync();
        await App.Vm.LoadCustomAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Buttons carry their row's BlockItemVm in Tag; any other sender is ignored.
        if (sender is not FrameworkElement { Tag: BlockItemVm it }) return;
        var dlg = new BlockDialog(it.Source) { Owner = System.Windows.Window.GetWindow(this) };
        // Cancel or close (false or null) saves nothing.
        if (dlg.ShowDialog() != true) return;
        await Guard(() => App.Sw.SaveApp(it.Source.Store, dlg.Result, dlg.ExtraFiles));
    }

    private async void ToggleApprove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BlockItemVm it }) return;
        // Passes the negated current state, so the same button approves or revokes.
        await Guard(() => App.Sw.SetApproved(it.Source.Store, it.App.Id, !it.Approved));
    }

    private async void ApproveAll_Click(object sender, RoutedEventArgs e)
    {
        var n = Vm.Unapproved;
        if (n == 0)
        {
            System.Windows.MessageBox.Show("Es gibt keine Bausteine, die noch freigegeben werden müssen.", "Modulerstellung");
            return;
        }

        if (System.Windows.MessageBox.Show(
                $"{n} noch nicht freigegebene Bausteine freigeben?\nBenutzer-Controller können sie danach installieren. " +
                "Bausteine ohne bekannte Installationsparameter werden übersprungen.",
                "Alle freigeben", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        await Guard(() =>
        {
            // Stores come from the listed items, deduplicated by Id so each is approved once, and
            // only those passing SoftwareService.IsFolder are used.
            foreach (var store in Vm.Items.Select(i => i.Source.Store).DistinctBy(s => s.Id).Where(SoftwareService.IsFolder))
                App.Sw.ApproveAll(store);
        });
    }

    /// <summary>
    /// Runs the change synchronously and catches only the four listed exception types.
    /// </summary>
    private async Task Guard(Action change)
    {
        try { change(); }
        catch (Exception ex) when (ex is SoftwareException or AccessDeniedException or IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(ex.Message, "Modulerstellung", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await Vm.ReloadAsync();
        await App.Vm.LoadCustomAsync();
    }
}
