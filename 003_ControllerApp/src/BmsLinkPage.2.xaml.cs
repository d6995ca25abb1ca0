using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talvitix.Bms;
using Talvitix.Suite.Core;
using Microsoft.Win32;

namespace Controller.App;

/// <summary>
/// „BMS Link“ im Menü der Suite. Koppeln übergibt den eingefügten Verbindungscode; danach zeigt die
/// Seite den Verbindungsstatus, die Anmeldemerkmale und (für Administratoren) den Modulspeicher.
/// </summary>
public partial class BmsLinkPage : Page
{
    /// <summary>
    /// Static, so every instance of the page shares one store and one service object. Any state
    /// they hold outlives a single page.
    /// </summary>
    private static readonly BmsLinkStore Store = new(new SuitePaths(null, null, null));
    private static readonly BmsServices Svc = new(Store);

    public BmsLinkPage()
    {
        InitializeComponent();
        Refresh();
        // Frisch geöffnet soll auch geprüft werden, ob der BMS erreichbar ist.
        Loaded += async (_, _) =>
        {
            // Only a paired link has a server to check. Unpaired, the page just shows the pair
            // card.
            if (Store.Load().IsPaired)
            {
                await CheckAsync();
                await LoadAuthAsync();
                await LoadLimitAsync();
            }
        };
    }

    /// <summary>
    /// Needs the page to be hosted in a window. Read it only after the page is loaded, when
    /// WebAuthn calls need an owner handle.
    /// </summary>
    private IntPtr Hwnd => new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle;

    private void Refresh()
    {
        var s = Store.Load();
        var paired = s.IsPaired;
        PairCard.Visibility = paired ? Visibility.Collapsed : Visibility.Visible;
        LinkedCard.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;
        if (!paired) return;
        ServerTitle.Text = s.ServerName;
        AuthCard.Visibility = Visibility.Visible;
        // The module store is for administrators only. LoadLimitAsync repeats this check, so a
        // non-admin never queries the limit.
        StoreCard.Visibility = App.Vm.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Shows only the first 32 characters of the fingerprint, as eight groups of four:
        // "0123456789abcdef…" becomes "0123 4567 89ab cdef …". Substring throws if the stored
        // fingerprint is shorter than 32 characters.
        var fp = string.Join(" ", Enumerable.Range(0, 8).Select(i => s.Fingerprint.Substring(i * 4, 4)));
        Details.Text = $"Adresse: {s.Url}\nGerät-ID: {s.ClientId}\nZertifikat (SHA-256, Anfang): {fp} …\nGekoppelt: {s.Paired:g}"
            + (s.LastOk is { } ok ? $"\nLetzte erfolgreiche Prüfung: {ok:g}" : "");
    }

