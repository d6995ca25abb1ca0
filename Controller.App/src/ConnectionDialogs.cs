/*
 * Builds three modal admin dialogs for connections kept on the BMS. EditAsync adds or changes an
 * RDP or SSH connection, AssignAsync sets which profiles and groups are assigned to one, and
 * DeleteAsync removes one after a confirmation. The edit and assign dialogs are built in code as a
 * StackPanel inside a ScrollViewer, and their Save handlers call the matching BmsServices method
 * before setting DialogResult to true. A BmsException from the service is shown to the user rather
 * than thrown. Each method returns true only when its server call succeeded.
 */
using System.Windows;
using System.Windows.Controls;
using Talvitix.Bms;
using Talvitix.Suite.Core;
using AdminConnection = Talvitix.Suite.Core.BmsServices.AdminConnection;

namespace Controller.App;

public static class ConnectionDialogs
{
    /// <summary>
    /// Shows the add/edit form and returns true after a successful save. A null cur means a new
    /// connection, whose protocol then comes from the protocol argument.
    /// </summary>
    public static async Task<bool> EditAsync(
        Window? owner, BmsServices bms, AdminConnection? cur, string protocol = "rdp")
    {
        // An existing connection's own protocol wins over the argument. Every value other than
        // "ssh", including the default "rdp", gives the RDP form.
        bool ssh = (cur?.Connection.Protocol ?? protocol) == "ssh";
        var c = cur?.Connection;
        var w = BmsUi.Shell(owner,
            "Verbindung " + (c == null ? "hinzufügen" : "ändern")
            + (ssh ? " (SSH)" : ""),
            520, 700);
        var p = new StackPanel { Margin = new Thickness(24, 4, 24, 16) };
        // These local helpers append a label with a text box, or a check box, to the panel in call
        // order, so the order of the calls below is the order on screen.
        TextBox AddTextBox(string label, string? v, string? hint = null)
        {
            p.Children.Add(BmsUi.Label(label));
            var t = new TextBox { Text = v ?? "", ToolTip = hint };
            p.Children.Add(t);
            return t;
        }
        CheckBox AddCheckBox(string t, bool v)
        {
            var b = new CheckBox { Content = t, IsChecked = v, Margin = new Thickness(0, 4, 0, 0) };
            p.Children.Add(b);
            return b;
        }
        var name = AddTextBox("Name", c?.Name, "z. B. Buchhaltungs-Server");
        var host = AddTextBox("Rechner (Name oder Adresse)", c?.Host);
        // When no port is stored, the default follows the protocol: 22 for SSH, 3389 for RDP.
        var port = AddTextBox("Port", (c?.Port ?? (ssh ? 22 : 3389)).ToString());
        // For SSH the domain box is created but never added, so its text stays empty and the save
        // sends a null domain.
        var domain = ssh ? new TextBox() : AddTextBox("Domäne (optional)", c?.Domain);
        var user = AddTextBox("Benutzername des Zielkontos", c?.Username);
        p.Children.Add(BmsUi.Label(c == null
            ? (ssh ? "Passwort (oder privaten Schlüssel unten eintragen)" : "Passwort")
            : "Passwort (leer lassen = unverändert)"));
        // The stored password is never loaded into the box. An empty box on an existing connection
        // is sent as null, which the label describes as leaving the password unchanged.
        var pw = new PasswordBox();
        p.Children.Add(pw);
        // Bei bestehenden Verbindungen ist der Schlüssel nie lesbar (write-only):
        // Leer = unverändert, Text = ersetzen. Nur für SSH.
        var key = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            ToolTip = "Privater Schlüssel im PEM-Format (-----BEGIN ... PRIVATE KEY-----). "
                    + "Er wird verschlüsselt auf dem BMS gespeichert und nie angezeigt.",
        };
        if (ssh)
        {
            p.Children.Add(BmsUi.Label(c == null
                ? "Privater Schlüssel (PEM, optional)"
                : "Privater Schlüssel (leer lassen = unverändert)"));
            p.Children.Add(key);
        }
        // Sicherheit (nur RDP).
        var sec = new ComboBox { ItemsSource = new[] { "any", "nla", "nla-ext", "tls", "rdp" },
                                 SelectedItem = c?.Security ?? "any" };
        // Only RDP shows the security choice. For SSH the combo box is never added, so the save
        // sends the stored value or "any".
        if (!ssh)
        {
            p.Children.Add(BmsUi.Label("Sicherheit"));
            p.Children.Add(sec);
        }
        // For SSH an unshown check box set to true is used, so IgnoreCert is always saved as true
        // for SSH connections.
        var ign = ssh
            ? new CheckBox { IsChecked = true }
            : AddCheckBox("Zertifikat des Zielrechners nicht prüfen (üblich bei selbstsignierten RDP-Zertifikaten)",
                 c?.IgnoreCert ?? true);
        var rec = AddCheckBox("Sitzung aufzeichnen", c?.Record ?? false);
        var dc  = AddCheckBox("Kopieren aus der Sitzung sperren", c?.DisableCopy ?? false);
        var dp  = AddCheckBox("Einfügen in die Sitzung sperren", c?.DisablePaste ?? false);
        // The same EnableDrive flag is labelled as SFTP for SSH and as a shared drive for RDP.
        var drv = AddCheckBox(ssh ? "Dateiübertragung (SFTP) erlauben"
                         : "Laufwerk für Dateiübertragung bereitstellen",
                     c?.EnableDrive ?? false);

