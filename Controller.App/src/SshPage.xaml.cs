/*
 * Shows the SSH connections assigned to the current user and, for an admin on a paired controller,
 * a managed list of all SSH connections. LoadAsync reads the pairing state from the shared link
 * store, fetches both lists, keeps only protocol "ssh" and caches them in _mine and _all. Render
 * then filters those caches by the search text without fetching again, so typing only re-filters.
 * Buttons carry their connection in Tag: Connect starts a session and opens the viewer, while add,
 * edit, assign and delete run a dialog and reload when it returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Talvitix.Bms;
using Talvitix.Suite.Core;
using static Talvitix.Suite.Core.BmsServices;

namespace Controller.App;

/// <summary>
/// Verbindungen des Benutzers und – bei Admin-Rechten – die Verwaltung aller Verbindungen.
///
/// Die Liste wird unter dem eigenen Token geladen; der Server liefert ausschließlich, was
/// verbunden werden darf. Verbunden wird über BMS:
/// der Controller fordert ein Ticket beim Server an, holt sich Passkey-Freigabe und öffnet den
/// eingebetteten Terminal-Viewer. Gespeicherte Zugangsdaten erhält der Controller nie – er spielt
/// sie nicht einmal ein, wenn er eine Verbindung öffnet.
/// </summary>
public partial class SshPage : Page
{
    /// <summary>
    /// Static, so every instance of the page shares one link store and one service object.
    /// </summary>
    private static readonly BmsLinkStore Store = new(new SuitePaths());
    private static readonly BmsServices Svc = new(Store);

    /// WPFUI-Dialogen den Besitzer geben – sonst verschwinden Dialog und Anwendung.
    private nint Hwnd => new WindowInteropHelper(Window.GetWindow(this)!).Handle;

    /// <summary>
    /// Results of the last load; Render filters these caches and never fetches by itself.
    /// </summary>
    private List<MyConnection> _mine = [];
    private List<AdminConnection> _all = [];

    public SshPage()
    {
        InitializeComponent();
        // The handler runs on every Loaded event, so the lists are fetched again each time the
        // page is loaded into the tree.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void Say(string text, bool error = false)
    {
        Message.Text = text;
        // Errors use the red brush and other messages the secondary text brush; FindResource
        // throws if a key cannot be found.
        Message.Foreground = (Brush)FindResource(error ? "BrandRedBrush" : "TextFillColorSecondaryBrush");
    }

    private async Task LoadAsync()
    {
        Say("");
        var paired = Store.Load().IsPaired;
        var admin = App.Vm.IsAdmin;
        // Only an admin on a paired controller can add connections.
        AddBtn.Visibility = paired && admin ? Visibility.Visible : Visibility.Collapsed;

        // When unpaired, both caches are cleared so no list from an earlier pairing shows. Render
        // leaves the empty state alone when unpaired, so this hint stays visible.
        if (!paired)
        {
            _mine = []; _all = [];
            ShowEmpty("Dieser Controller ist noch nicht mit einem BMS verbunden. Öffnen Sie BMS Link in der Navigation und fügen Sie den Verbindungscode Ihres Administrators ein.");
            Render();
            return;
        }

        // If a fetch throws, the error goes to the message line and Render still runs with
        // whatever the caches hold at that point.
        try
        {
            var connections = await Svc.MyConnectionsAsync();
            // The protocol filter is applied on the client and compares exactly, so "SSH" would
            // not match.
            _mine = [.. connections.Where(x => x.Protocol == "ssh")];
            // The admin list is fetched only for admins; others get an empty list.
            _all = admin ? [.. (await Svc.AdminConnectionsAsync()).Where(x => x.Connection.Protocol == "ssh")] : [];
        }
        catch (BmsException ex) { Say(ex.Message, true); }

        Render();
    }

    private void ShowEmpty(string text)
    {
        EmptyText.Text = text;
        Empty.Visibility = Visibility.Visible;
    }

    private void Render()
    {
        // The query is trimmed and an empty query matches everything. For example, "db" matches
        // the name "DB-Prod" or the host "db01", ignoring case under the current culture.
        var q = SearchBox.Text.Trim();
        bool Matches(string name, string host) => q.Length == 0
            || name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || host.Contains(q, StringComparison.CurrentCultureIgnoreCase);

        var mine = _mine.Where(c => Matches(c.Name, c.Host)).ToList();
        MineList.ItemsSource = mine;

        var showAdmin = App.Vm.IsAdmin && Store.Load().IsPaired;
        AdminSection.Visibility = showAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Each admin row keeps its AdminConnection next to the display text. For user root, host
        // srv1, port 22, no profiles, group ops and recording on, Line reads "root@srv1:22 ·
        // Profile: – · Gruppen: ops · Aufzeichnung".
        AdminList.ItemsSource = _all.Where(c => Matches(c.Connection.Name, c.Connection.Host))
            .Select(c => new { AdminConnection = c, Title = c.Connection.Name,
                Line = $"{c.Connection.Username}@{c.Connection.Host}:{c.Connection.Port} · " +
                       $"Profile: {(c.Assignment.Profiles.Count == 0 ? "–" : string.Join(", ", c.Assignment.Profiles))} · " +
                       $"Gruppen: {(c.Assignment.Groups.Count == 0 ? "–" : string.Join(", ", c.Assignment.Groups))}" +
                       (c.Connection.Record ? " · Aufzeichnung" : "") })
            .ToList();

        if (Store.Load().IsPaired)
        {
            // The empty state appears only when no own connection matches and the admin section is
            // hidden. Its text tells a search with no hits apart from having no assignments.
            Empty.Visibility = mine.Count == 0 && !showAdmin ? Visibility.Visible : Visibility.Collapsed;
            if (mine.Count == 0 && !showAdmin)
                EmptyText.Text = q.Length > 0 ? "Keine Verbindung gefunden."
                    : "Ihnen sind keine Verbindungen zugewiesen. Wenden Sie sich an Ihren Administrator.";
        }
        Subtitle.Text = showAdmin
            ? "Ihre Verbindungen und die Verwaltung aller Verbindungen."
            : "Zugewiesene Server. Passwörter und Schlüssel kennen Sie nicht und brauchen Sie nicht.";
    }

    // ------------------------------------------------------------------ Aktionen

    private void Search_Changed(object sender, TextChangedEventArgs e) { if (IsLoaded) Render(); }

    /// Strg+F springt ins Suchfeld. Hinter PreviewKeyDown, weil die tiefere Seite
    /// das Ereignis sonst sofort als behandelt markiert.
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
        // Only a button whose Tag is a MyConnection starts a session; any other sender is ignored.
        if (sender is not Button { Tag: MyConnection c } btn) return;
        // The button stays disabled while the session starts, which blocks a second start. The
        // finally block enables it again even after an error.
        btn.IsEnabled = false;
        Say($"Verbindung zu „{c.Name}“ wird vorbereitet …");
        try
        {
            // Server errors and passkey failures both end up in the message line; any other
            // exception is not caught here.
            var url = await Svc.StartSessionAsync(c.Id, Hwnd);
            Say("");
            // The viewer gets the stored fingerprint as well as the address returned for the session.
            new RdpWindow(Window.GetWindow(this), url, Store.Load().Fingerprint, c.Name).Show();
        }
        catch (BmsException ex) { Say(ex.Message, true); }
        catch (WebAuthnException ex) { Say(ex.Message, true); }
        finally { btn.IsEnabled = true; }
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        // Passing null opens the dialog for a new connection with protocol "ssh"; the lists reload
        // only if the dialog reports a change.
        if (await ConnectionDialogs.EditAsync(Window.GetWindow(this), Svc, null, "ssh")) await LoadAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AdminConnection a }
            && await ConnectionDialogs.EditAsync(Window.GetWindow(this), Svc, a, "ssh")) await LoadAsync();
    }

    private async void Assign_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AdminConnection a }
            && await ConnectionDialogs.AssignAsync(Window.GetWindow(this), Svc, a)) await LoadAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AdminConnection a }
            && await ConnectionDialogs.DeleteAsync(Window.GetWindow(this), Svc, a)) await LoadAsync();
    }
}
