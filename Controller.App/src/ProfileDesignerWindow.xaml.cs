/*
 * Runs an editing dialog for one profile draft, with pages for profile data, user account, modules
 * and apps, and license. The constructor deep-copies the caller's draft and fills the form and the
 * generated module and app cards from it. Collect reverses that mapping: it validates the form and
 * writes it back into the copy. Save, SaveTemplate and Create each call Collect, set Action and
 * close the dialog with DialogResult true. ApplyTemplate overwrites parts of the form and draft
 * from a chosen template and then rebuilds the module cards. The license check calls Collect first
 * so that it sees the values currently on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>
/// Bearbeitung eines Profils: Stammdaten, Stores und Ressourcen, Module und Apps,
/// Nutzerkonto und Lizenzschlüssel.
/// </summary>
public partial class ProfileDesignerWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// The index of each entry is the inclusion mode. 0 leaves the item out, 1 lists it as optional
    /// and 2 as mandatory. Collect turns index 2 into ModuleIds or CustomApps and index 1 into
    /// OptionalModuleIds or OptionalApps.
    /// </summary>
    private static readonly string[] ModeNames =
        { "Nicht anbieten", "Optional (nachinstallierbar)", "Pflicht (wird installiert)" };
    /// <summary>
    /// This is the working copy. ApplyTemplate, Collect and the license check all write into it.
    /// </summary>
    private readonly ProfileDraft _d;
    /// <summary>Was die Ausgestaltung bewirken soll, nachdem sie geschlossen wurde.</summary>
    public DesignerAction Action { get; private set; } = DesignerAction.None;
    /// <summary>
    /// Returns the working copy itself, not a snapshot taken at close.
    /// </summary>
    public ProfileDraft Result => _d;
    private readonly ILicenseServer? _server;

    private readonly IReadOnlyList<ModuleInfo> _moduleInfos;

    /// <summary>
    /// Taken from draft.IsTemplate. It hides the template and create buttons and relabels the save
    /// button.
    /// </summary>
    private readonly bool _templateMode;

    private readonly ProfileService _profiles;
    /// <summary>
    /// These back StoreList and ResList. Collect rebuilds StoreIds and ResourceIds only from the
    /// Selected flags here, so draft ids missing from the passed lists are not written back.
    /// </summary>
    private readonly List<ModuleChoice> _stores;
    private readonly List<ModuleChoice> _resources;
    /// <summary>
    /// Filled by AddApp in the order of the approved apps. ApplyTemplate updates these rows in
    /// place and never rebuilds them.
    /// </summary>
    private readonly List<AppRow> _appRows;
    /// <summary>
    /// Rebuilt by BuildModules. Collect reads inclusion mode and setting values from these blocks.
    /// </summary>
    private readonly List<ModuleBlock> _blocks;
    /// <summary>
    /// Nullable because Menu_SelectionChanged can run during InitializeComponent, before the
    /// constructor assigns this array.
    /// </summary>
    private readonly FrameworkElement[]? _pages;

    public ProfileDesignerWindow(ProfileDraft draft, IReadOnlyList<ModuleInfo> modules, IReadOnlyList<SoftwareStore> stores,
        IReadOnlyList<CustomModule> apps, IReadOnlyList<WorkspaceResource> resources, string feedText,
        ProfileService profiles, ILicenseServer? server, IReadOnlyList<ProfileDraft> templates)
    {
        InitializeComponent();
        // The designer edits a copy, so Cancel leaves the caller's draft unchanged and only Result
        // carries the edits. The join password is not serialized and is copied by hand.
        _d = System.Text.Json.JsonSerializer.Deserialize<ProfileDraft>(
            System.Text.Json.JsonSerializer.Serialize(draft, ProfileCodec.Json), ProfileCodec.Json)!;
        _d.JoinPassword = draft.JoinPassword;
        _moduleInfos = modules;
        _profiles = profiles;
        _server = server;
        _templateMode = draft.IsTemplate;
        // Same order as the Menu entries and the page indexes used by Fail.
        _pages = new FrameworkElement[] { PageProfile, PageUser, PageModules, PageLicense };
        // Each store starts selected when its id is already in the draft's StoreIds. Resources
        // follow the same rule with ResourceIds.
        _stores = stores.Select(s => new ModuleChoice { Id = s.Id, Title = s.Name, Selected = _d.StoreIds.Contains(s.Id) }).ToList();
        _resources = resources.Select(r => new ModuleChoice { Id = r.Id, Title = r.Name, Selected = _d.ResourceIds.Contains(r.Id) }).ToList();
        _appRows = new();
        _blocks = new();
        StoreList.ItemsSource = _stores;
        ResList.ItemsSource = _resources;

        // Formular füllen: die Umkehrung von Collect, mit denselben Indexzuordnungen.
        NameBox.Text = _d.Name;
        DescBox.Text = _d.Description ?? "";
        RevBox.Text = _d.Revision.ToString();
        GroupsBox.Text = string.Join(", ", _d.Groups);
        // Unknown or empty methods fall back to index 0. Collect writes index 0 back as "none", so
        // "" becomes "none" after a save.
        AuthBox.SelectedIndex = _d.AuthMethod switch { "hello" => 1, "yubikey" => 2, "any" => 3, _ => 0 };
        AuthRequiredBox.IsChecked = _d.AuthRequired;
        FeedBox.IsChecked = _d.IncludeFeed;
        FeedBox.Content = $"Feed einbinden ({feedText})";
        // Unknown roles fall back to index 0. Collect writes that back as a null role.
        RoleBox.SelectedIndex = _d.Role switch { "admin" => 1, "user" => 2, "windows" => 3, _ => 0 };
        UnsignedBox.IsChecked = _d.AllowUnsignedInstallers;
        PinBox.IsChecked = _d.PinVersions;

        UserName.Text = _d.User.Name;
        UserMail.Text = _d.User.Email;
        UserCompany.Text = _d.User.Company ?? "";
        WinName.Text = _d.User.WindowsName;
        DomainBox.Text = _d.User.Domain ?? "";
        JoinOu.Text = _d.JoinOu ?? "";
        JoinUser.Text = _d.JoinUser;
        JoinPass.Password = _d.JoinPassword;
        // Checking either box fires Kind_Changed, which shows the domain and join panels.
        KindDomain.IsChecked = _d.User.AccountKind == "domain";
        JoinBox.IsChecked = _d.JoinDomain;
        LicKey.Text = _d.LicenseKey ?? "";

        // Modules are built from the copy's ModuleIds, OptionalModuleIds and ModuleValues, so
        // these must be set before this call.
        BuildModules();
        // Nur freigegebene Programme lassen sich ins Profil aufnehmen, wie bei FromThisMachineAsync.
        foreach (var a in apps.Where(a => a.App.Approved))
            AddApp(a);
        // The apps heading is hidden when no approved app exists.
        AppHeader.Visibility = _appRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        TemplateBox.ItemsSource = templates;
        // The template picker is shown only when at least one template was passed in.
        TemplateRow.Visibility = templates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Eine Vorlage wird nur gespeichert: sie wird nicht exportiert und nicht erneut zur Vorlage.
        if (_templateMode)
        {
            TemplateBtn.Visibility = Visibility.Collapsed;
            CreateBtn.Visibility = Visibility.Collapsed;
            SaveBtn.Content = "Vorlage speichern";
        }
    }

    /// <summary>
    /// Regenerates every module card from _moduleInfos and the current draft. ApplyTemplate calls
    /// it again after it changes the draft.
    /// </summary>
    private void BuildModules()
    {
        // Clearing both the panel and _blocks lets this run again without leaving duplicate cards
        // or stale blocks for Collect.
        ModulePanel.Children.Clear();
        _blocks.Clear();

        foreach (var m in _moduleInfos)
            AddModule(m);

        // When the feed has no modules, a hint replaces the empty list.
        if (!_blocks.Any())
            ModulePanel.Children.Add(new TextBlock
            {
                Text = "Der Feed enthält keine Module. Bitte zuerst unter „Module“ den Feed laden.",
                Opacity = 0.7,
            });
    }

    private void Kind_Changed(object sender, RoutedEventArgs e)
    {
        if (DomainPanel == null) return;       // tritt vor der Vollendung von InitializeComponent auf
        // The join panel is shown only when both the domain kind and the join box are checked.
        bool domain = KindDomain.IsChecked == true;
        DomainPanel.Visibility = domain ? Visibility.Visible : Visibility.Collapsed;
        JoinPanel.Visibility = domain && JoinBox.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // ====================================================================
    /// <summary>Übernimmt die Werte der gewählten Vorlage in den Entwurf.</summary>
    private void ApplyTemplate_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, or a selection that is not a ProfileDraft, only a hint is shown and
        // nothing changes.
        if (TemplateBox.SelectedItem is not ProfileDraft tpl) { Status.Text = "Bitte eine Vorlage wählen."; return; }
        Status.Text = "";

        // A template without a description keeps the text that is already in the box.
        DescBox.Text = tpl.Description ?? DescBox.Text;
        FeedBox.IsChecked = tpl.IncludeFeed;
        UnsignedBox.IsChecked = tpl.AllowUnsignedInstallers;
        PinBox.IsChecked = tpl.PinVersions;
        RoleBox.SelectedIndex = tpl.Role switch { "admin" => 1, "user" => 2, "windows" => 3, _ => 0 };

        // Store selection is replaced wholesale: stores that are not in the template become
        // unselected.
        foreach (var s in _stores) s.Selected = tpl.StoreIds.Contains(s.Id);

        // Mandatory wins over optional. An app listed in neither of the template's lists is set to
        // index 0.
        foreach (var row in _appRows)
            row.Mode.SelectedIndex = tpl.CustomApps.Any(a => a.StoreId == row.StoreId && a.AppId == row.AppId)
                ? 2
                : tpl.OptionalApps.Any(a => a.StoreId == row.StoreId && a.AppId == row.AppId) ? 1 : 0;
        foreach (var r in _resources) r.Selected = tpl.ResourceIds.Contains(r.Id);

        // Module übernehmen.
        _d.ModuleIds = tpl.ModuleIds.ToList();
        _d.OptionalModuleIds = tpl.OptionalModuleIds.ToList();
        foreach (var app in _appRows)
        {
            // savedApp stays null when the template has no values for this AppId. Every row is
            // then switched off and shows its default.
            tpl.AppValues.TryGetValue(app.AppId, out var savedApp);
            foreach (var row in app.Rows)
            {
                bool on = savedApp?.ContainsKey(row.Def.Key) ?? false;
                row.Enabled.IsChecked = on;
                row.Editor.IsEnabled = on;
                // For example, a text setting with Default "5" that the template lacks shows "5"
                // in a disabled box. A missing default shows "".
                string value = on ? savedApp![row.Def.Key] : row.Def.Default ?? "";
                switch (row.Editor)
                {
                    // Only "true", "1" and "True" count as checked, the same rule BuildRows uses.
                    case CheckBox check: check.IsChecked = value is "true" or "1" or "True"; break;
                    // Without a matching option the first option is selected. With no options at
                    // all the selection is null.
                    case ComboBox combo: combo.SelectedItem = row.Def.Options.FirstOrDefault(o => o.Value == value) ?? row.Def.Options.FirstOrDefault(); break;
                    case TextBox box: box.Text = value; break;
                }
            }
        }
        // Each inner dictionary is copied, so the draft does not share the template's
        // dictionaries.
        _d.ModuleValues = tpl.ModuleValues.ToDictionary(k => k.Key, k => new Dictionary<string, string>(k.Value));
        BuildModules();   // Einstellungsbereich neu aufbauen

        // Nutzerkonto und Lizenz bleiben unangetastet.
        Status.Text = $"Vorlage „{tpl.Name}" + "“ übernommen.";
    }

    /// <summary>Vorlage aus dem aktuellen (bereinigten) Entwurf als neue Vorlage speichern.</summary>
    private void SaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Collect must succeed first, so a template is never saved from invalid input.
        if (!Collect()) return;
        Action = DesignerAction.SaveAsTemplate;
        // Setting DialogResult closes the dialog, and the caller reads Action to decide what to do
        // with Result.
        DialogResult = true;
    }

    private void Menu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The loop shows only the page whose index matches the menu selection and collapses all
        // others.
        if (_pages == null) return;
        for (int i = 0; i < _pages.Length; i++)
            _pages[i].Visibility = i == Menu.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
    }


    /// <summary>
    /// Baut die Einstellungszeilen eines Moduls in eine Oberfläche ein.
    /// Jede Zeile hat einen Schalter „vorgeben“ – ist er aus, gilt die Vorgabe des
    /// Moduls, sonst der hier eingetragene Wert.
    /// </summary>
    private static StackPanel BuildRows(IReadOnlyList<SettingDef> defs, Dictionary<string, string>? saved,
                                        List<SettingRow> rows)
    {
        // Builds one grid row per setting and appends a SettingRow to rows for each one. Callers
        // later read values from rows.
        var stack = new StackPanel { Margin = new Thickness(4, 6, 4, 4) };
        string? group = null;

        // GroupBy followed by SelectMany keeps groups in the order they first appear. For groups
        // A, null, A, B the order becomes A, A, null, B.
        foreach (var def in defs.GroupBy(d => d.Group).SelectMany(g => g))
        {
            // A heading is added only when the group changes and is not null. Ungrouped settings
            // therefore get no heading.
            if (def.Group != group) { group = def.Group;
                if (def.Group != null) stack.Children.Add(new TextBlock
                    {
                        Text = def.Group, FontWeight = System.Windows.FontWeights.SemiBold,
                        Margin = new Thickness(0, 10, 0, 4),
                    });
            }

            // A setting counts as set when saved has its key. Only then is saved read with the
            // non-null assertion on the next line.
            bool on = saved?.TryGetValue(def.Key, out _) ?? false;
            string value = on ? saved![def.Key] : (def.Default ?? "");

            // "bool" becomes a check box and "choice" a combo box over def.Options. Every other
            // type becomes a text box, which is narrower for "int".
            FrameworkElement editor = def.Type switch
            {
                "bool" => new CheckBox { IsChecked = value is "true" or "1" or "True", VerticalAlignment = VerticalAlignment.Center },
                "choice" => new ComboBox
                {
                    ItemsSource = def.Options, DisplayMemberPath = "Label",
                    SelectedItem = def.Options.FirstOrDefault(o => o.Value == value) ?? def.Options.FirstOrDefault(),
                    MinWidth = 200,
                },
                _ => new TextBox { Text = value, MinWidth = def.Type == "int" ? 90 : 260, MaxWidth = 420 },
            };

            // „Vorgeben“ aus = der Wert kommt vom Modul, das Eingabefeld ist
            // dann gesperrt.
            var enabled = new CheckBox
            {
                IsChecked = on, Content = "vorgeben",
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.85,
            };
            // A setting that is not set keeps a disabled editor, so its shown default is not
            // stored.
            editor.IsEnabled = on;
            // The closure captures this row's editor, so each toggle enables only its own field.
            enabled.Click += (_, _) => editor.IsEnabled = enabled.IsChecked == true;

            var grid = new Grid
            {
                Margin = new Thickness(0, 2, 0, 2),
                ToolTip = def.Description,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(300) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
            };
            grid.Children.Add(new TextBlock
            {
                Text = def.Label, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(editor, 1);
            Grid.SetColumn(enabled, 2);
            grid.Children.Add(editor);
            grid.Children.Add(enabled);
            stack.Children.Add(grid);

            // Appending to the caller's list is the only way the caller sees the rows. BuildRows
            // returns only the panel.
            rows.Add(new SettingRow { Def = def, Enabled = enabled, Editor = editor });
        }

        return stack;
    }

    /// <summary>Eine Einstellungszeile: Definition, Schalter „vorgeben“ und Eingabefeld.</summary>
    private sealed class SettingRow
    {
        public required SettingDef Def;
        public required CheckBox Enabled;
        public required FrameworkElement Editor;

        /// <summary>
        /// Reads the editor back as a string. A check box gives "true" or "false", a combo box
        /// gives the chosen option's Value or "", and a text box gives its raw text.
        /// </summary>
        public string Value => Editor switch
        {
            CheckBox c => c.IsChecked == true ? "true" : "false",
            ComboBox c => (c.SelectedItem as SettingChoice)?.Value ?? "",
            TextBox t => t.Text,
            _ => "",
        };
    }

    /// <summary>Oberfläche eines Moduls: Aufnahme-Schalter, Kopfzeile und Einstellungen.</summary>
    private sealed class ModuleBlock
    {
        public required ModuleInfo Info;
        public required ComboBox Mode;
        public required FrameworkElement Header;
        public required Expander Settings;
        /// <summary>
        /// Filled by BuildRows when the card is built. An empty list means the module has no
        /// settings.
        /// </summary>
        public List<SettingRow> Rows = new();
    }

    /// <summary>Oberfläche einer App aus einem Store mit ihren Einstellungszeilen.</summary>
    private sealed record AppRow(string StoreId, string AppId, string Title, ComboBox Mode, Expander Settings,
                                 List<SettingRow> Rows);

    private void AddModule(ModuleInfo m)
    {
        // A blank Title falls back to the module's Name.
        string title = string.IsNullOrWhiteSpace(m.Title) ? m.Name : m.Title;

        // Null when the draft stores no values for this module. BuildRows then uses the defaults.
        var saved = _d.ModuleValues.GetValueOrDefault(m.Id);

        var block = new ModuleBlock
        {
            Info = m,
            Mode = NewModeBox(_d.ModuleIds.Contains(m.Id) ? 2 : _d.OptionalModuleIds.Contains(m.Id) ? 1 : 0),
            Header = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Inlines =
                {
                    new Run(title) { FontWeight = System.Windows.FontWeights.SemiBold },
                    new Run("   " + m.Name) { Foreground = System.Windows.Media.Brushes.Gray },
                }
            },
            Settings = new Expander
            {
                Header = $"Einstellungen ({m.Settings?.Count ?? 0})",
                Margin = new Thickness(26, 2, 0, 6),
                Visibility = Visibility.Collapsed,
                // Mit gespeicherten Vorgaben gleich ausgeklappt zeigen.
                IsExpanded = saved?.Count > 0,
            },
        };
        // A module without a Settings list gets an empty list, which produces no rows and keeps
        // the expander hidden.
        block.Settings.Content = BuildRows(m.Settings ?? new List<SettingDef>(), saved, block.Rows);
        // Einstellungen nur zeigen, wenn das Modul aufgenommen ist und
        // überhaupt Einstellungen hat.
        {
            void UpdateSettingsVisibility()
            {
                // The settings expander is shown only when the module is included as optional or
                // mandatory and has at least one row.
                block.Settings.Visibility = block.Mode.SelectedIndex > 0 && block.Rows.Count > 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            block.Mode.SelectionChanged += (_, _) =>
            {
                UpdateSettingsVisibility();
                // Including a module with settings also expands them, so the user sees them at
                // once.
                if (block.Mode.SelectedIndex > 0 && block.Rows.Count > 0)
                    block.Settings.IsExpanded = true;
            };
            // This first call sets the visibility for the mode loaded from the draft.
            UpdateSettingsVisibility();
        }
        _blocks.Add(block);

        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        var headerRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                         Margin = new Thickness(0, 2, 0, 0) };
        headerRow.Children.Add(block.Mode);
        headerRow.Children.Add(block.Header);
        stack.Children.Add(headerRow);
        stack.Children.Add(block.Settings);
        // Cards are added in _moduleInfos order, the same order as _blocks.
        ModulePanel.Children.Add(Card(stack));
    }

    /// <summary>The framed block of one module or program.</summary>
    private Border Card(StackPanel stack) => new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new System.Windows.CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = (System.Windows.Media.Brush)FindResource("ControlStrokeColorDefaultBrush"),
            Background = (System.Windows.Media.Brush)FindResource("ControlFillColorDefaultBrush"),
            Child = stack
        };

    /// <summary>Oberfläche einer App aus einem Store: Aufnahme-Schalter, Titel und Einstellungen.</summary>
    private void AddApp(CustomModule m)
    {
        var a = m.App;
        // Mandatory wins over optional, as in ApplyTemplate.
        int mode = _d.CustomApps.Any(x => x.StoreId == m.Store.Id && x.AppId == a.Id) ? 2
            : _d.OptionalApps.Any(x => x.StoreId == m.Store.Id && x.AppId == a.Id) ? 1 : 0;
        // App values are keyed by AppId alone, as Collect writes them.
        var saved = _d.AppValues.GetValueOrDefault(a.Id);
        // The same list goes to BuildRows, which fills it while the expander is constructed, and
        // to the AppRow.
        var rows = new List<SettingRow>();
        var row = new AppRow(m.Store.Id, a.Id, a.Name, NewModeBox(mode), new Expander
        {
            Header = $"Einstellungen ({a.Settings.Count})",
            Margin = new Thickness(26, 2, 0, 6),
            IsExpanded = saved?.Count > 0,
            Content = BuildRows(a.Settings, saved, rows),
        }, rows);
        // Wie bei den Modulen: Einstellungen nur bei aufgenommener App mit Einstellungen.
        void UpdateSettingsVisibility() => row.Settings.Visibility = row.Mode.SelectedIndex > 0 && rows.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // This mirrors the module handler: visibility follows the mode, and including an app with
        // settings expands it.
        row.Mode.SelectionChanged += (_, _) =>
        {
            UpdateSettingsVisibility();
            if (row.Mode.SelectedIndex > 0 && rows.Count > 0) row.Settings.IsExpanded = true;
        };
        UpdateSettingsVisibility();
        // Collect goes through _appRows for mode, store and setting values.
        _appRows.Add(row);

        var headerRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                         Margin = new Thickness(0, 2, 0, 0) };
        headerRow.Children.Add(row.Mode);
        // The store name is shown in grey, like the module name.
        headerRow.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Inlines =
            {
                new Run(a.Name) { FontWeight = System.Windows.FontWeights.SemiBold },
                new Run("   " + m.Store.Name) { Foreground = System.Windows.Media.Brushes.Gray },
            }
        });
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        stack.Children.Add(headerRow);
        stack.Children.Add(row.Settings);
        AppPanel.Children.Add(Card(stack));
    }

    /// <summary>Dreifach-Schalter für die Aufnahme eines Moduls im Profil.</summary>
    private static ComboBox NewModeBox(int index) => new()
    {
        ItemsSource = ModeNames, SelectedIndex = index,
        Width = 220, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
    };

    // ======================== Nutzer & Lizenz ===========================

    private void SetMsg(TextBlock t, string text, bool ok)
    {
        t.Text = text;
        // Green marks success and orange-red marks an error or a missing input.
        t.Foreground = ok ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.OrangeRed;
    }

    /// <summary>Lizenzserver prüfen: sucht das Konto zur eingetragenen E-Mail.</summary>
    private async void Lookup_Click(object sender, RoutedEventArgs e)
    {
        // Without a configured server nothing is looked up.
        if (_server == null) { SetMsg(UserStatus, "Kein Lizenzserver konfiguriert.", false); return; }
        if (string.IsNullOrWhiteSpace(UserMail.Text))
            { SetMsg(UserStatus, "Bitte zuerst eine E-Mail-Adresse eintragen.", false); return; }

        // The mail address is trimmed first. A null result is the only failure case handled here.
        var acc = await _server.LookupAccountAsync(UserMail.Text.Trim());
        if (acc == null)
        { SetMsg(UserStatus, "Kein Konto mit dieser Adresse gefunden (oder Server nicht erreichbar).", false); return; }

        // The server's name, company and mail overwrite the form fields, so edits typed before the
        // lookup are lost.
        UserName.Text = acc.Name;
        UserCompany.Text = acc.Company;
        UserMail.Text = acc.Email;
        SetMsg(UserStatus, $"Konto gefunden: {acc.Name}, {acc.Company} ({acc.Role}, {acc.Status}).", true);
    }

    private void LicFromHere_Click(object sender, RoutedEventArgs e)
    {
        // Only a current license with Valid true fills the key. A null result counts as no
        // license.
        var c = App.Vm.Service.License.Current();
        if (c?.Valid == true)
        {
            LicKey.Text = c.Token;
            SetMsg(LicStatus, "Schlüssel dieser Installation eingetragen. Bitte prüfen.", true);
        }
        else SetMsg(LicStatus, "Auf diesem Rechner ist keine gültige Lizenz aktiv.", false);
    }

    /// <summary>Den eingetragenen Schlüssel am Lizenzserver prüfen.</summary>
    private async Task<bool> CheckLicenseAsync()
    {
        // The draft is refreshed from the form first, so the check sees the key and user data
        // currently on screen; a form that does not collect is not checked.
        if (!Collect()) return false;
        // The pending message is shown in green until the result replaces it.
        SetMsg(LicStatus, "Prüfe …", true);
        var r = await _profiles.VerifyLicenseAsync(_d, _server);
        SetMsg(LicStatus, r.Message, r.Ok);
        return r.Ok;
    }

    /// <summary>
    /// The result is discarded here; the message in LicStatus is all the user gets.
    /// </summary>
    private async void CheckLicense_Click(object sender, RoutedEventArgs e) => await CheckLicenseAsync();

    // ====================================================================

    private bool Collect()
    {
        Status.Text = "";
        // Page 0 is the profile page. Fail switches to it so the error sits next to the field.
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { Fail(0, "Bitte einen Namen eintragen."); return false; }
        // The revision must parse as an integer of at least 1: "0", "-2" and "abc" are rejected.
        if (!int.TryParse(RevBox.Text, out var rev) || rev < 1) { Fail(0, "Die Revision muss eine Zahl ab 1 sein."); return false; }

        // Nur aufgenommene Module mit ihrem eigenen Einstellungssatz; Module ohne
        // vorgegebene Einstellung werden nicht aufgelistet. Ein ungültiger Eintrag
        // wird dabei abgewiesen – er wäre beim Bereitstellen nie gültig gewesen
        // und fiele dann erst zur Laufzeit auf.
        var moduleValues = new Dictionary<string, Dictionary<string, string>>();
        // Only included modules are read. Values of excluded modules are dropped from the draft.
        foreach (var block in _blocks.Where(b => b.Mode.SelectedIndex > 0))
        {
            var values = new Dictionary<string, string>();
            foreach (var row in block.Rows.Where(r => r.Enabled.IsChecked == true))
            {
                // ToTyped is called only to validate. Its result is discarded and the raw string
                // is stored. An ArgumentException stops the collect on the modules page with that
                // module's settings expanded.
                try { row.Def.ToTyped(row.Value); }
                catch (ArgumentException ex)
                {
                    block.Settings.IsExpanded = true;
                    Fail(2, $"{block.Info.Name}: {ex.Message}");
                    return false;
                }
                values[row.Def.Key] = row.Value;
            }
            // A module with no enabled rows gets no entry, so the module's own defaults apply.
            if (values.Count > 0) moduleValues[block.Info.Id] = values;
        }

        // Module settings are validated before this point, so a rejected module value leaves every
        // draft field unchanged.
        _d.Name = NameBox.Text.Trim();
        _d.Description = string.IsNullOrWhiteSpace(DescBox.Text) ? null : DescBox.Text.Trim();
        _d.Revision = rev;
        _d.IncludeFeed = FeedBox.IsChecked == true;
        // Commas and semicolons both separate groups. Entries are trimmed, empty ones are dropped
        // and duplicates are removed, so "a, b;;a" becomes ["a","b"].
        _d.Groups = GroupsBox.Text.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Distinct().ToList();
        _d.AuthMethod = AuthBox.SelectedIndex switch { 1 => "hello", 2 => "yubikey", 3 => "any", _ => "none" };
        // Required authentication is kept only when a method is chosen. With index 0 the flag
        // becomes false even if its box is checked.
        _d.AuthRequired = AuthRequiredBox.IsChecked == true && AuthBox.SelectedIndex > 0;
        _d.Role = RoleBox.SelectedIndex switch { 1 => "admin", 2 => "user", 3 => "windows", _ => null };
        _d.AllowUnsignedInstallers = UnsignedBox.IsChecked == true;
        _d.PinVersions = PinBox.IsChecked == true;
        // The lists keep the order of the feed modules in _blocks.
        _d.ModuleIds = _blocks.Where(b => b.Mode.SelectedIndex == 2).Select(b => b.Info.Id).ToList();
        _d.OptionalModuleIds = _blocks.Where(b => b.Mode.SelectedIndex == 1).Select(b => b.Info.Id).ToList();
        _d.ModuleValues = moduleValues;

        _d.StoreIds = _stores.Where(c => c.Selected).Select(c => c.Id).ToList();
        // The app title is stored as Name so the profile can show it without the store.
        _d.CustomApps = _appRows.Where(r => r.Mode.SelectedIndex == 2)
            .Select(r => new ProfileCustomApp { StoreId = r.StoreId, AppId = r.AppId, Name = r.Title }).ToList();
        var appValues = new Dictionary<string, Dictionary<string, string>>();
        // App settings follow the same rules as module settings: included apps only, enabled rows
        // only, each value checked by ToTyped.
        foreach (var r in _appRows.Where(r => r.Mode.SelectedIndex > 0))
        {
            var values = new Dictionary<string, string>();
            foreach (var row in r.Rows.Where(x => x.Enabled.IsChecked == true))
            {
                try { row.Def.ToTyped(row.Value); }
                catch (ArgumentException ex)
                {
                    r.Settings.IsExpanded = true;
                    Fail(2, $"{r.Title}: {ex.Message}");
                    return false;
                }
                values[row.Def.Key] = row.Value;
            }
            // As with modules, an app with no enabled rows gets no AppValues entry.
            if (values.Count > 0) appValues[r.AppId] = values;
        }
        _d.AppValues = appValues;
        _d.OptionalApps = _appRows.Where(r => r.Mode.SelectedIndex == 1)
            .Select(r => new ProfileCustomApp { StoreId = r.StoreId, AppId = r.AppId, Name = r.Title }).ToList();
        _d.ResourceIds = _resources.Where(c => c.Selected).Select(c => c.Id).ToList();

        // A new ProfileUser replaces the old one. The domain is kept only for domain accounts and
        // set to null for local ones.
        _d.User = new ProfileUser
        {
            Name = UserName.Text.Trim(),
            Email = UserMail.Text.Trim(),
            Company = string.IsNullOrWhiteSpace(UserCompany.Text) ? null : UserCompany.Text.Trim(),
            AccountKind = KindDomain.IsChecked == true ? "domain" : "local",
            WindowsName = WinName.Text.Trim(),
            Domain = KindDomain.IsChecked == true ? DomainBox.Text.Trim() : null,
        };
        // A join is recorded only for domain accounts, whatever state the join box is in.
        _d.JoinDomain = KindDomain.IsChecked == true && JoinBox.IsChecked == true;
        _d.JoinOu = JoinOu.Text.Trim();
        _d.JoinUser = JoinUser.Text.Trim();
        // The password comes straight from the PasswordBox without trimming.
        _d.JoinPassword = JoinPass.Password;

        _d.LicenseKey = LicKey.Text.Trim();
        // Collect always clears this flag, so the license is never marked as included from this
        // dialog.
        _d.IncludeLicense = false;

        return true;
    }

    private void Fail(int page, string text)
    {
        // Page indexes follow _pages: 0 profile, 1 user, 2 modules, 3 license.
        Menu.SelectedIndex = page;
        Status.Text = text;
    }


    /// <summary>Schließt den Dialog ohne jede Änderung.</summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Speichert die Profileinstellungen und schließt den Dialog.</summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Saving needs only what Collect checks. The user-account checks apply only to Create.
        if (!Collect()) return;
        Action = DesignerAction.Save;
        DialogResult = true;
    }

    /// <summary>Prüft Angaben und Lizenz und schließt den Dialog zum Erstellen des Profils.</summary>
    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        if (!Collect()) return;

        // These account checks run after Collect, on the values it just wrote into the draft.
        if (string.IsNullOrWhiteSpace(_d.User.Email))
        { Fail(1, "Bitte eine E-Mail-Adresse für das Nutzerkonto eintragen."); return; }
        if (string.IsNullOrWhiteSpace(_d.User.WindowsName))
        { Fail(1, "Bitte den Windows-Anmeldenamen des Nutzers eintragen."); return; }
        if (_d.User.AccountKind == "domain" && string.IsNullOrWhiteSpace(_d.User.Domain))
        { Fail(1, "Bitte die Domäne angeben."); return; }
        if (_d.JoinDomain && (string.IsNullOrWhiteSpace(_d.JoinUser) || string.IsNullOrEmpty(_d.JoinPassword)))
        { Fail(1, "Für den Domänenbeitritt bitte Beitrittskonto und Passwort eintragen."); return; }

        // The button stays disabled while the server check is pending, so a second click cannot
        // start another run. The finally block enables it again on every exit.
        CreateBtn.IsEnabled = false;
        try
        {
            // Vorab prüfen: ohne gültige Lizenz darf kein fertig vorbereitetes
            // Medium entstehen, das beim Aufsetzen scheitert.
            if (!await CheckLicenseAsync())
            {
                // Page 3 is the license page, where CheckLicenseAsync has already written the
                // server's message.
                Menu.SelectedIndex = 3;
                Status.Text = "Das Profil wird erst erstellt, wenn der Lizenzschlüssel vom Server bestätigt ist.";
                return;
            }
            Action = DesignerAction.Create;
            DialogResult = true;
        }
        finally { CreateBtn.IsEnabled = true; }
    }
}
