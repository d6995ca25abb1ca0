/*
 * Edits the software sources held by App.Sw.Stores. Selecting an entry copies it into the form
 * through Show, which also records in _current and _isNew which object the form edits. Save
 * validates the form, writes it back into that object, persists it and reloads the list. It then
 * runs a full software load to report how many installers came from this source, or the first
 * error reported for it. Delete removes the current source after confirmation and switches the
 * form to a blank new entry.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Talvitix.Suite.Core;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>
/// Softwarequellen anlegen, ändern, löschen.
///
/// Auch eine Netzwerkfreigabe (\\Server\PackageMngr) und ein entfernter Ordner per
/// https:// oder ftps:// sind möglich – Einstellungen → Softwarequellen beschreibt Adressen
/// und Schlüssel. Ein Eintrag im Feld „Ort“ und ein „[remote …]“ in der source.ini meinen
/// dasselbe.
/// </summary>
public partial class StoresDialog : FluentWindow
{
    private SoftwareStore _current = new();
    /// <summary>
    /// While true, the Delete button is disabled and Delete_Click does nothing.
    /// </summary>
    private bool _isNew = true;

    public StoresDialog()
    {
        InitializeComponent();
        Reload();
        // Setting SelectedIndex raises Store_Selected, which fills the form; with no sources the
        // form starts as a blank new entry.
        if (StoreList.Items.Count > 0) StoreList.SelectedIndex = 0;
        else New_Click(null, null);
    }

    private void Reload()
    {
        // Clearing ItemsSource first makes the list rebind even if Load returns the same
        // collection instance.
        StoreList.ItemsSource = null;
        StoreList.ItemsSource = App.Sw.Stores.Load();
    }

    private void Show(SoftwareStore s, bool isNew)
    {
        _current = s; _isNew = isNew;
        NameBox.Text = s.Name;
        LocBox.Text = s.Location;
        EnabledBox.IsChecked = s.Enabled;
        KeyBox.Text = s.PublicKey ?? "";
        DeleteBtn.IsEnabled = !isNew;
        Status.Text = "";
        Info.Text = "";
    }

    private void Store_Selected(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, as set by New_Click, fails the type check and leaves the form
        // unchanged.
        if (StoreList.SelectedItem is SoftwareStore s) Show(s, isNew: false);
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        StoreList.SelectedItem = null;
        Show(new SoftwareStore(), isNew: true);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = "Ordner mit Installationsdateien wählen" };
        if (d.ShowDialog(this) != true) return;
        LocBox.Text = d.FolderName;
        // The name is suggested only when the name field is empty. "D:\Setups\" gives "Setups";
        // for a drive root such as "D:\", GetFileName returns an empty string and the full path is
        // used.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
            NameBox.Text = Path.GetFileName(d.FolderName.TrimEnd('\\')) is { Length: > 0 } n ? n : d.FolderName;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_isNew) return;
        if (System.Windows.MessageBox.Show($"Quelle „{_current.Name}“ entfernen? Die Dateien im Ordner bleiben unverändert.",
                "Softwarequellen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        // If access is denied, the message is shown and the list stays as it was; other exceptions
        // are not caught here.
        try { App.Sw.Stores.Delete(_current.Id); }
        catch (AccessDeniedException ex) { Status.Text = ex.Message; return; }
        Reload();
        New_Click(null, null);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        Status.Text = "";
        var name = NameBox.Text.Trim();
        var loc = LocBox.Text.Trim();

        if (name.Length == 0 || loc.Length == 0) { Status.Text = "Bitte Name und Ort eintragen."; return; }
        if (RemoteSource.IsHttp(loc) && !loc.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            { Status.Text = "Adressen müssen mit https:// beginnen."; return; }
        if (!RemoteSource.IsHttp(loc) && !RemoteSource.IsFtp(loc) && !Directory.Exists(loc))
            { Status.Text = "Der Ordner wurde nicht gefunden oder ist nicht erreichbar."; return; }

        _current.Name = name;
        _current.Location = loc;
        _current.Enabled = EnabledBox.IsChecked ?? false;
        // A blank key field is stored as null rather than as an empty string.
        _current.PublicKey = string.IsNullOrWhiteSpace(KeyBox.Text) ? null : KeyBox.Text.Trim();

        // Access, software and IO errors are shown in the status line; other exceptions escape
        // this async void handler.
        try
        {
            App.Sw.Stores.Save(_current);
            Reload();
            // Reselecting by Id raises Store_Selected, and Show clears Status and Info. That is
            // why the status text is set only after this line.
            StoreList.SelectedItem = App.Sw.Stores.Load().FirstOrDefault(s => s.Id == _current.Id);

            Status.Foreground = System.Windows.Media.Brushes.Gray;
            Status.Text = "Wird eingelesen …";
            var result = await App.Sw.LoadAsync();   // die eine Anbindung – dieselbe Prüfung wie auf der Seite
            var count = result.Modules.Count(m => m.Store.Id == _current.Id);
            // An error counts for this source when its text starts with the trimmed name and a
            // colon; for the name "Tools", "Tools: ..." matches.
            var err = result.Errors.FirstOrDefault(x => x.StartsWith(name + ":"));
            if (err is not null)
            {
                Status.Foreground = System.Windows.Media.Brushes.OrangeRed;
                Status.Text = err;
            }
            else
            {
                Status.Foreground = System.Windows.Media.Brushes.LightGreen;
                Status.Text = $"Gespeichert. {count} Installationsdatei(en) gefunden und vorbereitet.";
            }
        }
        catch (Exception ex) when (ex is AccessDeniedException or SoftwareException or IOException)
        {
            Status.Foreground = System.Windows.Media.Brushes.OrangeRed;
            Status.Text = ex.Message;
        }
    }
}
