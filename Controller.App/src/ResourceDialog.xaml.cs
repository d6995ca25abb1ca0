/*
 * Edits one workspace connection in a modal dialog. The constructor fills the controls from an
 * existing entry, or from a new blank one, and builds the module checklist; selecting a catalog
 * type then shows only the fields that type uses. Read copies the visible fields into a resource
 * and validates them, returning an error text. Test_Click and Save_Click both read into a separate
 * copy first, and only a save that gets past validation and the module prompt writes into the
 * edited entry. The secret is never written to the resource; callers get it separately through
 * Secret.
 */
using System.Windows;
using System.Windows.Controls;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>
/// Bearbeitet eine Arbeitsumgebung. Welche Felder sichtbar sind, bestimmt allein
/// die Art aus <see cref="ResourceCatalog"/>.
/// </summary>
public partial class ResourceDialog
{
    /// <summary>
    /// For an existing entry this is the caller's own instance, so the dialog changes the caller's
    /// data only when Save_Click calls Read on it.
    /// </summary>
    private readonly WorkspaceResource _res;
    private readonly bool _isNew;
    /// <summary>
    /// Holds one entry per offered module, plus one for each stored module id that is no longer
    /// offered; Read collects the ones marked Selected.
    /// </summary>
    private readonly List<ModuleChoice> _choices;
    /// <summary>
    /// Starts as the first catalog type, so the first Type_Changed call has a previous type whose
    /// default port it can compare against.
    /// </summary>
    private ResourceType _type = ResourceCatalog.Types[0];

    /// <summary>Die bearbeitete Arbeitsumgebung.</summary>
    public WorkspaceResource Result
    {
        get => _res;
    }

    /// <summary>Das ausgefüllte Geheimnis oder <c>null</c>, wenn keines eingetragen ist.</summary>
    public string? Secret
    {
        // An empty box yields null, so callers can tell that no secret was typed in.
        get => SecretBox.Password is { Length: > 0 } password ? password : null;
    }

    public ResourceDialog(WorkspaceResource? existing, IReadOnlyList<(string Id, string Title)> modules)
    {
        InitializeComponent();
        _isNew = existing == null;
        _res = existing ?? new WorkspaceResource();
        Title = Bar.Title = _isNew ? "Neue Verbindung" : "Verbindung bearbeiten";

        // The labels are built in catalog order, so TypeBox.SelectedIndex doubles as an index into
        // ResourceCatalog.Types.
        TypeBox.ItemsSource = ResourceCatalog.Types.Select(t =>
            ResourceCatalog.KindLabel(t.Kind) + "  ·  " + t.Label).ToList();

        var selected = _res.Modules;
        // A stored "*" stands for all modules, so every offered module starts ticked.
        _choices = modules.Select(m => new ModuleChoice
        {
            Id = m.Id,
            Title = m.Title,
            Selected = selected.Contains("*") || selected.Contains(m.Id)
        }).ToList();

        // Eine nicht mehr vorhandene Auswahl bleibt sichtbar dokumentiert.
        foreach (var id in selected.Where(id => id != "*" && _choices.All(c => c.Id != id)))
            _choices.Add(new ModuleChoice { Id = id, Title = id, Selected = true });
        ModuleList.ItemsSource = _choices;

        if (!_isNew)
        {
            NameBox.Text = _res.Name;
            HostBox.Text = _res.Host ?? "";
            // A port of 0 or less shows an empty box, which lets Type_Changed fill in the type's
            // default.
            PortBox.Text = _res.Port > 0 ? _res.Port.ToString() : "";
            UrlBox.Text = _res.Url ?? "";
            PathBox.Text = _res.Path ?? "";
            UserBox.Text = _res.Username ?? "";
            TlsBox.IsChecked = _res.UseTls;
            NotesBox.Text = _res.Notes ?? "";
            EnabledBox.IsChecked = _res.Enabled;
            AllBox.IsChecked = _res.Modules.Contains("*");
            // Type_Changed hides this note again if the chosen type has no secret field.
            SecretNote.Visibility = Visibility.Visible;
        }

        // FindIndex returns -1 for an unknown or empty type key, and Math.Max turns that into the
        // first catalog type.
        TypeBox.SelectedIndex = Math.Max(0, ResourceCatalog.Types.ToList().FindIndex(t => t.Key == _res.Type));
        // Called directly so that ModuleList starts enabled or disabled to match AllBox; the
        // handler ignores both arguments.
        All_Click(null!, null!);
    }

