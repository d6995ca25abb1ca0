using System.Windows;
using System.Windows.Controls;

using Talvitix.Bms;
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>Dialog: RDP- oder SSH-Verbindung anlegen/ändern.</summary>
public static class ConnectionDialogs
{
    public static async Task<bool> EditAsync(
        Window owner, BmsServices bms, BmsServices.AdminConnection? cur, string protocol = "rdp")
    {
        // The protocol of an existing connection wins over the protocol argument, so editing
        // always reopens the dialog in the connection's own mode.
        var ssh = (cur?.Connection.Protocol ?? protocol) == "ssh";
        var c = cur?.Connection;
        var w = BmsUi.Shell(owner, (ssh ? "SSH-Verbindung " : "Verbindung ")
            + (c == null ? "hinzufügen" : "ändern"), 520, ssh ? 640 : 700);
        var p = new StackPanel { Margin = new Thickness(24, 4, 24, 16) };

        var name = AddField("Name", c?.Name, "z. B. Buchhaltungs-Server");
        var host = AddField("Rechner (Name oder Adresse)", c?.Host);
        var port = AddField("Port", (c?.Port ?? (ssh ? 22 : 3389)).ToString());
        // SSH has no domain, so a detached TextBox stands in; it stays empty and the save
        // therefore sends null for the domain.
        var domain = ssh ? new TextBox() : AddField("Domäne (optional)", c?.Domain);
        var user = AddField("Benutzername des Zielkontos", c?.Username);
        p.Children.Add(BmsUi.Label(c == null
            ? (ssh ? "Passwort (oder privaten Schlüssel unten eintragen)" : "Passwort")
            : "Passwort (leer lassen = unverändert)"));
        var pw = new PasswordBox();
        p.Children.Add(pw);
        var key = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            ToolTip = "Privater Schlüssel im PEM-Format (-----BEGIN ... PRIVATE KEY-----). "
                + "Er wird verschlüsselt auf dem BMS gespeichert und nie angezeigt." };
        if (ssh)
        {
            p.Children.Add(BmsUi.Label(c == null ? "Privater Schlüssel (PEM, optional)"
                : "Privater Schlüssel (leer lassen = unverändert)"));
            p.Children.Add(key);
        }
        // The combo box is always built so that the save can read a security value; for SSH it is
        // never shown and keeps "any" or the stored value.
        var sec = new ComboBox ( );
        foreach (var s in new [ ] { "any" , "nla" , "nla-ext" , "tls" , "rdp" })
        {
            sec.Items.Add(s);
        }
        sec.SelectedItem = c?.Security ?? "any";
        if (!ssh)
        {
            p.Children.Add(BmsUi.Label("Sicherheit"));
            p.Children.Add(sec);
        }
        // For SSH the certificate option is not shown and a detached box that is always checked is
        // passed instead.
        var ign = ssh ? new CheckBox { IsChecked = true } : AddOption(
            "Zertifikat des Zielrechners nicht prüfen (üblich bei selbstsignierten RDP-Zertifikaten)",
            c?.IgnoreCert ?? true);
        var rec = AddOption("Sitzung aufzeichnen", c?.Record ?? false);
        var dc = AddOption("Kopieren aus der Sitzung sperren", c?.DisableCopy ?? false);
        var dp = AddOption("Einfügen in die Sitzung sperren", c?.DisablePaste ?? false);
        var drv = AddOption(ssh ? "Dateiübertragung (SFTP) erlauben"
            : "Laufwerk für Dateiübertragung bereitstellen", c?.EnableDrive ?? false);

        var err = new TextBlock { Foreground = (System.Windows.Media.Brush)
            System.Windows.Application.Current.FindResource("BrandRedBrush"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0) };
        p.Children.Add(err);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var save = new Wpf.Ui.Controls.Button { Content = "Speichern", Appearance = Wpf.Ui.Controls.ControlAppearance.Primary };
        var cancel = new Wpf.Ui.Controls.Button { Content = "Abbrechen", Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true };
        row.Children.Add(cancel);
        row.Children.Add(save);
        p.Children.Add(row);
        w.Body(new ScrollViewer { Content = p });

        TextBox AddField(string label, string? v, string? hint = null)
        {
            p.Children.Add(BmsUi.Label(label));
            var t = new TextBox { Text = v ?? "", ToolTip = hint };
            p.Children.Add(t);
            return t;
        }

        CheckBox AddOption(string t, bool v)
        {
            var b = new CheckBox { Content = t, IsChecked = v, Margin = new Thickness(0, 4, 0, 0) };
            p.Children.Add(b);
            return b;
        }

