/*
 * Code-behind for the page that lists workspace connections, bound to the shared view model
 * App.Ws. On every Loaded it reloads the list and then tests each enabled entry. Keyboard handlers
 * drive the search box. Add, edit and delete go through ResourceDialog or a confirmation box into
 * App.Ws. A JsonException from the store becomes a warning instead of a crash.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Controller.App;

public partial class WorkspacePage : Page
{
    public WorkspacePage()
    {
        // The DataContext is set before InitializeComponent, so the XAML bindings start out
        // against the shared view model.
        DataContext = App.Ws;
        InitializeComponent();
        // Loaded can fire on every visit to the page, so the list is reread and retested each
        // time. Reload comes first because TestAllAsync walks the current Items.
        Loaded += async (_, _) =>
        {
            App.Ws.Reload();
            await App.Ws.TestAllAsync();
        };
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so the page sees Ctrl+F before the focused child does. The bitwise
    /// check also accepts Ctrl+Shift+F.
    /// </summary>
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Strg+F springt immer ins Suchfeld
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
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
            // Setting SearchText runs OnSearchTextChanged, which refilters the list and updates
            // the empty message.
            App.Ws.SearchText = "";
            e.Handled = true;
        }
    }

    /// <summary>
    /// A null item opens the dialog for a new resource.
    /// </summary>
    private async void Add_Click(object sender, RoutedEventArgs e) => await Edit(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not ResourceItemVm vm) return;
        await Edit(vm);
    }

    private async Task Edit(ResourceItemVm? vm)
    {
        // The module choices feed the dialog's sharing selection.
        var dlg = new ResourceDialog(vm?.Resource, App.Ws.ModuleChoices()) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        try { App.Ws.Save(dlg.Result!, dlg.Secret); }
        catch (System.Text.Json.JsonException ex) { Damaged(ex); return; }
        // Save rebuilds Items with new row objects, so the saved row is found again by Id rather
        // than reused.
        var saved = App.Ws.Items.FirstOrDefault(i => i.Resource.Id == dlg.Result!.Id);
        // Only enabled resources are tested, the same rule TestAllAsync uses.
        if (saved is not null && saved.Resource.Enabled) await App.Ws.TestAsync(saved);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not ResourceItemVm vm) return;
        if (MessageBox.Show($"Verbindung „{vm.Title}“ entfernen? Module können sie danach nicht mehr abrufen.",
                "Arbeitsumgebung", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            try { App.Ws.Delete(vm.Resource); }
            catch (System.Text.Json.JsonException ex) { Damaged(ex); }
        }
    }

    // The store refuses to write over a workspace file it cannot read.
    private static void Damaged(Exception ex) =>
        MessageBox.Show("Die gespeicherten Verbindungen (workspace.json) sind beschädigt und werden nicht überschrieben: " + ex.Message,
            "Arbeitsumgebung", MessageBoxButton.OK, MessageBoxImage.Warning);
}