    private void Type_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The index is -1 while nothing is selected, and it must not be used to index the catalog.
        if (TypeBox.SelectedIndex < 0) return;
        var previous = _type;
        // For example, if the previous type's default port was 22 and the box still shows "22",
        // switching to a type whose default is 443 replaces it with "443", while a port the user
        // typed, such as "2222", stays.
        _type = ResourceCatalog.Types[TypeBox.SelectedIndex];

        // Voreinstellung der Art nachziehen, aber nur wenn nichts Eigenes steht.
        if (_type.Port && (string.IsNullOrWhiteSpace(PortBox.Text) || PortBox.Text == previous.DefaultPort.ToString()))
            PortBox.Text = _type.DefaultPort > 0 ? _type.DefaultPort.ToString() : "";

        // Host and port share one row, so the row stays visible if the type uses either of them.
        HostRow.Visibility = (_type.Host || _type.Port) ? Visibility.Visible : Visibility.Collapsed;
        HostBox.Visibility = _type.Host ? Visibility.Visible : Visibility.Collapsed;
        PortBox.Visibility = _type.Port ? Visibility.Visible : Visibility.Collapsed;
        UrlBox.Visibility = _type.Url ? Visibility.Visible : Visibility.Collapsed;
        PathBox.Visibility = _type.PathLabel != null ? Visibility.Visible : Visibility.Collapsed;
        PathBox.PlaceholderText = _type.PathLabel ?? "";
        UserBox.Visibility = _type.User ? Visibility.Visible : Visibility.Collapsed;
        SecretBox.Visibility = _type.SecretLabel != null ? Visibility.Visible : Visibility.Collapsed;
        SecretBox.PlaceholderText = _type.SecretLabel ?? "";
        // The note only makes sense for an existing entry whose type actually takes a secret.
        SecretNote.Visibility = _type.SecretLabel != null && !_isNew ? Visibility.Visible : Visibility.Collapsed;
        TlsBox.Visibility = _type.Tls ? Visibility.Visible : Visibility.Collapsed;
        HintText.Text = _type.Hint ?? "";
        HintText.Visibility = _type.Hint == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Ticking "all" only disables the list; the individual ticks stay, but Read ignores them and
    /// stores "*".
    /// </summary>
    private void All_Click(object sender, RoutedEventArgs e) =>
        ModuleList.IsEnabled = AllBox.IsChecked != true;

    private void Cancel_Click(object sender, RoutedEventArgs e) =>
        DialogResult = false;