    private void Say(string text, bool error = false)
    {
        Message.Text = text;
        Message.Foreground = (Brush)FindResource(error ? "BrandRedBrush" : "TextFillColorSecondaryBrush");
    }

    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CodeBox.Text))
        {
            Say("Bitte den Verbindungscode einfügen.", error: true);
            return;
        }
        PairBtn.IsEnabled = false;
        Busy.Visibility = Visibility.Visible;
        Say("");
        try
        {
            // The code is cleared only after pairing succeeds. On failure the user can correct the
            // code and retry it.
            await Store.PairAsync(CodeBox.Text);
            CodeBox.Text = "";
            // Refresh must run before CheckAsync so that the linked card with the status badge is
            // visible first.
            Refresh();
            Say("Verbunden. Der Code ist damit verbraucht.");
            await CheckAsync();
            await LoadAuthAsync();
        }
        catch (ArgumentException ex) { Say(ex.Message, error: true); }
        catch (BmsException ex) { Say(ex.Message, error: true); }
        finally
        {
            PairBtn.IsEnabled = true;
            Busy.Visibility = Visibility.Collapsed;
        }
    }

    private async void Check_Click(object sender, RoutedEventArgs e) => await CheckAsync();

    private async Task CheckAsync()
    {
        StatusBadge.Content = "Prüfe …";
        StatusBadge.Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary;
        try
        {
            var me = await Store.CheckAsync();
            StatusBadge.Content = "Verbunden";
            StatusBadge.Appearance = Wpf.Ui.Controls.ControlAppearance.Success;
            // Re-reads the store after a successful check, so the details show its current values.
            Refresh();
            Say("Angemeldet als „" + me.Name + "“.");
        }
        catch (BmsException ex)
        {
            // Only 401 counts as a rejection. Every other status or failure is shown as
            // unreachable.
            StatusBadge.Content = ex.Status == 401 ? "Abgelehnt" : "Nicht erreichbar";
            StatusBadge.Appearance = Wpf.Ui.Controls.ControlAppearance.Danger;
            Say(ex.Message, error: true);
        }
    }

    private void Unpair_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Die Kopplung mit dem BMS auf diesem Rechner entfernen?\n\nAuf dem Server bleibt das Gerät eingetragen; dort sperren Sie es mit „bms revoke <Gerät-ID>“. Zum erneuten Verbinden brauchen Sie einen neuen Code.",
                "BMS Link", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Removes only the local pairing. The server entry stays, as the prompt says.
        Store.Clear();
        StatusBadge.Content = "";
        Say("");
        Refresh();
    }

    private async Task LoadAuthAsync()
    {
        try
        {
            var status = await Svc.AuthStatusAsync();
            var creds = await Svc.CredentialsAsync();
            // An unknown method falls back to "keine" here. The text below still treats it as
            // required, because only exactly "none" takes the optional branch.
            var method = status.Policy.Method switch
            {
                "hello" => "Windows Hello",
                "yubikey" => "YubiKey",
                "any" => "Windows Hello oder YubiKey",
                _ => "keine",
            };
            AuthPolicyText.Text = status.Policy.Method == "none"
                ? "Ihr Profil verlangt keine zusätzliche Anmeldung. Sie können Windows Hello oder einen YubiKey freiwillig einrichten."
                : $"Ihr Profil verlangt: {method}{(status.Policy.Required ? " (verpflichtend: ohne Bestätigung gibt der BMS keine Sitzungen frei)" : "")}. Status: {(status.Fresh ? "bestätigt" : "nicht bestätigt")}.";
            // Id is passed on to the remove button's Tag. RemoveCred_Click ignores the click
            // unless Id is a string.
            CredList.ItemsSource = creds.Select(c => new
            {
                c.Id,
                Text = $"{c.Name} · {(c.Attachment == "platform" ? "Windows Hello" : "Sicherheitsschlüssel")} · seit {c.Created.ToLocalTime():d}",
            }).ToList();
        }
        catch (BmsException ex) { Say(ex.Message, error: true); }
    }

    private async Task RegisterAsync(bool platform)
    {
        if (!WebAuthnNative.IsAvailable())
        {
            Say("Diese Windows-Version unterstützt Windows Hello/Sicherheitsschlüssel über die WebAuthn-Schnittstelle nicht (ab Windows 10, Version 1903).", error: true);
            return;
        }
        try
        {
            var name = platform ? "Windows Hello" : "YubiKey";
            await Svc.RegisterAsync(platform, name, Hwnd);
            Say("Eingerichtet.");
            await LoadAuthAsync();
        }
        catch (BmsException ex) { Say(ex.Message, error: true); }
        catch (WebAuthnException ex) { Say(ex.Message, error: true); }
    }

    private async void AddHello_Click(object sender, RoutedEventArgs e) => await RegisterAsync(platform: true);
    private async void AddKey_Click(object sender, RoutedEventArgs e) => await RegisterAsync(platform: false);

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Svc.ConfirmAsync(Hwnd);
            Say("Bestätigt. Gilt für 5 Minuten.");
            await LoadAuthAsync();
        }
        catch (BmsException ex) { Say(ex.Message, error: true); }
        catch (WebAuthnException ex) { Say(ex.Message, error: true); }
    }

    private async void RemoveCred_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders without a string Tag, so a missing Id does nothing.
        if (sender is not FrameworkElement fe || fe.Tag is not string id) return;
        if (MessageBox.Show("Dieses Sicherheitsmerkmal entfernen?", "BMS Link",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await Svc.RemoveCredentialAsync(id);
            await LoadAuthAsync();
        }
        catch (BmsException ex) { Say(ex.Message, error: true); }
    }

    /// <summary>
    /// Upload-Grenze des Modulspeichers in MB - nur für Administratoren.
    /// </summary>
    private async Task LoadLimitAsync()
    {
        if (!App.Vm.IsAdmin) return;
        try { LimitBox.Text = (await Svc.StoreLimitAsync()).ToString(); }
        catch (BmsException ex) { UploadText.Text = ex.Message; }
    }

    private async void Limit_Click(object sender, RoutedEventArgs e)
    {
        // The limit must be a whole number of MB from 1 to 4096. Anything else stops here without
        // calling the server.
        if (!int.TryParse(LimitBox.Text, out var mb) || mb is < 1 or > 4096)
        {
            UploadText.Text = "Bitte eine Zahl zwischen 1 und 4096 eintragen.";
            return;
        }
        try
        {
            await Svc.SetStoreLimitAsync(mb);
            UploadText.Text = $"Upload-Grenze auf {mb} MB gesetzt.";
        }
        catch (BmsException ex) { UploadText.Text = ex.Message; }
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Datei für den Modulspeicher wählen",
            Filter = "Pakete und Installer|*.zip;*.exe;*.msi;*.msix;*.appx;*.ps1;*.bat;*.cmd;*.json|Alle Dateien|*.*",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        var name = System.IO.Path.GetFileName(dlg.FileName);
        UploadBar.Value = 0;
        UploadBar.Visibility = Visibility.Visible;
        UploadText.Text = $"Lade „{name}“ hoch …";
        try
        {
            // Files always land under "pakete/" with their local file name. The progress values
            // are 0 to 1, which matches the bar's Maximum of 1.
            await Svc.UploadToStoreAsync("pakete/" + name, dlg.FileName,
                new Progress<double>(p => UploadBar.Value = p));
            UploadText.Text = $"„{name}“ liegt jetzt im Modulspeicher des BMS (pakete/{name}), Größe und Prüfsumme sind bestätigt.";
        }
        catch (BmsException ex) { UploadText.Text = ex.Message; }
        catch (System.IO.IOException ex) { UploadText.Text = "Datei nicht lesbar: " + ex.Message; }
        finally { UploadBar.Visibility = Visibility.Collapsed; }
    }
}