        // Validation and server errors are written here, and the handler returns, so the dialog
        // stays open for correction.
        var err = new TextBlock
        {
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("BrandRedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        p.Children.Add(err);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                   HorizontalAlignment = HorizontalAlignment.Right,
                                   Margin = new Thickness(0, 12, 0, 0) };
        var ok = new Wpf.Ui.Controls.Button { Content = "Speichern", Appearance = Wpf.Ui.Controls.ControlAppearance.Primary };
        // IsCancel lets Esc or this button close the dialog without saving, so ShowDialog returns
        // false.
        var cancel = new Wpf.Ui.Controls.Button { Content = "Abbrechen", Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        row.Children.Add(cancel);
        row.Children.Add(ok);
        p.Children.Add(row);

        BmsUi.Body(w, new ScrollViewer { Content = p });
        ok.Click += async (_, _) =>
        {
            // The port must parse as an integer from 1 to 65535. For example, "0", "70000" or
            // "22a" are rejected before any server call.
            if (!(int.TryParse(port.Text, out int pn) && pn is >= 1 and <= 65535))
            { err.Text = "Ungültiger Port."; return; }
            // Only a new connection needs a secret: a password, or for SSH a non-blank key
            // instead. An existing connection may leave both empty.
            if (c == null && pw.Password.Length == 0 && !(ssh && key.Text.Trim().Length > 0))
            { err.Text = ssh ? "Bitte ein Passwort oder einen privaten Schlüssel eintragen."
                             : "Bitte ein Passwort eintragen."; return; }
            try
            {
                // The id argument is null for a new connection and the stored id otherwise. An
                // empty domain, password or key is sent as null. The key is trimmed, but the
                // password is sent exactly as typed.
                await bms.SaveConnectionAsync(
                    c?.Id,
                    new ConnectionSpec(name.Text.Trim(), host.Text.Trim(), pn,
                                       domain.Text.Trim().Length == 0 ? null : domain.Text.Trim(),
                                       user.Text.Trim(),
                                       pw.Password.Length == 0 ? null : pw.Password,
                                       (string?)sec.SelectedItem ?? "any",
                                       ign.IsChecked == true, rec.IsChecked == true,
                                       dc.IsChecked == true, dp.IsChecked == true,
                                       drv.IsChecked == true,
                                       ssh ? "ssh" : "rdp",
                                       key.Text.Trim().Length == 0 ? null : key.Text.Trim()));
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                w.DialogResult = true;
            }
            catch (BmsException ex)
            {
                // A 400 status gets a hint about the required fields. Any other BmsException shows
                // its own message.
                err.Text = ex.Status == 400
                    ? "Bitte die Angaben prüfen (Name, Rechner, Benutzername)."
                    : ex.Message;
            }
        };
        // This blocks until the window closes. Closing it any way other than a successful save
        // gives false.
        return w.ShowDialog() == true;
    }

    /// <summary>
    /// Loads all profiles and groups, then shows one check box per item, pre-ticked from the
    /// connection's current assignment. Returns true once the new assignment is saved.
    /// </summary>
    public static async Task<bool> AssignAsync(Window? owner, BmsServices bms, AdminConnection cur)
    {
        try
        {
            // Both lists are fetched before any window appears. A BmsException here shows a
            // message box and returns false without opening a dialog.
            var profiles = await bms.ProfilesAsync();
            var groups = await bms.GroupsAsync();
            var w = BmsUi.Shell(owner, "Zuweisen: " + cur.Connection.Name, 480, 640);
            var p = new StackPanel { Margin = new Thickness(24, 4, 24, 16) };
            p.Children.Add(BmsUi.Label("Profile"));
            // The Tag holds the profile id that gets saved, while the caption shows the name and
            // id together.
            var pc = profiles.Select(x => new CheckBox
            {
                Content = x.Name + "  (" + x.Id + ")",
                Tag = x.Id,
                IsChecked = cur.Assignment.Profiles.Contains(x.Id),
                Margin = new Thickness(0, 2, 0, 0),
            }).ToList();
            pc.ForEach(c => p.Children.Add(c));
            // When no profiles or groups exist, a hint replaces the empty list.
            if (pc.Count == 0)
                p.Children.Add(new TextBlock
                {
                    Text = "Noch keine Profile am BMS. Profile werden beim Erstellen automatisch gemeldet.",
                    Opacity = 0.7, TextWrapping = TextWrapping.Wrap,
                });
            p.Children.Add(BmsUi.Label("Gruppen"));
            var gc = groups.Select(x => new CheckBox
            {
                Content = x, Tag = x,
                IsChecked = cur.Assignment.Groups.Contains(x),
                Margin = new Thickness(0, 2, 0, 0),
            }).ToList();
            gc.ForEach(c => p.Children.Add(c));
            if (gc.Count == 0)
                p.Children.Add(new TextBlock
                {
                    Text = "Noch keine Gruppen. Gruppen entstehen, wenn Profile Gruppen angeben.",
                    Opacity = 0.7, TextWrapping = TextWrapping.Wrap,
                });
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                       HorizontalAlignment = HorizontalAlignment.Right,
                                       Margin = new Thickness(0, 14, 0, 0) };
            var ok = new Wpf.Ui.Controls.Button { Content = "Speichern", Appearance = Wpf.Ui.Controls.ControlAppearance.Primary };
            row.Children.Add(new Wpf.Ui.Controls.Button { Content = "Abbrechen",
                                       Margin = new Thickness(0, 0, 8, 0), IsCancel = true });
            row.Children.Add(ok);
            p.Children.Add(row);
            BmsUi.Body(w, new ScrollViewer { Content = p });
            ok.Click += async (_, _) =>
            {
                try
                {
                    // Sends only the ticked tags. For example, with profiles a, b and c where only
                    // b is ticked, the profile list sent is [b], so unticked items drop out. A
                    // failed save shows a message box and keeps the dialog open for another try.
                    await bms.SetAssignmentAsync(cur.Connection.Id,
                        new Assignment(pc.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList(),
                                       gc.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList()));
                    w.DialogResult = true;
                }
                catch (BmsException ex)
                { MessageBox.Show(w, ex.Message, "BMS"); }
            };
            return w.ShowDialog() == true;
        }
        catch (BmsException ex)
        {
            MessageBox.Show(owner, ex.Message, "BMS");
            return false;
        }
    }

    /// <summary>
    /// Asks for confirmation first. Any answer but Yes returns false without contacting the BMS.
    /// </summary>
    public static async Task<bool> DeleteAsync(Window? owner, BmsServices bms, AdminConnection cur)
    {
        if (MessageBox.Show(owner,
            "Verbindung „" + cur.Connection.Name + "“ löschen? Zugewiesene Benutzer verlieren den Zugang.",
            "RDP-Verbindungen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;
        try
        {
            // Returns true only after the server call completes. A BmsException is shown in a
            // message box and gives false.
            await bms.DeleteConnectionAsync(cur.Connection.Id);
            return true;
        }
        catch (BmsException ex)
        {
            MessageBox.Show(owner, ex.Message, "BMS");
            return false;
        }
    }
}
