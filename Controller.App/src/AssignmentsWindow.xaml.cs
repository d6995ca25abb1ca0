/*
 * Lets a user choose a company and one of its profiles, and mark each offered module as not
 * assigned, optional or required for that profile. Companies are loaded when the window opens.
 * Company_Changed fetches that company's assignment sets and fills the profile list and summary.
 * Profile_Changed builds one dropdown row per module into _rows, and Save_Click reads those rows
 * back, sends them to the server and then reloads the company through Company_Changed. Server
 * errors of the caught kinds are shown in the status line rather than thrown.
 */
using System.Windows;
using System.Windows.Controls;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>Zuordnung je Kunden-Profil: welche Module sind Pflicht, welche optional — pro Profil.</summary>
public partial class AssignmentsWindow : FluentWindow
{
    private readonly IAssignmentServer _server;
    /// <summary>
    /// Offered modules as key and display title; their order sets the row order and Title() uses it
    /// for lookups.
    /// </summary>
    private readonly IReadOnlyList<(string Key, string Title)> _all;
    private readonly List<Row> _rows = new();
    private IReadOnlyList<AssignmentSet> _sets = Array.Empty<AssignmentSet>();
    /// <summary>
    /// ProfileUid of the profile whose rows were built last, used to decide whether the status text
    /// is cleared.
    /// </summary>
    private string? _shown;

    public AssignmentsWindow(IAssignmentServer server, IReadOnlyList<(string Key, string Title)> all, string? preselectCustomerNo)
    {
        InitializeComponent();
        _server = server;
        _all = all;
        Loaded += async (_, _) => await LoadCompaniesAsync(preselectCustomerNo);
    }

    private async System.Threading.Tasks.Task LoadCompaniesAsync(string? customerNo)
    {
        try
        {
            var companies = await _server.CompaniesAsync();
            CompanyBox.ItemsSource = companies.Select(c => new CompanyItem(c)).ToList();
            // Prefers the company whose CustomerNo matches the preselected number and falls back
            // to the first company; with no companies nothing is selected.
            CompanyBox.SelectedItem = CompanyBox.ItemsSource.Cast<CompanyItem>().FirstOrDefault(c => c.Company.CustomerNo == customerNo)
                                      ?? CompanyBox.ItemsSource.Cast<CompanyItem>().FirstOrDefault();
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or System.Data.Common.DbException or Talvitix.Bms.BmsException)
        {
            Say("Server nicht erreichbar: " + ex.Message, false);
        }
    }

    private async void Company_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CompanyBox.SelectedItem is not CompanyItem c) return;
        try
        {
            // A reload keeps the selected profile; otherwise the first one is selected.
            var keep = (ProfileBox.SelectedItem as AssignmentSet)?.ProfileUid;
            _sets = await _server.GetByCustomerAsync(c.Company.CustomerNo);
            ProfileBox.ItemsSource = _sets.ToList();
            // FindIndex returns -1 when the kept uid is missing or null, and Math.Max turns that
            // into 0, the first profile; only an empty list gives -1, which clears the selection.
            ProfileBox.SelectedIndex = _sets.Count > 0 ? Math.Max(0, _sets.ToList().FindIndex(s => s.ProfileUid == keep)) : -1;

            // Merges the items of all profiles per key; a key counts as required if any profile
            // requires it, so optional in one profile and required in another shows as "Pflicht".
            var all = _sets.SelectMany(s => s.Items).GroupBy(i => i.Key)
                .Select(g => (Key: g.Key, Required: g.Any(i => i.Mode == "required"))).ToList();
            Summary.Text = _sets.Count == 0
                ? $"Für {c.Company.Name} ({c.Company.CustomerNo}) gibt es noch keine Profile mit Zuordnung."
                : $"{c.Company.Name} ({c.Company.CustomerNo}): {_sets.Count} Profil(e). Zugeordnet insgesamt: "
                  + string.Join(", ", all.OrderBy(u => u.Key).Select(u => Title(u.Key) + " (" + (u.Required ? "Pflicht" : "optional") + ")"));

            // Clears the rows and disables saving for a company without profiles, whether or not
            // the profile selection changed.
            if (_sets.Count == 0)
            {
                Rows.Children.Clear();
                SaveBtn.IsEnabled = false;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or System.Data.Common.DbException or Talvitix.Bms.BmsException)
        {
            Say("Server nicht erreichbar: " + ex.Message, false);
        }
    }

    /// <summary>
    /// On a miss, FirstOrDefault returns a default tuple whose Title is null, so the raw key is
    /// shown instead.
    /// </summary>
    private string Title(string key) => _all.FirstOrDefault(a => a.Key == key).Title ?? key;

    private void Profile_Changed(object sender, SelectionChangedEventArgs e)
    {
        Rows.Children.Clear();
        _rows.Clear();
        if (ProfileBox.SelectedItem is not AssignmentSet set)
        {
            SaveBtn.IsEnabled = false;
            return;
        }
        var known = _all.Select(a => a.Key).ToHashSet();
        // das Angebot zuerst, dann ggf. Module, die früher zugeordnet waren und aus dem Angebot verschwunden sind
        foreach (var (key, title) in _all.Concat(set.Items.Where(i => !known.Contains(i.Key)).Select(i => (i.Key, i.Key + " (nicht mehr im Angebot)"))))
        {
            var found = set.Items.FirstOrDefault(i => i.Key == key);
            var current = found?.Mode;
            // The index follows the order of Names: 0 not assigned, 1 optional, 2 required; a mode
            // string other than these two shows as 0.
            var mode = new ComboBox { ItemsSource = Names, SelectedIndex = current == "required" ? 2 : current == "optional" ? 1 : 0, Width = 170, Margin = new Thickness(0, 0, 12, 0) };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            panel.Children.Add(mode);
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
            Rows.Children.Add(panel);
            _rows.Add(new Row(key, title, mode));
        }
        // Save is enabled only once rows exist for a selected profile. The status is cleared only
        // for another profile, so a reload after saving keeps its message.
        SaveBtn.IsEnabled = true;
        if (set.ProfileUid != _shown) Status.Text = "";
        _shown = set.ProfileUid;
    }

    private static readonly string[] Names = { "Nicht zugeordnet", "Optional", "Pflicht" };

    private void Say(string t, bool ok) { Status.Text = t; Status.Foreground = ok ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.OrangeRed; }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileBox.SelectedItem is not AssignmentSet set) return;
        // Rows left at index 0 are left out of the list, so an outdated module set to "Nicht
        // zugeordnet" is not sent again.
        var items = _rows.Where(r => r.Mode.SelectedIndex > 0)
            .Select(r => new ModuleAssignment(r.Key, r.Mode.SelectedIndex == 2 ? "required" : "optional")).ToList();
        try
        {
            await _server.UpdateProfileAsync(set.ProfileUid, items);
            Say($"Gespeichert: {items.Count} Zuordnung(en) für „{set.ProfileName}“.", true);
            // Reloads the profiles so the summary shows the saved state; the saved profile stays
            // selected and the status text just set stays.
            Company_Changed(this, null!);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or System.Data.Common.DbException or Talvitix.Bms.BmsException)
        {
            Say("Speichern fehlgeschlagen: " + ex.Message, false);
        }
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();
    /// <summary>
    /// Keeps the ComboBox itself so Save_Click can read the current selection.
    /// </summary>
    private sealed record Row(string Key, string Title, ComboBox Mode);
    private sealed record CompanyItem(ServerCompany Company)
    {
        public string Display => Company.Name + "  ·  " + Company.CustomerNo;
    }
}