        // This handler is async void, so any exception other than BmsException ends up in the
        // dispatcher's unhandled handler instead of the error text.
        async void OnSave(object _, System.Windows.RoutedEventArgs __)
        {
            // The port must parse as an integer in the TCP range 1 to 65535; "0", "70000" or an
            // empty field are rejected before any server call.
            if (!int.TryParse(port.Text, out var prt) || prt is < 1 or > 65535)
            {
                err.Text = "Ungültiger Port.";
                return;
            }
            // A new connection needs a secret: RDP needs a password, SSH accepts a password or a
            // non-blank key. When editing, both may stay empty.
            if (c == null && pw.Password.Length == 0
                && !(ssh && key.Text.Trim().Length > 0))
            {
                err.Text = ssh ? "Bitte ein Passwort oder einen privaten Schlüssel eintragen."
                    : "Bitte ein Passwort eintragen.";
                return;
            }
            try
            {
                // Empty password and blank key become null, which the edit labels present as
                // "leave unchanged". The other text fields are trimmed but sent even when empty,
                // and the server's 400 reply handles that.
                await bms.SaveConnectionAsync(c?.Id, new ConnectionSpec(name.Text.Trim(),
                    host.Text.Trim(), prt,
                    string.IsNullOrWhiteSpace(domain.Text) ? null : domain.Text.Trim(),
                    user.Text.Trim(), pw.Password.Length == 0 ? null : pw.Password,
                    (sec.SelectedItem as string) ?? "any", ign.IsChecked == true, rec.IsChecked == true,
                    dc.IsChecked == true, dp.IsChecked == true, drv.IsChecked == true,
                    protocol: ssh ? "ssh" : "rdp",
                    privateKey: key.Text.Trim().Length == 0 ? null : key.Text.Trim()));
                // Setting DialogResult closes the modal window and makes ShowDialog return true;
                // on failure the window stays open with the message.
                w.DialogResult = true;
            }
            catch (BmsException e)
            {
                // Status 400 gets a hint naming the required fields. All other failures show the
                // server's message unchanged.
                err.Text = e.Status == 400 ? "Bitte die Angaben prüfen (Name, Rechner, Benutzername)."
                    : e.Message;
            }
        }

        // The handler is attached only after the window body is built, and ShowDialog blocks until
        // the window is closed.
        save.Click += OnSave;
        return w.ShowDialog() == true;
    }

    /// <summary>Dialog: Profile und Gruppen derselben Verbindung zuweisen.</summary>
    public static async Task<bool> AssignAsync(Window owner, BmsServices bms,
        BmsServices.AdminConnection cur)
    {
        try
        {
            // Profiles and groups are loaded before the window exists, so a load failure only
            // shows a message box and returns false without opening a dialog.
            var profiles = await bms.ProfilesAsync();
            var groups = await bms.GroupsAsync();
            var w = BmsUi.Shell(owner, "Zuweisen: " + cur.Connection.Name, 480, 640);
            var p = new StackPanel { Margin = new Thickness(24, 4, 24, 16) };
            p.Children.Add(BmsUi.Label("Profile"));
            // Each box carries the profile id in Tag, and the save reads the selection back from
            // there. The name is only display text.
            var pc = profiles.Select(x => new CheckBox { Content = x.Name + "  (" + x.Id + ")", Tag = x.Id,
                IsChecked = cur.Assignment.Profiles.Contains(x.Id), Margin = new Thickness(0, 2, 0, 0) })
                .ToList();
            pc.ForEach(c => p.Children.Add(c));
            if (pc.Count == 0)
            {
                p.Children.Add(new TextBlock { Text = "Noch keine Profile am BMS. Profile werden beim "
                    + "Erstellen automatisch gemeldet.", Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            }
            p.Children.Add(BmsUi.Label("Gruppen"));
            var gc = groups.Select(x => new CheckBox { Content = x, Tag = x,
                IsChecked = cur.Assignment.Groups.Contains(x), Margin = new Thickness(0, 2, 0, 0) })
                .ToList();
            gc.ForEach(c => p.Children.Add(c));
            if (gc.Count == 0)
            {
                p.Children.Add(new TextBlock { Text = "Noch keine Gruppen. Gruppen entstehen, wenn "
                    + "Profile Gruppen angeben.", Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            }
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            var cancel = new Wpf.Ui.Controls.Button { Content = "Abbrechen", Margin = new Thickness(0, 0, 8, 0),
                IsCancel = true };
            var save = new Wpf.Ui.Controls.Button { Content = "Speichern", Appearance = Wpf.Ui.Controls.ControlAppearance.Primary };
            row.Children.Add(cancel);
            row.Children.Add(save);
            p.Children.Add(row);
            w.Body(new ScrollViewer { Content = p });
            save.Click += async (_, _) =>
            {
                try
                {
                    // The checked boxes are sent as the complete new assignment, so unchecking a
                    // box removes that profile or group.
                    await bms.SetAssignmentAsync(cur.Connection.Id, new Assignment(
                        pc.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList(),
                        gc.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList()));
                    w.DialogResult = true;
                }
                catch (BmsException ex)
                {
                    MessageBox.Show(w, ex.Message, "BMS");
                }
            };
            return w.ShowDialog() == true;
        }
        catch (BmsException ex)
        {
            MessageBox.Show(owner, ex.Message, "BMS");
            return false;
        }
    }

    /// <summary>Verbindung löschen, sofern gewünscht bestätigt.</summary>
    public static async Task<bool> DeleteAsync(Window owner, BmsServices bms,
        BmsServices.AdminConnection cur)
    {
        // Only an explicit Yes deletes; No or closing the box returns false without a server call.
        if (MessageBox.Show(owner, "Verbindung „" + cur.Connection.Name + "“ löschen? Zugewiesene "
            + "Benutzer verlieren den Zugang.", "RDP-Verbindungen",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return false;
        }
        try
        {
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
