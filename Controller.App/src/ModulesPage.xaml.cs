/*
 * Binds to the shared App.Vm, adds Ctrl+F and Escape shortcuts for the search box, and opens the
 * customer assignment dialog with every module from the list as a choice.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>
/// "Bausteine": die zentrale Liste der Programme mit Suche und Kundenzuordnung.
/// </summary>
public partial class ModulesPage : Page
{
    public ModulesPage()
    {
        // DataContext is set before InitializeComponent, so the XAML bindings resolve against
        // App.Vm right away.
        DataContext = App.Vm;
        InitializeComponent();
    }

    // Kundenzuordnung: Zuordnungsdialog mit den Bausteinen der Liste öffnen.
    private void Assignments_Click(object sender, RoutedEventArgs e)
    {
        var server = App.AssignmentServer;
        // Without an assignment server, only an information box appears and the dialog is not
        // opened.
        if (server is null)
        {
            System.Windows.MessageBox.Show("Kein Server für Zuordnungen konfiguriert (Zugangsdatei fehlt).",
                "Kundenzuordnung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Bausteine aus der Liste als Auswahl (Schlüssel, Titel).
        var choices = App.Vm.Modules.OfType<ModuleItemVm>()
            .Select(m => (m.PolicyKey, m.Title))
            .Concat(App.Vm.Modules.OfType<CustomModuleItemVm>().Select(c => (c.PolicyKey, c.Title))).ToList();
        // The customer number comes from the applied profile first, then from the stored policy,
        // and may stay null.
        var dlg = new AssignmentsWindow(server, choices, App.Pr.Applied()?.CustomerNo ?? App.Vm.Service.Policy.Load()?.CustomerNo)
        {
            Owner = System.Windows.Window.GetWindow(this),
        };
        dlg.ShowDialog();
        // Runs only after the modal dialog closes; the task is not awaited, so the handler returns
        // before the refresh ends.
        App.Vm.RefreshPolicyAsync();
    }

    // ⌃F fokussiert die Suche, Escape leert sie.
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown reaches the page before focused child controls, and HasFlag also accepts
        // Ctrl combined with other modifiers.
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
            // Escape clears the search in the view model, not in the text box directly.
            App.Vm.SearchText = "";
            e.Handled = true;
        }
    }
}
