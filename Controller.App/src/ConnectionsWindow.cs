/*
 * Builds, entirely in code, a window that lists the RDP connections held on the BMS and lets an
 * administrator add, edit, assign and delete them. The rows and _items come from the same
 * ReloadAsync call, so a selected list index maps straight onto the matching AdminConnection. Each
 * button goes through Selected, hands the connection to a ConnectionDialogs method and reloads
 * only when that dialog reports a change. The first load runs on Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using Talvitix.Bms;
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>RDP-Verbindungen im BMS pflegen und Profilen/Gruppen zuweisen.</summary>
public sealed class ConnectionsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Used for loading the list and handed to every dialog the buttons open.
    /// </summary>
    private readonly BmsServices _bms;
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    /// <summary>
    /// Replaced as a whole on each successful reload and indexed in parallel with the list rows. It
    /// starts empty, so Selected returns null before the first load.
    /// </summary>
    private List<BmsServices.AdminConnection> _items = [];
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    public ConnectionsWindow(Window owner, BmsServices bms)
    {
        // The shell's content becomes this window's content and is later cast to Grid, so
        // BmsUi.Shell must put a Grid there. The new grid goes into its second row.
        var shell = BmsUi.Shell(owner, "RDP-Verbindungen", 760, 560);
        Title = "RDP-Verbindungen";
        Width = 760;
        Height = 560;
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.None;
        ExtendsContentIntoTitleBar = true;
        Content = shell.Content;
        _bms = bms;
        var grid = new Grid { Margin = new Thickness(24, 8, 24, 16) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = "Zugangsdaten liegen verschlüsselt auf dem BMS. Benutzer erhalten nur die Sitzung, nie die Daten.", Opacity = .7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        Grid.SetRow(_list, 1);
        grid.Children.Add(_list);
        // The rows are anonymous objects, so this template binds by name to the Title and Detail
        // properties built in ReloadAsync. Renaming either side leaves the rows blank rather than
        // failing.
        _list.ItemTemplate = (DataTemplate)XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Margin='2,5'><TextBlock Text='{Binding Title}' FontWeight='SemiBold'/><TextBlock Text='{Binding Detail}' Opacity='.65' FontSize='11' TextWrapping='Wrap'/></StackPanel></DataTemplate>");
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };

        // Creates a button, wires its handler and appends it to the bar, so the buttons appear
        // left to right in call order.
        Wpf.Ui.Controls.Button Btn(string t, RoutedEventHandler h, bool primary = false)
        {
            var b = new Wpf.Ui.Controls.Button { Content = t, Margin = new Thickness(0, 0, 8, 0), Appearance = primary ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary };
            b.Click += h;
            bar.Children.Add(b);
            return b;
        }

        // A null connection means a new entry, and "rdp" is the kind passed for both adding and
        // editing.
        _ = Btn("Hinzufügen", async (_, _) => { if (await ConnectionDialogs.EditAsync(this, _bms, null, "rdp")) await ReloadAsync(); }, primary: true);
        _ = Btn("Ändern", async (_, _) => { var s = Selected(); if (s is not null && await ConnectionDialogs.EditAsync(this, _bms, s, "rdp")) await ReloadAsync(); });
        _ = Btn("Zuweisen", async (_, _) => { var s = Selected(); if (s is not null && await ConnectionDialogs.AssignAsync(this, _bms, s)) await ReloadAsync(); });
        _ = Btn("Löschen", async (_, _) => { var s = Selected(); if (s is not null && await ConnectionDialogs.DeleteAsync(this, _bms, s)) await ReloadAsync(); });
        var stack = new StackPanel();
        stack.Children.Add(bar);
        stack.Children.Add(_status);
        Grid.SetRow(stack, 2);
        grid.Children.Add(stack);
        ((Grid)Content).Children.Add(grid);
        Grid.SetRow(grid, 1);
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Rejects both an empty selection (index -1) and an index beyond _items. On failure it tells
    /// the user and returns null, and every caller then does nothing.
    /// </summary>
    private BmsServices.AdminConnection? Selected()
    {
        if (_list.SelectedIndex >= 0 && _list.SelectedIndex < _items.Count) return _items[_list.SelectedIndex];
        Say("Bitte zuerst eine Verbindung auswählen.");
        return null;
    }

    /// <summary>
    /// FindResource throws if BrandRedBrush is not in scope, so only error messages depend on that
    /// resource. Plain messages are gray.
    /// </summary>
    private void Say(string t, bool err = false)
    {
        _status.Text = t;
        _status.Foreground = err ? (Brush)FindResource("BrandRedBrush") : Brushes.Gray;
    }

    private async Task ReloadAsync()
    {
        try
        {
            // _items is assigned only after the call succeeds. On a BmsException the old items and
            // rows stay, so the selection still matches.
            _items = await _bms.AdminConnectionsAsync();
            _list.ItemsSource = _items.Select(i =>
            {
                // An empty profile or group list shows a dash. For example, user admin on host
                // srv, port 3389, profiles A and B, no groups and recording on gives
                // "admin@srv:3389 · Profile: A, B · Gruppen: – · Aufzeichnung".
                return new
                {
                    Title = i.Connection.Name,
                    Detail = $"{i.Connection.Username}@{i.Connection.Host}:{i.Connection.Port} · Profile: {(i.Assignment.Profiles.Count == 0 ? "–" : string.Join(", ", i.Assignment.Profiles))} · Gruppen: {(i.Assignment.Groups.Count == 0 ? "–" : string.Join(", ", i.Assignment.Groups))}{(i.Connection.Record ? " · Aufzeichnung" : "")}",
                };
            }).ToList();
        }
        catch (BmsException ex) { Say(ex.Message, true); }
    }

    private async void Add_Click(object sender, RoutedEventArgs e) { if (await ConnectionDialogs.EditAsync(this, _bms, null, "rdp")) await ReloadAsync(); }
    private async void Edit_Click(object sender, RoutedEventArgs e) { var s = Selected(); if (s is not null && await ConnectionDialogs.EditAsync(this, _bms, s, "rdp")) await ReloadAsync(); }
    private async void Assign_Click(object sender, RoutedEventArgs e) { var s = Selected(); if (s is not null && await ConnectionDialogs.AssignAsync(this, _bms, s)) await ReloadAsync(); }
    private async void Delete_Click(object sender, RoutedEventArgs e) { var s = Selected(); if (s is not null && await ConnectionDialogs.DeleteAsync(this, _bms, s)) await ReloadAsync(); }
    private async void Reload_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
}