    /// <summary>
    /// Liest die Felder. Eine leere oder ungültige Zahl wird zu 0; gibt eine
    /// Fehlermeldung zurück oder <c>null</c>, wenn alles stimmt.
    /// </summary>
    private string? Read(WorkspaceResource r)
    {
        // Read writes every field of r before any check can fail, so callers pass a copy unless
        // they mean to commit the values.
        r.Name = NameBox.Text.Trim();
        r.Type = _type.Key;
        // Fields the chosen type does not use are stored as null, 0 or false, so values left over
        // from a previously selected type are not saved.
        r.Host = _type.Host ? HostBox.Text.Trim() : null;
        // Text that does not parse becomes 0, for example "80x", which the port check below then
        // rejects for types that have a host.
        r.Port = _type.Port && int.TryParse(PortBox.Text.Trim(), out var port) ? port : 0;
        r.Url = _type.Url ? UrlBox.Text.Trim() : null;
        r.Path = _type.PathLabel != null ? PathBox.Text.Trim() : null;
        r.Username = _type.User ? UserBox.Text.Trim() : null;
        r.UseTls = _type.Tls && TlsBox.IsChecked == true;
        r.Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
        r.Enabled = EnabledBox.IsChecked == true;
        r.Modules = AllBox.IsChecked == true
            ? ["*"]
            : _choices.Where(c => c.Selected).Select(c => c.Id).ToList();

        if (r.Name.Length == 0) return "Bitte einen Namen eintragen.";
        // A missing host is acceptable only when the type also takes a URL and a URL is filled in.
        if (_type.Host && string.IsNullOrWhiteSpace(r.Host))
            if (!_type.Url || string.IsNullOrWhiteSpace(r.Url))
                return "Bitte den Server eintragen.";
        // The port range is checked only for types with both host and port, and only when no URL
        // is given; for example, 70000 with an empty URL is rejected.
        if (_type.Port && _type.Host && (r.Port < 1 || r.Port > 65535) && string.IsNullOrWhiteSpace(r.Url))
            return "Bitte einen gültigen Port (1–65535) eintragen.";
        // Only types without a host require a path. The message uses the label text before its
        // first comma, in lower case.
        if (_type.PathLabel != null && !_type.Host && string.IsNullOrWhiteSpace(r.Path))
            return "Bitte " + _type.PathLabel.Split(',')[0].ToLowerInvariant() + " eintragen.";
        if (_type.Key == "webhook" && string.IsNullOrWhiteSpace(r.Url))
            return "Bitte die Adresse eintragen.";
        if (_type.Url && !string.IsNullOrWhiteSpace(r.Url) &&
            (!Uri.TryCreate(r.Url, UriKind.Absolute, out var u) ||
             (u.Scheme != "http" && u.Scheme != "https")))
            return "Die Adresse muss mit http:// oder https:// beginnen.";
        return null;
    }

    /// <summary>
    /// Prüft mit den eingetragenen, aber noch nicht gespeicherten Werten.
    /// </summary>
    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // The copy keeps the entry's Id, so the test sees the same identity while _res stays
        // untouched.
        var probe = new WorkspaceResource { Id = _res.Id };
        if (Read(probe) is { } error) { Show(error, false); return; }

        // Disabling the button prevents overlapping tests, and the finally block turns it back on
        // even if TestAsync throws.
        TestBtn.IsEnabled = false;
        Show("Prüfe …", null);
        try
        {
            var result = await ResourceTester.TestAsync(probe);
            Show(result.Message, result.Ok);
        }
        finally { TestBtn.IsEnabled = true; }
    }

    /// <summary>
    /// A true value shows green, false shows orange-red, and null (work in progress) shows gray.
    /// </summary>
    private void Show(string text, bool? ok)
    {
        Status.Text = text;
        Status.Foreground = ok == true ? System.Windows.Media.Brushes.LightGreen
            : ok == false ? System.Windows.Media.Brushes.OrangeRed
            : System.Windows.Media.Brushes.Gray;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The fields are read into a copy first; _res is written only once the save goes ahead, so
        // a refused or cancelled save leaves the caller's entry unchanged.
        var probe = new WorkspaceResource { Id = _res.Id };
        if (Read(probe) is { } error) { Show(error, false); return; }
        // The prompt appears only when "all" is off and no module is ticked; answering anything
        // but Yes keeps the dialog open.
        if (AllBox.IsChecked != true && probe.Modules.Count == 0 &&
            System.Windows.MessageBox.Show("Es ist kein Modul ausgewählt. Die Verbindung wird dann keinem Modul bereitgestellt. Trotzdem speichern?",
                "Arbeitsumgebung", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;
        // The controls have not changed since the check above, so this second Read passes again
        // and its return value is not needed.
        Read(_res);
        DialogResult = true;
    }
}
