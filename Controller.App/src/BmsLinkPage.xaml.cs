/*
 * Pairs this computer with a BMS server using a connection code, then shows the link details, the
 * sign-in features and the module store. The link state is read again from the static BmsLinkStore
 * on each refresh and click rather than kept in fields. Refresh switches between the pairing card
 * and the linked card. Once the page is loaded, or after a successful pairing, the page checks the
 * connection and then loads the auth policy and credentials. Server errors arrive as BmsException
 * and are shown either in the message line through Say or in UploadText for the store section.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Talvitix.Bms;
using Talvitix.Suite.Core;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Page = System.Windows.Controls.Page;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace Controller.App;

/// <summary>
/// Der BMS-Server-Link: Kopplung per Verbindungscode, Prüfung der Verbindung,
/// Anmelde-Merkmale (Windows Hello/YubiKey) und der Modulspeicher des BMS.
/// </summary>
public partial class BmsLinkPage : Page
{
  /// <summary>
  /// Store and services are static, so every instance of this page shares them; they are built the
  /// first time the type is used.
  /// </summary>
  static readonly BmsLinkStore Store = new(new SuitePaths());
  /// <summary>
  /// App.Vm must already be set up before this type is first touched, because its gate is read
  /// here.
  /// </summary>
  static readonly BmsServices Svc = new(Store, App.Vm.Service.Gate);

  /// <summary>
  /// Owner handle for the WebAuthn system dialogs; it is only valid while the page sits in a
  /// window, otherwise GetWindow yields null.
  /// </summary>
  private nint Hwnd => new WindowInteropHelper(Window.GetWindow(this)!).Handle;

  public BmsLinkPage()
  {
    InitializeComponent();
    Refresh();
    // The checks run only for an existing pairing and in a fixed order: connection, auth, then
    // upload limit.
    Loaded += async (_, _) =>
    {
      if (Store.Load().IsPaired)
      {
        await CheckAsync();
        await LoadAuthAsync();
        await LoadLimitAsync();
      }
    };
  }

  void Refresh()
  {
    var s = Store.Load();
    // The pairing card and the linked card are always opposite, so exactly one of them is visible.
    PairCard.Visibility = s.IsPaired ? Visibility.Collapsed : Visibility.Visible;
    LinkedCard.Visibility = s.IsPaired ? Visibility.Visible : Visibility.Collapsed;
    // The server details below are filled in only for a paired link.
    if (!s.IsPaired) return;
    WebAdminBtn.Visibility = App.Vm.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
    ServerTitle.Text = s.ServerName;
    AuthCard.Visibility = Visibility.Visible;
    StoreCard.Visibility = App.Vm.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
    // Shows the first 32 characters of the fingerprint in eight groups of four, for example
    // "AB12CD34…" becomes "AB12 CD34 …"; a shorter fingerprint makes Substring throw.
    var fp = string.Join(" ", Enumerable.Range(0, 8).Select(i => s.Fingerprint.Substring(i * 4, 4)));
    // The last-check line is added only once LastOk has a value.
    Details.Text = $"Adresse: {s.Url}\nGerät-ID: {s.ClientId}\n"
                 + $"Zertifikat (SHA-256, Anfang): {fp} …\nGekoppelt: {s.Paired:g}"
                 + (s.LastOk is null ? "" : $"\nLetzte erfolgreiche Prüfung: {s.LastOk:g}");
  }

  // Der BMS-Verwaltungsbereich: die /admin-Seite des gekoppelten Servers in einem eigenen
  // Fenster, mit dem Zertifikats-Fingerabdruck des Servers.
  void WebAdmin_Click(object sender, RoutedEventArgs e)
  {
    var s = Store.Load();
    if (!s.IsPaired) return;
    new RdpWindow(Window.GetWindow(this), s.Url.TrimEnd('/') + "/admin", s.Fingerprint, "BMS Verwaltung").Show();
  }

  void Say(string text, bool error = false)
  {
    Message.Text = text;
    // The brush comes from resources by key; Say("") is used to clear the line.
    Message.Foreground = (Brush)FindResource(error ? "BrandRedBrush" : "TextFillColorSecondaryBrush");
  }

  async void Pair_Click(object sender, RoutedEventArgs e)
  {
    // A blank code is rejected here without asking the server.
    if (string.IsNullOrWhiteSpace(CodeBox.Text)) { Say("Bitte den Verbindungscode einfügen.", true); return; }
    // The button stays disabled until the finally block, so a second click cannot send the same
    // code again while the first request is running.
    PairBtn.IsEnabled = false; Busy.Visibility = Visibility.Visible; Say("");
    try
    {
      // Only ArgumentException and BmsException are shown to the user; any other exception escapes
      // the async void handler.
      await Store.PairAsync(CodeBox.Text);
      CodeBox.Text = "";
      // Refresh comes before the check, so the linked card is already visible while the status
      // badge updates.
      Refresh();
      Say("Verbunden. Der Code ist damit verbraucht.");
      await CheckAsync();
      await LoadAuthAsync();
    }
    catch (ArgumentException ex) { Say(ex.Message, true); }
    catch (BmsException ex) { Say(ex.Message, true); }
    finally { PairBtn.IsEnabled = true; Busy.Visibility = Visibility.Collapsed; }
  }

  async void Check_Click(object sender, RoutedEventArgs e) => await CheckAsync();

  /// <summary>
  /// The badge shows a pending state first and is then overwritten by either the success branch or
  /// the error branch.
  /// </summary>
  async Task CheckAsync()
  {
    StatusBadge.Content = "Prüfe …";
    StatusBadge.Appearance = ControlAppearance.Secondary;
    try
    {
      var me = await Store.CheckAsync();
      StatusBadge.Content = "Verbunden";
      StatusBadge.Appearance = ControlAppearance.Success;
      // Reloads the stored link so the details are drawn again after the check.
      Refresh();
      Say($"Angemeldet als „{me.Name}“.");
    }
    catch (BmsException ex)
    {
      // Status 401 is shown as rejected; any other BmsException is shown as unreachable.
      StatusBadge.Content = ex.Status == 401 ? "Abgelehnt" : "Nicht erreichbar";
      StatusBadge.Appearance = ControlAppearance.Danger;
      Say(ex.Message, true);
    }
  }

  void Unpair_Click(object sender, RoutedEventArgs e)
  {
    // Only Yes continues; closing the box or choosing No leaves the pairing unchanged.
    if (MessageBox.Show(
          "Die Kopplung mit dem BMS auf diesem Rechner entfernen?\n\n"
        + "Auf dem Server bleibt das Gerät eingetragen; dort sperren Sie es mit „bms revoke <Gerät-ID>“. "
        + "Zum erneuten Verbinden brauchen Sie einen neuen Code.",
          "BMS Link", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
    // Removes only the local pairing; Refresh then brings back the pairing card.
    Store.Clear();
    StatusBadge.Content = "";
    Say("");
    Refresh();
  }

  /// <summary>Die Richtlinie des eigenen Gerätes und dessen Sicherheitsmerkmale holen.</summary>
  async Task LoadAuthAsync()
  {
    try
    {
      // The two requests run one after the other; if either fails, the previous policy text and
      // list stay as they were.
      var st = await Svc.AuthStatusAsync();
      var creds = await Svc.CredentialsAsync();
      // Any method value not listed falls through to "keine".
      var policy = st.Policy.Method switch
      {
        "hello" => "Windows Hello",
        "yubikey" => "YubiKey",
        "any" => "Windows Hello oder YubiKey",
        _ => "keine",
      };
      // "none" gets the voluntary-setup text; every other method also shows whether it is required
      // and whether the Fresh flag is set.
      AuthPolicyText.Text = st.Policy.Method == "none"
        ? "Ihr Profil verlangt keine zusätzliche Anmeldung. Sie können Windows Hello "
          + "oder einen YubiKey freiwillig einrichten."
        : $"Ihr Profil verlangt: {policy}"
          + (st.Policy.Required ? " (verpflichtend: ohne Bestätigung gibt der BMS keine Sitzungen frei)" : "")
          + $". Status: {(st.Fresh ? "bestätigt" : "nicht bestätigt")}.";
      // Each entry carries the credential Id next to its label; RemoveCred_Click later reads a
      // string id from the clicked button's Tag.
      CredList.ItemsSource = creds.Select(c => new
      {
        c.Id,
        Label = $"{c.Name} · {(c.Attachment == "platform" ? "Windows Hello" : "Sicherheitsschlüssel")}"
               + $" · seit {c.Created.ToLocalTime():d}",
      }).ToList();
    }
    catch (BmsException ex) { Say(ex.Message, true); }
  }

  async Task RegisterAsync(bool platform)
  {
    // Availability is checked before any server call, so an unsupported system never starts a
    // registration.
    if (!WebAuthnNative.IsAvailable())
    {
      Say("Diese Windows-Version unterstützt Windows Hello/Sicherheitsschlüssel über die "
        + "WebAuthn-Schnittstelle nicht (ab Windows 10, Version 1903).", true);
      return;
    }
    try
    {
      var name = platform ? "Windows Hello" : "YubiKey";
      // The platform flag picks Windows Hello or a security key; the name is fixed by that choice.
      await Svc.RegisterAsync(platform, name, Hwnd);
      Say("Eingerichtet.");
      await LoadAuthAsync();
    }
    catch (BmsException ex) { Say(ex.Message, true); }
    catch (WebAuthnException ex) { Say(ex.Message, true); }
  }

  async void AddHello_Click(object sender, RoutedEventArgs e) => await RegisterAsync(true);

  async void AddKey_Click(object sender, RoutedEventArgs e) => await RegisterAsync(false);

  async void Confirm_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      await Svc.ConfirmAsync(Hwnd);
      Say("Bestätigt. Gilt für 5 Minuten.");
      // Reloading makes the status text show the new confirmation state.
      await LoadAuthAsync();
    }
    catch (BmsException ex) { Say(ex.Message, true); }
    catch (WebAuthnException ex) { Say(ex.Message, true); }
  }

  async void RemoveCred_Click(object sender, RoutedEventArgs e)
  {
    // Clicks from anything other than a wpf-ui Button with a string Tag are ignored.
    if (sender is not Button { Tag: string id }) return;
    if (MessageBox.Show("Dieses Sicherheitsmerkmal entfernen?", "BMS Link",
          System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
    try { await Svc.RemoveCredentialAsync(id); await LoadAuthAsync(); }
    catch (BmsException ex) { Say(ex.Message, true); }
  }

  // ----- Modulspeicher-Bereich -----

  /// <summary>Die Upload-Obergrenze des Servers holen.</summary>
  async Task LoadLimitAsync()
  {
    // Non-admins skip this request; Refresh also hides the store card for them.
    if (!App.Vm.IsAdmin) return;
    try { LimitBox.Text = (await Svc.StoreLimitAsync()).ToString(); }
    catch (BmsException ex) { UploadText.Text = ex.Message; }
  }

  async void Limit_Click(object sender, RoutedEventArgs e)
  {
    // Accepts whole megabytes from 1 to 4096; "0", "5000" or "abc" are rejected before the server
    // is called.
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

  /// <summary>Dateiauswahl und Upload in den Modulspeicher: die Datei liegt danach
  /// unter pakete/&lt;Name&gt; bereit (Größe und Prüfsumme vom Server bestätigt).</summary>
  async void Upload_Click(object sender, RoutedEventArgs e)
  {
    var dlg = new OpenFileDialog
    {
      Title = "Datei für den Modulspeicher wählen",
      Filter = "Pakete und Installer|*.zip;*.exe;*.msi;*.msix;*.appx;*.ps1;*.bat;*.cmd;*.json|Alle Dateien|*.*",
    };
    if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
    // Only the file name is kept, so the server path is always pakete/<name>, and files with the
    // same name map to the same path.
    var name = Path.GetFileName(dlg.FileName);
    UploadBar.Value = 0;
    UploadBar.Visibility = Visibility.Visible;
    UploadText.Text = $"Lade „{name}“ hoch …";
    try
    {
      // The Progress is created on the UI thread, so its callbacks update the bar there; p is used
      // as it comes in.
      await Svc.UploadToStoreAsync("pakete/" + name, dlg.FileName,
        new Progress<double>(p => UploadBar.Value = p));
      UploadText.Text = $"„{name}“ liegt jetzt im Modulspeicher des BMS (pakete/{name}), "
                      + "Größe und Prüfsumme sind bestätigt.";
    }
    catch (BmsException ex) { UploadText.Text = ex.Message; }
    catch (IOException ex) { UploadText.Text = "Datei nicht lesbar: " + ex.Message; }
    finally { UploadBar.Visibility = Visibility.Collapsed; }
  }

  /// <summary>Neue App einbinden über die Installer-Metadaten: der Administrator wählt
  /// eine EXE/MSI oder einen Ordner (jede .exe/.msi darin) — für jede Datei kommt der
  /// Metadaten-Dialog, danach stellt das BMS die App als Modul bereit.</summary>
  async void Installer_Click(object sender, RoutedEventArgs e)
  {
    // The menu item's Tag picks the mode: "folder", "msi", or the EXE picker for any other value.
    var kind = (string)((MenuItem)sender).Tag;
    var files = new List<string>();
    if (kind == "folder")
    {
      var dlg = new OpenFolderDialog { Title = "Ordner mit .exe- und .msi-Installern wählen" };
      if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
      // Only the folder's top level is searched, without subfolders; matches are sorted by path,
      // so the upload order is fixed.
      files.AddRange(Directory.EnumerateFiles(dlg.FolderName)
        .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    || f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        .OrderBy(f => f));
      if (files.Count == 0)
      {
        UploadText.Text = "Im Ordner liegen keine .exe- oder .msi-Dateien.";
        return;
      }
    }
    else
    {
      var dlg = new OpenFileDialog
      {
        Title = kind == "msi" ? "MSI-Paket wählen" : "EXE-Installer wählen",
        Filter = kind == "msi" ? "MSI-Pakete|*.msi" : "Installer|*.exe",
      };
      if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
      files.Add(dlg.FileName);
    }
    var done = 0;
    UploadBar.Visibility = Visibility.Visible;
    foreach (var file in files)
    {
      UploadBar.Value = 0;
      // The counter is increased before it is shown, so the first file of five reads "(1/5)".
      UploadText.Text = $"Bereite „{Path.GetFileName(file)}“ vor ({++done}/{files.Count}) …";
      // Any of the caught errors ends the loop, so later files are skipped and the error text
      // stays on screen.
      try
      {
        var app = await Svc.PublishInstallerAsync(file,
          existing => {
            // The metadata dialog is modal for each file; the values already read from the
            // installer are passed in.
            var dlgMeta = new InstallerPublishDialog(Window.GetWindow(this), existing);
            return dlgMeta.ShowDialog() == true ? dlgMeta.Result : null;
          },
          new Progress<double>(p => UploadBar.Value = p));
        UploadText.Text = $"„{app.Name} {app.Version}“ ist als Modul im BMS bereitgestellt."
                        + " Gekoppelte Controller sehen es unter Module (Quelle „BMS Software“).";
        // After each successful publish, the BMS source is ensured and the custom module list is
        // reloaded.
        App.Sw.Stores.EnsureBmsSource();
        await App.Vm.LoadCustomAsync();
      }
      catch (BmsException ex) { UploadText.Text = ex.Message; break; }
      catch (IOException ex) { UploadText.Text = "Datei nicht lesbar: " + ex.Message; break; }
      catch (SoftwareException ex) { UploadText.Text = ex.Message; break; }
    }
    // Also runs after a break, so the bar never stays visible.
    UploadBar.Visibility = Visibility.Collapsed;
  }

  /// <summary>Öffnet das Auswahlmenü des Knopfes „Installer einstellen“ (Datei oder Ordner).</summary>
  void InstallerMenu_Click(object sender, RoutedEventArgs e)
  {
    // The placement target is set before opening, so the menu appears at the button.
    InstallerBtn.ContextMenu!.PlacementTarget = InstallerBtn;
    InstallerBtn.ContextMenu.IsOpen = true;
  }

}
