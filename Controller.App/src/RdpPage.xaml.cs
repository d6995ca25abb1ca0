/*
 * Lists remote desktop connections from a paired BMS: the user's own connections and, for
 * administrators, every connection with its assignments. LoadAsync fetches both lists into fields
 * and drops SSH entries. Render then filters those cached lists by the search text without new
 * requests. Connecting starts a session and opens an RdpWindow, while the admin buttons open
 * dialogs and reload when a dialog reports a change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Talvitix.Bms;
using Talvitix.Suite.Core;
using static Talvitix.Suite.Core.BmsServices;
using Wpf.Ui.Controls;

namespace Controller.App;

public partial class RdpPage : Page
{
    /// <summary>
    /// Shared by every page instance; the pairing state is re-read from the store on each load and
    /// render.
    /// </summary>
    private static readonly BmsLinkStore Store = new(new SuitePaths());
    private static readonly BmsServices Svc = new(Store);

    public RdpPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Needs the page to be hosted in a window; it is passed to the session start.
    /// </summary>
    private IntPtr Hwnd => new WindowInteropHelper(Window.GetWindow(this)).Handle;
    private List<MyConnection> _mine = [];
    private List<AdminConnection> _all = [];

    private void Say(string text, bool error = false)
    {
        Message.Text = text;
        // Both brush keys must exist as resources, or FindResource throws.
        Message.Foreground = (System.Windows.Media.Brush)FindResource(error ? "BrandRedBrush" : "TextFillColorSecondaryBrush");
    }

    private async Task LoadAsync()
    {
        Say("");
        var paired = Store.Load().IsPaired;
        var admin = App.Vm.IsAdmin;
        AddBtn.Visibility = paired && admin ? Visibility.Visible : Visibility.Collapsed;
        // When unpaired, the cached lists are cleared so Render shows nothing stale, and pairing
        // instructions replace any query.
        if (!paired)
        {
            _mine = [];
            _all = [];
            ShowEmpty("Dieser Controller ist noch nicht mit einem BMS verbunden. Öffnen Sie BMS Link in der Navigation und fügen Sie den Verbindungscode Ihres Administrators ein.");
            Render();
            return;
        }
        try
        {
            _mine = (await Svc.MyConnectionsAsync()).Where(x => x.Protocol != "ssh").ToList();
            _all = admin
                ? (await Svc.AdminConnectionsAsync()).Where(x => x.Connection.Protocol != "ssh").ToList()
                : [];
        }
        catch (BmsException e) { Say(e.Message, true); }
        // If a BmsException is thrown, a list whose fetch did not complete keeps its earlier
        // contents, and Render still runs with them.
        Render();
    }

    private void ShowEmpty(string text)
    {
        EmptyText.Text = text;
        Empty.Visibility = Visibility.Visible;
    }

    private void Render()
    {
        // An empty query matches everything; otherwise the name or host must contain the query,
        // ignoring case.
        var q = SearchBox.Text.Trim();
        var mine = _mine.Where(c => Match(c.Name, c.Host)).ToList();
        MineList.ItemsSource = mine;
        var adminVisible = App.Vm.IsAdmin && Store.Load().IsPaired;
        AdminSection.Visibility = adminVisible ? Visibility.Visible : Visibility.Collapsed;
        // Each admin row is an anonymous object carrying the AdminConnection plus a subtitle, e.g.
        // user@host:3389 · Profile: – · Gruppen: a, b, with the recording marker appended when
        // recording is on.
        AdminList.ItemsSource = _all.Where(c => Match(c.Connection.Name, c.Connection.Host)).Select(c => new
        {
            AdminConnection = c, c.Connection.Name,
            Sub = $"{c.Connection.Username}@{c.Connection.Host}:{c.Connection.Port} · "
                + $"Profile: {(c.Assignment.Profiles.Count == 0 ? "–" : string.Join(", ", c.Assignment.Profiles))} · "
                + $"Gruppen: {(c.Assignment.Groups.Count == 0 ? "–" : string.Join(", ", c.Assignment.Groups))}"
                + (c.Connection.Record ? " · Aufzeichnung" : "")
        }).ToList();
        // The empty panel is only touched when paired, so LoadAsync's pairing message stays
        // otherwise; it hides whenever the admin section shows, even if both lists are empty.
        if (Store.Load().IsPaired)
        {
            Empty.Visibility = mine.Count == 0 && !adminVisible ? Visibility.Visible : Visibility.Collapsed;
            if (mine.Count == 0 && !adminVisible)
                EmptyText.Text = q.Length > 0
                    ? "Keine Verbindung gefunden."
                    : "Ihnen sind keine Verbindungen zugewiesen. Wenden Sie sich an Ihren Administrator.";
        }
        Subtitle.Text = adminVisible
            ? "Ihre Verbindungen und die Verwaltung aller Verbindungen."
            : "Zugewiesene Zielrechner. Die Zugangsdaten kennen Sie nicht und brauchen Sie nicht.";

        bool Match(string name, string host)
            => q.Length == 0 || name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
               || host.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) { if (IsLoaded) Render(); }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            SearchBox.Focus();
            e.Handled = true;
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the session start finishes or fails, so it cannot be
        // clicked again in the meantime.
        if ((sender as FrameworkElement)?.Tag is not MyConnection c) return;
        var button = (Wpf.Ui.Controls.Button)sender;
        button.IsEnabled = false;
        Say($"Verbindung zu „{c.Name}“ wird vorbereitet …");
        try
        {
            var target = await Svc.StartSessionAsync(c.Id, Hwnd);
            Say("");
            new RdpWindow(Window.GetWindow(this)!, target, Store.Load().Fingerprint, c.Name).Show();
        }
        catch (BmsException ex) { Say(ex.Message, true); }
        catch (WebAuthnException ex) { Say(ex.Message, true); }
        finally { button.IsEnabled = true; }
    }

    // ---- Verwaltung -------------------------------------------------------
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        // Called with no existing connection and the "rdp" protocol; the lists reload only when
        // the dialog returns true.
        if (await ConnectionDialogs.EditAsync(Window.GetWindow(this), Svc, null, "rdp")) await LoadAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Edit, assign and delete share this pattern: the sender's Tag must be an AdminConnection,
        // and a true dialog result triggers a full reload.
        if (((FrameworkElement)sender).Tag is AdminConnection c
            && await ConnectionDialogs.EditAsync(Window.GetWindow(this), Svc, c, "rdp")) await LoadAsync();
    }

    private async void Assign_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is AdminConnection c
            && await ConnectionDialogs.AssignAsync(Window.GetWindow(this), Svc, c)) await LoadAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is AdminConnection c
            && await ConnectionDialogs.DeleteAsync(Window.GetWindow(this), Svc, c)) await LoadAsync();
    }
}
