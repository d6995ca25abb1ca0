/*
 * A WPF dialog that edits a copy of a custom module's software entry. The constructor copies m.App
 * through a JSON round trip, fills the form from that copy and selects the detection type.
 * DetectType_Changed then relabels the detection fields and shows or hides them for that type.
 * Save_Click validates the input, builds a new DetectRule from the chosen type and writes all
 * values into the copy before setting DialogResult to true. The caller then reads Result and
 * ExtraFiles, and m.App itself is not modified here.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;

namespace Controller.App;

public partial class BlockDialog : FluentWindow
{
    /// <summary>
    /// The copy being edited, which Result exposes. It is written only in Save_Click after every
    /// check passes, so after Cancel it still holds the loaded values.
    /// </summary>
    private readonly SoftwareApp _app;
    public SoftwareApp Result => _app;

    /// <summary>
    /// CR and LF are both separators, so a CRLF pair yields an empty entry that RemoveEmptyEntries
    /// drops. TrimEntries also drops blank lines: "a.txt\r\n  \r\n b.txt " gives ["a.txt",
    /// "b.txt"].
    /// </summary>
    public IReadOnlyList<string> ExtraFiles =>
        ExtraBox.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public BlockDialog(CustomModule m)
    {
        // This must run first, because every named control used below is created here.
        InitializeComponent();
        // Wir arbeiten an einer Kopie der Angaben.
        _app = JsonSerializer.Deserialize<SoftwareApp>(
            JsonSerializer.Serialize(m.App, SoftwareRules.Json), SoftwareRules.Json)!;

        Bar.Title = Title = $"Baustein: {_app.Name}";
        // InstallerType is shown when set; otherwise Kind is shown.
        InfoFile.Text = $"Datei: {_app.File}   ·   {_app.InstallerType ?? _app.Kind}   ·   Quelle: {m.Store.Name}";
        InfoHash.Text = $"SHA-256: {_app.Sha256}";

        NameBox.Text = _app.Name;
        VersionBox.Text = _app.Version;
        PublisherBox.Text = _app.Publisher ?? "";
        DescBox.Text = _app.Description ?? "";
        ArgsBox.Text = _app.SilentArgs;
        AdminBox.IsChecked = _app.RequiresAdmin;
        ApprovedBox.IsChecked = _app.Approved;
        ExtraBox.Text = string.Join(Environment.NewLine, _app.ExtraFiles.Select(f => f.File));
        // ArgsGuessed wins over Kind, so a guessed MSI still gets the "please check" hint.
        ArgsHint.Text = _app.ArgsGuessed
            ? "Aus dem erkannten Installertyp vermutet. Bitte prüfen; mit „Speichern“ gelten sie als bestätigt."
            : _app.Kind == "msi"
                ? "MSI-Pakete: /qn /norestart installiert still ohne Neustart."
                : "Typische Parameter: /S (NSIS), /VERYSILENT /NORESTART (Inno Setup), /quiet /norestart (WiX). Office: /configure configuration.xml";

        var d = _app.Detect ?? new DetectRule();
        // A Type missing from Types, including null, gives IndexOf -1, which Math.Max turns into 0
        // ("registry").
        DetectType.SelectedIndex = Math.Max(0, Array.IndexOf(Types, d.Type));
        // The registry type and any unknown type show DisplayName, falling back to the app name.
        DetectTarget.Text = d.Type == "msi" ? d.ProductCode ?? ""
                : d.Type == "file" ? d.Path ?? ""
                : d.Type == "registryValue" ? d.Key ?? ""
                : d.DisplayName ?? _app.Name;
        DetectValue.Text = d.Value ?? "";
        DetectContains.Text = d.Contains ?? "";
        DetectVersionValue.Text = d.VersionValue ?? "";
        // This is called directly so the fields match the loaded type whether or not setting
        // SelectedIndex raised SelectionChanged.
        DetectType_Changed();
    }

    // Eingabefelder werden je nach Erkennungsart umbenannt und ein-/ausgeblendet.
    private void DetectType_Changed(object? sender = null, SelectionChangedEventArgs? e = null)
    {
        // SelectionChanged can fire while InitializeComponent is still running, before DetectTarget exists,
        // because DetectTarget is declared after the ComboBox in the XAML; skip that call.
        if (DetectTarget is null || DetectType.SelectedIndex < 0) return;
        // SelectedIndex indexes Types, so the ComboBox items must stay in the same order as this
        // array.
        var type = Types[DetectType.SelectedIndex];
        var fourth = type == "registryValue" ? Visibility.Visible : Visibility.Collapsed;
        DetectValue.Visibility = DetectContains.Visibility = DetectVersionValue.Visibility = fourth;
        (DetectTarget.PlaceholderText, DetectHint.Text) = type switch
        {
            "msi" => ("Produktcode, z. B. {12345678-ABCD-…}",
                "Der Produktcode steht in der MSI-Datei; der Controller liest ihn beim Einlesen aus."),
            "file" => ("Pfad, z. B. %ProgramFiles%\\Nextcloud\\nextcloud.exe",
                "Umgebungsvariablen wie %ProgramFiles% sind erlaubt."),
            "registryValue" => ("Registry-Schlüssel, z. B. HKLM\\SOFTWARE\\Microsoft\\Office\\ClickToRun\\Configuration",
                "Office (Click-to-Run): Wert ProductReleaseIds, Text z. B. O365ProPlusRetail, Version aus VersionToReport."),
            _ => ("Anzeigename in „Apps & Features“",
                "Der Controller sucht diesen Namen in der Windows-Programmliste (auch als Teilname)."),
        };
        // These placeholders are the same for every type, because the three value boxes are visible only for
        // registryValue.
        DetectValue.PlaceholderText = "Name des Registry-Werts";
        DetectContains.PlaceholderText = "Muss enthalten (optional)";
        DetectVersionValue.PlaceholderText = "Wert mit der Version (optional)";
    }

    /// <summary>
    /// Index 0 is the fallback type in the constructor and the one handled by the default branch in
    /// Save_Click.
    /// </summary>
    private static readonly string[] Types = ["registry", "msi", "file", "registryValue"];

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Each failed check sets Status and returns before _app is touched, so the dialog stays
        // open.
        Status.Text = "";
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { Status.Text = "Bitte einen Namen eintragen."; return; }
        if (string.IsNullOrWhiteSpace(VersionBox.Text)) { Status.Text = "Bitte eine Version eintragen."; return; }
        // Only exe entries need silent arguments to be approved; msi entries pass without them.
        if (_app.Kind == "exe" && ApprovedBox.IsChecked == true && string.IsNullOrWhiteSpace(ArgsBox.Text))
        {
            Status.Text = "Für die Freigabe einer .exe werden Parameter für die stille Installation gebraucht.";
            return;
        }

        var type = Types[DetectType.SelectedIndex];
        // The rule is rebuilt from scratch, so values typed while another type was selected are
        // not kept.
        var rule = new DetectRule { Type = type };
        switch (type)
        {
            case "msi":
                // Der Produktcode muss wie eine GUID aussehen.
                if (!Regex.IsMatch(DetectTarget.Text.Trim(), @"^\{[0-9A-Fa-f-]{36}\}$"))
                { Status.Text = "Der MSI-Produktcode muss wie {GUID} aussehen."; return; }
                rule.ProductCode = DetectTarget.Text.Trim();
                break;
            case "file":
                if (string.IsNullOrWhiteSpace(DetectTarget.Text)) { Status.Text = "Bitte den Dateipfad eintragen."; return; }
                rule.Path = DetectTarget.Text.Trim();
                break;
            case "registryValue":
                if (string.IsNullOrWhiteSpace(DetectTarget.Text) || string.IsNullOrWhiteSpace(DetectValue.Text))
                { Status.Text = "Bitte Registry-Schlüssel und Wertnamen eintragen."; return; }
                rule.Key = DetectTarget.Text.Trim();
                rule.Value = DetectValue.Text.Trim();
                rule.Contains = string.IsNullOrWhiteSpace(DetectContains.Text) ? null : DetectContains.Text.Trim();
                rule.VersionValue = string.IsNullOrWhiteSpace(DetectVersionValue.Text) ? null : DetectVersionValue.Text.Trim();
                break;
            default:
                // An empty target falls back to the trimmed name.
                rule.DisplayName = string.IsNullOrWhiteSpace(DetectTarget.Text) ? NameBox.Text.Trim() : DetectTarget.Text.Trim();
                break;
        }

        // These writes happen only after all checks have passed.
        _app.Name = NameBox.Text.Trim();
        _app.Version = VersionBox.Text.Trim();
        _app.Publisher = string.IsNullOrWhiteSpace(PublisherBox.Text) ? null : PublisherBox.Text.Trim();
        _app.Description = string.IsNullOrWhiteSpace(DescBox.Text) ? null : DescBox.Text.Trim();
        _app.SilentArgs = ArgsBox.Text.Trim();
        _app.RequiresAdmin = AdminBox.IsChecked == true;
        _app.Approved = ApprovedBox.IsChecked == true;
        _app.Detect = rule;
        // Setting DialogResult closes the dialog, and the caller then reads Result and ExtraFiles.
        DialogResult = true;
    }
}
