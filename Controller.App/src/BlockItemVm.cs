/*
 * Wraps a CustomModule for display in a WPF list, computing every property on read from the
 * module, its app and its store, so nothing is cached. Approval, installer type and silent
 * arguments drive the labels, status colour, approve icon and hint line, and Matches filters
 * entries by a search string.
 */
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>Ein Eintrag des Baukastens.</summary>
public sealed class BlockItemVm
{
    public CustomModule Source { get; }
    public BlockItemVm(CustomModule m) => Source = m;
    public SoftwareApp App => Source.App;

    public string Title => App.Name;
    public string StoreName => Source.Store.Name;
    public bool Editable => Source.Editable;
    public bool Approved => App.Approved;
    public bool ArgsGuessed => App.ArgsGuessed;
    /// <summary>
    /// Only exe installers need silent arguments, so an msi kind never triggers this.
    /// </summary>
    public bool NeedsArgs => App.Kind == "exe" && string.IsNullOrWhiteSpace(App.SilentArgs);
    public string TypeLabel => App.InstallerType switch
    {
        "msi" => "MSI-Paket",
        "inno" => "Inno-Setup-Installer",
        "nsis" => "NSIS-Installer",
        "wix" => "WiX-Installer",
        "installshield" => "InstallShield-Installer",
        _ => App.Kind == "msi" ? "MSI-Paket" : "Installer (.exe)",
    };
    public string FileText => App.File + " · " + Size(App.Size);
    public string VersionText => "Version " + App.Version;
    public string StatusText => Approved ? "Freigegeben" : "Nicht freigegeben";
    public Wpf.Ui.Controls.ControlAppearance StatusAppearance =>
        Approved ? Wpf.Ui.Controls.ControlAppearance.Success : Wpf.Ui.Controls.ControlAppearance.Caution;
    public string ApproveTip => Approved ? "Freigabe entziehen" : "Freigeben";
    public Wpf.Ui.Controls.SymbolRegular ApproveSymbol => Approved
        ? Wpf.Ui.Controls.SymbolRegular.ShieldTask24
        : Wpf.Ui.Controls.SymbolRegular.ShieldCheckmark24;
    /// <summary>
    /// Missing arguments take precedence over guessed ones, and the read-only note appears only
    /// when neither applies.
    /// </summary>
    public string Note => NeedsArgs
        ? "Es fehlen Parameter für die stille Installation."
        : ArgsGuessed ? "Parameter aus dem Installertyp vermutet, bitte prüfen."
        : Editable ? "" : "Quelle ist schreibgeschützt.";

    /// <summary>
    /// Sizes below 1 MB show whole KB with a minimum of 1, so 500 bytes gives 1 KB, while 1572864
    /// bytes gives 1.5 MB.
    /// </summary>
    private static string Size(long b) => b < 1024L * 1024 * 1024
        ? (b < 1024 * 1024 ? $"{Math.Max(1, b / 1024)} KB" : $"{b / 1048576.0:0.#} MB")
        : $"{b / 1073741824.0:0.0} GB";

    /// <summary>
    /// Every space-separated term must occur somewhere in the combined text, ignoring case, so a
    /// blank query matches all entries.
    /// </summary>
    public bool Matches(string q)
    {
        var hay = $"{Title} {App.File} {App.Publisher} {TypeLabel} {StatusText} {StoreName}";
        return q.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(t => hay.Contains(t, StringComparison.CurrentCultureIgnoreCase));
    }
}
