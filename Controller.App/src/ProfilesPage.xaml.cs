/*
 * Code-behind for the page that lists saved profile drafts and templates through a view model,
 * which is reloaded when the page loads and after each save or delete. Creating, deriving from a
 * template, starting from this machine and editing all go through Edit. Edit opens the designer
 * and then either saves a template copy, or bumps the revision, saves the draft and, for the
 * Create action, exports it. ExportAsync checks the license, gathers the domain-join and export
 * passwords, writes the file, reports it to a paired BMS and shows the result. Import delegates to
 * ProfileImportFlow and restarts the app when a profile was applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Talvitix.Suite.Core;

namespace Controller.App
{
    public partial class ProfilesPage : Page
    {
        /// <summary>
        /// The view model is built once per page from App.Pr and serves as the DataContext.
        /// </summary>
        private readonly ProfilesViewModel _vm = new(App.Pr);

        public ProfilesPage()
        {
            // DataContext is set before InitializeComponent, so the bindings created there already
            // see the view model.
            DataContext = _vm;
            InitializeComponent();
            // Loaded can fire again when the page is shown again, and each time the list is
            // reloaded from storage.
            Loaded += (_, _) => _vm.Reload();
        }

        private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only the Control bit is tested, so Ctrl+Shift+F also focuses the search box.
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape clears the filter text rather than moving focus.
                _vm.SearchText = "";
                e.Handled = true;
            }
        }

        private async void New_Click(object sender, RoutedEventArgs e)
        {
            // New drafts start with an empty name and the role "windows". isNew keeps Edit from
            // bumping the revision on save.
            await Edit(new ProfileDraft { Name = "", Role = "windows" }, isNew: true);
        }

        private async void NewTemplate_Click(object sender, RoutedEventArgs e)
        {
            await Edit(new ProfileDraft { Name = "", IsTemplate = true, Role = "windows" }, isNew: true);
        }

        private async void NewFromMachine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The draft from FromThisMachineAsync opens in the designer as new. The listed
                // exception types from either call are shown as warnings, and other exceptions
                // leave this async void handler unhandled.
                var d = await App.Pr.FromThisMachineAsync("Neues Profil");
                await Edit(d, isNew: true);
            }
            catch (Exception ex) when (ex is ProfileException or AccessDeniedException or SoftwareException or IOException)
            {
                Warn(ex.Message);
            }
        }

        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its ProfileItemVm in Tag. A sender without one is ignored.
            if ((sender as FrameworkElement)?.Tag is ProfileItemVm vm)
            {
                await Edit(vm.Draft, isNew: false);
            }
        }

        private static string MaskFeed(string feed)
        {
            // Zugangsdaten in der Feed-URL niemals anzeigen.
            return Uri.TryCreate(feed, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.UserInfo)
                ? $"{uri.Scheme}://{uri.Host}/ (mit Zugangsdaten)" : feed;
        }


        /// <summary>
        /// Gathers what the designer needs (existing profiles, stores, modules, workspace, the
        /// masked feed, and templates other than this draft) and acts on the designer's Action once
        /// the dialog is accepted.
        /// </summary>
        private async Task Edit(ProfileDraft draft, bool isNew)
        {
            var svc = App.Vm.Service;
            var store = App.Sw.Stores;
            var apps = (await App.Sw.LoadAsync()).Modules;
            // The starting revision is kept so that a save which leaves it untouched can be bumped
            // below.
            var oldRevision = draft.Revision;
            var window = new ProfileDesignerWindow(draft,
                svc.List(), store.Load(), apps, svc.Workspace.Load(),
                string.IsNullOrWhiteSpace(svc.Settings.FeedLocation) ? "nicht gesetzt" : MaskFeed(svc.Settings.FeedLocation),
                App.Pr, App.LicenseServer, App.Pr.Drafts().Where(t => t.IsTemplate && t.Id != draft.Id).ToList())
            {
                Owner = Window.GetWindow(this)
            };
            if (window.ShowDialog() != true)
            {
                return;
            }
            // Result is dereferenced without a check once ShowDialog returns true.
            var result = window.Result!;
            // Saving as a template builds a separate draft. Its lists and the inner value
            // dictionaries are new copies, so the template does not share those collections with
            // the result. The revision is not carried over.
            if (window.Action == DesignerAction.SaveAsTemplate)
            {
                var tpl = new ProfileDraft
                {
                    Name = result.Name + " (Vorlage)",
                    Description = result.Description,
                    IsTemplate = true,
                    IncludeFeed = result.IncludeFeed,
                    Role = result.Role,
                    AllowUnsignedInstallers = result.AllowUnsignedInstallers,
                    PinVersions = result.PinVersions,
                    ModuleIds = result.ModuleIds.ToList(),
                    OptionalModuleIds = result.OptionalModuleIds.ToList(),
                    StoreIds = result.StoreIds.ToList(),
                    CustomApps = result.CustomApps.ToList(),
                    OptionalApps = result.OptionalApps.ToList(),
                    ResourceIds = result.ResourceIds.ToList(),
                    ModuleValues = result.ModuleValues.ToDictionary(
                                        k => k.Key,
                                        k => new Dictionary<string, string>(k.Value)),
                    AppValues = result.AppValues.ToDictionary(
                                   k => k.Key,
                                   k => new Dictionary<string, string>(k.Value))
                };

                try
                {
                    // The list is reloaded so the new template appears there.
                    App.Pr.SaveDraft(tpl);
                    _vm.Reload();
                    Info($"Vorlage „{tpl.Name}“ gespeichert. Sie erscheint in der Liste und im Profil-Designer unter „Vorlage übernehmen“.");
                }
                catch (Exception ex) when (ex is ProfileException or AccessDeniedException)
                {
                    Warn(ex.Message);
                }
                // In the template branch, the edited result itself is neither saved nor exported.
                return;
            }

            // Revision wird hochgezählt, sobald ein bestehendes Profil gespeichert wird.
            if (!isNew && result.Revision == oldRevision)
            {
                // For example, an existing draft at revision 3 that the designer left at 3 is
                // saved as 4. If the designer had already changed the revision, that value is
                // kept.
                result.Revision++;
            }
            try
            {
                // A failed save returns before the reload and before any export.
                App.Pr.SaveDraft(result);
            }
            catch (Exception ex) when (ex is ProfileException or AccessDeniedException)
            {
                Warn(ex.Message);
                return;
            }
            _vm.Reload();

            // Only the Create action goes on to export the draft that was just saved.
            if (window.Action == DesignerAction.Create)
            {
                await ExportAsync(result);
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).Tag is not ProfileItemVm vm)
            {
                return;
            }

            if (MessageBox.Show($"Profil „{vm.Title}“ löschen? Bereits exportierte Dateien bleiben unverändert.", "Profile",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                App.Pr.DeleteDraft(vm.Draft.Id);
            }
            catch (AccessDeniedException ex)
            {
                Warn(ex.Message);
            }
            // The list is reloaded even after an AccessDeniedException, so it always shows the
            // stored state.
            _vm.Reload();
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not ProfileItemVm vm)
            {
                return;
            }

            // For a template, the row's action opens a new profile in the designer instead of
            // exporting. The template itself is never exported here.
            if (vm.Draft.IsTemplate)
            {
                // Aus der Vorlage wird ein Profil: neuer Entwurf mit vorgewählten Bausteinen.
                var derived = new ProfileDraft
                {
                    Name = "",
                    Description = vm.Draft.Description,
                    IncludeFeed = vm.Draft.IncludeFeed,
                    Role = vm.Draft.Role,
                    AllowUnsignedInstallers = vm.Draft.AllowUnsignedInstallers,
                    PinVersions = vm.Draft.PinVersions,
                    ModuleIds = vm.Draft.ModuleIds.ToList(),
                    OptionalModuleIds = vm.Draft.OptionalModuleIds.ToList(),
                    StoreIds = vm.Draft.StoreIds.ToList(),
                    CustomApps = vm.Draft.CustomApps.ToList(),
                    OptionalApps = vm.Draft.OptionalApps.ToList(),
                    ResourceIds = vm.Draft.ResourceIds.ToList(),
                    ModuleValues = vm.Draft.ModuleValues.ToDictionary(
                                        k => k.Key,
                                        k => new Dictionary<string, string>(k.Value)),
                    AppValues = vm.Draft.AppValues.ToDictionary(
                                   k => k.Key,
                                   k => new Dictionary<string, string>(k.Value))
                };
                // The derived draft is saved, and possibly exported, only if the designer is
                // accepted.
                await Edit(derived, isNew: true);
                return;
            }

            await ExportAsync(vm.Draft);
        }

        private async Task ExportAsync(ProfileDraft d)
        {
            try
            {
                // The license check comes first. A failed result stops the export and shows its
                // message.
                var lic = await App.Pr.VerifyLicenseAsync(d, App.LicenseServer);
                if (!lic.Ok)
                {
                    Warn($"Das Profil kann nicht erstellt werden:\n{lic.Message}");
                    return;
                }
                // A domain join with no join password on the draft asks for one. It is set on the
                // in-memory draft, and cancelling aborts the whole export.
                if (d.JoinDomain && string.IsNullOrEmpty(d.JoinPassword))
                {
                    var joinDlg = new PasswordDialog("Passwort des Beitrittskontos",
                        $"Für den Domänenbeitritt von {d.User.Domain} wird das Passwort von {d.JoinUser} gebraucht. Es wird nicht gespeichert, sondern verschlüsselt ins Profil geschrieben.")
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (joinDlg.ShowDialog() != true)
                    {
                        return;
                    }
                    // A null password from the dialog is stored as an empty string.
                    d.JoinPassword = joinDlg.Password ?? "";
                }

                // Ein Profil mit Zugangsdaten muss verschlüsselt werden.
                var hasSecrets = App.Pr.Build(d).ContainsSecrets;
                string? password;
                if (hasSecrets)
                {
                    var pwd = new PasswordDialog("Profil schützen",
                        "Das Profil enthält Zugangsdaten und wird verschlüsselt. Bitte ein Passwort festlegen (mindestens 12 Zeichen). Es wird für den Import gebraucht.",
                        confirm: true)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    // Cancelling either password dialog ends the export before any file is
                    // written.
                    if (pwd.ShowDialog() != true)
                    {
                        return;
                    }
                    password = pwd.Password;
                }
                else
                {
                    var pwd = new PasswordDialog("Profil schützen (optional)",
                        "Das Profil enthält keine Zugangsdaten. Mit einem Passwort lässt es sich trotzdem verschlüsseln. Leer lassen = nicht verschlüsselt.",
                        confirm: false, optional: true)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (pwd.ShowDialog() != true)
                    {
                        return;
                    }
                    password = pwd.Password;
                    // On the optional path, a null password means no encryption. A non-null
                    // password shorter than MinPasswordLength is refused, and the export stops.
                    if (password is not null && password.Length < ProfileCodec.MinPasswordLength)
                    {
                        Warn($"Das Passwort muss mindestens {ProfileCodec.MinPasswordLength} Zeichen lang sein.");
                        return;
                    }
                }

                // The suggested file name is the draft name plus the .inzprofile extension.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Profil speichern",
                    Filter = "TALVITIX-Profil (*.inzprofile)|*.inzprofile",
                    FileName = d.Name + ".inzprofile"
                };
                if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                {
                    return;
                }
                // The file is written here. The returned fp is reused for the BMS report and for
                // the result dialog.
                var fp = await App.Pr.ExportAsync(d, dlg.FileName, password, App.LicenseServer, default, App.AssignmentServer);
                var bmsLinks = new BmsLinkStore(new SuitePaths());
                var bms = new BmsServices(bmsLinks);
                // The BMS step runs only when a pairing exists. A BmsException there only warns,
                // the written file stays, and the result dialog still follows.
                if (bms.IsPaired)
                {
                    try
                    {
                        await bms.PushProfileAsync(App.Pr.Build(d), fp);
                    }
                    catch (Talvitix.Bms.BmsException ex)
                    {
                        Warn("Das Profil wurde erstellt, konnte aber nicht an den BMS gemeldet werden: " + ex.Message
                            + "\n\nDie Zuweisung von RDP-Verbindungen zu diesem Profil ist erst nach einer erfolgreichen Meldung möglich.");
                    }
                }
                // The dialog marks the file as encrypted exactly when a non-null password was
                // passed to the export.
                var saved = new ExportResultDialog(d.Name, dlg.FileName, fp, encrypted: password is not null)
                {
                    Owner = Window.GetWindow(this)
                };
                saved.ShowDialog();
            }
            catch (Exception ex) when (ex is ProfileException or AccessDeniedException or IOException or UnauthorizedAccessException)
            {
                // Failures from any step of the export, including the license check, are shown as
                // warnings. Other exception types escape.
                Warn(ex.Message);
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            if (Controller.App.ProfileImportFlow.Run(Window.GetWindow(this)))
            {
                // The app restarts only when the import flow reports that the profile was actually
                // applied.
                App.Restart();
            }
        }

        private static void Info(string text) => MessageBox.Show(text, "Profile", MessageBoxButton.OK, MessageBoxImage.Information);
        private static void Warn(string text) => MessageBox.Show(text, "Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Eine Zeile in der Profil-Liste.</summary>
    public sealed class ProfileItemVm
    {
        public ProfileDraft Draft { get; }
        public ProfileItemVm(ProfileDraft d) { Draft = d; }
        public string Title => Draft.Name;
        public string Description => string.IsNullOrWhiteSpace(Draft.Description) ? "Keine Beschreibung" : Draft.Description;
        public string RevisionText => $"Revision {Draft.Revision}";
        /// <summary>
        /// Two-line row summary: modules and sources on the first line, programs and connections on
        /// the second.
        /// </summary>
        public string Summary => $"{Draft.ModuleIds.Count} Module · {Draft.StoreIds.Count} Quellen\n{Draft.CustomApps.Count} Programme · {Draft.ResourceIds.Count} Verbindungen";
        public string RoleText => Draft.Role switch
        {
            "admin" => "Rolle: Admin-Controller",
            "user" => "Rolle: Benutzer-Controller",
            "windows" => "Rolle: nach Windows-Rechten",
            _ => "Rolle unverändert"
        };
        /// <summary>
        /// The badge shows "Vorlage" for templates. Otherwise it shows the Windows account, written
        /// as Domain\name for domain accounts, or the role text when no account name is set.
        /// </summary>
        public string BadgeText => Draft.IsTemplate
            ? "Vorlage"
            : Draft.User.WindowsName.Length > 0
                ? (Draft.User.AccountKind == "domain" ? Draft.User.Domain + "\\" : "") + Draft.User.WindowsName
                : RoleText;
        public string ActionText => Draft.IsTemplate ? "Profil aus Vorlage" : "Exportieren";
        /// <summary>
        /// Every space-separated term must occur, ignoring case under the current culture, in the
        /// title, description or role text. "lab admin" matches a title "Lab PCs" with role admin.
        /// An empty or all-space query matches every row, because All over no terms is true.
        /// </summary>
        public bool Matches(string q)
        {
            var hay = $"{Title} {Draft.Description} {RoleText}";
            return q.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .All(t => hay.Contains(t, StringComparison.CurrentCultureIgnoreCase));
        }
    }
}
