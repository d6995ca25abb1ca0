using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

/// <summary>Ein Baukasten-Baustein in der Liste.</summary>
public sealed class BlockItemVm
{
    /// <summary>
    /// Wrapper for one block in the list. Every display property is read live from Source and
    /// raises no change notifications, so ReloadAsync builds fresh wrappers rather than updating
    /// old ones.
    /// </summary>
    public CustomModule Source { get; }
    public BlockItemVm(CustomModule m) { Source = m; }

    public SoftwareApp App => Source.App;
    public string Title => App.Name;
    public string StoreName => Source.Store.Name;
    public bool Editable => Source.Editable;
    public bool Approved => App.Approved;
    public bool ArgsGuessed => App.ArgsGuessed;
    /// <summary>
    /// Only exe installers are flagged; an MSI package never counts as missing silent arguments.
    /// </summary>
    public bool NeedsArgs => App.Kind == "exe" && string.IsNullOrWhiteSpace(App.SilentArgs);

    /// <summary>
    /// Unknown or empty installer types fall back to the file kind.
    /// </summary>
    public string TypeLabel => App.InstallerType switch
    {
        "msi" => "MSI-Paket",
        "inno" => "Inno-Setup-Installer",
        "nsis" => "NSIS-Installer",
        "wix" => "WiX-Installer",
        "installshield" => "InstallShield-Installer",
        _ => App.Kind == "msi" ? "MSI-Paket" : "Installer (.exe)"
    };
    public string FileText => App.File + " · " + Size(App.Size);
    public string VersionText => "Version " + App.Version;

    public string StatusText => Approved ? "Freigegeben" : "Nicht freigegeben";
    public ControlAppearance StatusAppearance => Approved ? ControlAppearance.Success : ControlAppearance.Caution;
    public string ApproveTip => Approved ? "Freigabe entziehen" : "Freigeben";
    public SymbolRegular ApproveSymbol => Approved ? SymbolRegular.DismissCircle24 : SymbolRegular.CheckmarkCircle24;

    /// <summary>
    /// Missing arguments outrank guessed ones, which outrank the read-only hint. An editable block
    /// with confirmed arguments gets an empty note.
    /// </summary>
    public string Note => NeedsArgs ? "Es fehlen Parameter für die stille Installation."
        : ArgsGuessed ? "Parameter aus dem Installertyp vermutet, bitte prüfen."
        : Editable ? "" : "Quelle ist schreibgeschützt.";

    /// <summary>
    /// Sizes below 1 MiB show whole KB, never less than 1. For example, 300 bytes shows "1 KB",
    /// 1,572,864 bytes shows "1.5 MB" and 3 GiB shows "3.0 GB".
    /// </summary>
    private static string Size(long b) =>
        b < 1024L * 1024 ? $"{Math.Max(1, b / 1024)} KB"
        : b < 1024L * 1024 * 1024 ? $"{b / (1024.0 * 1024):0.#} MB"
        : $"{b / (1024.0 * 1024 * 1024):0.0} GB";

    /// <summary>Freitext-Suche über alle sichtbaren Felder (UND, Groß-/Kleinschreibung egal).</summary>
    public bool Matches(string q)
    {
        var hay = $"{Title} {App.File} {App.Publisher} {TypeLabel} {StatusText} {StoreName}";
        // Every space-separated token must occur somewhere in the text, so "msi adobe" needs both
        // words. A blank query has no tokens and matches everything.
        return q.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(t => hay.Contains(t, StringComparison.CurrentCultureIgnoreCase));
    }
}

public sealed partial class BuilderViewModel : ObservableObject
{
    private readonly SoftwareService _sw;
    public ObservableCollection<BlockItemVm> Items { get; } = new();
    public System.ComponentModel.ICollectionView View { get; }

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _showEmpty;
    [ObservableProperty] private string _emptyText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorText = "";
    [ObservableProperty] private bool _hasError;

    public BuilderViewModel(SoftwareService sw)
    {
        _sw = sw;
        View = System.Windows.Data.CollectionViewSource.GetDefaultView(Items);
        // The filter reads SearchText each time it runs, so a new search only applies after
        // View.Refresh.
        View.Filter = o => o is BlockItemVm i && (string.IsNullOrWhiteSpace(SearchText) || i.Matches(SearchText));
    }

    partial void OnSearchTextChanged(string value)
    {
        // Refresh must run before UpdateEmpty, which counts the filtered view.
        View.Refresh();
        UpdateEmpty();
    }

    private void UpdateEmpty()
    {
        // This counts the filtered view, so a search with no hits also shows the empty text.
        ShowEmpty = !View.Cast<object>().Any();
        // An empty collection and an empty search result get different messages.
        EmptyText = Items.Count == 0
            ? "Noch keine Bausteine. Über „Quellen“ einen Ordner mit .exe- oder .msi-Dateien anbinden, den Rest bereitet der Controller vor."
            : $"Keine Treffer für „{SearchText.Trim()}“.";
    }

    public async Task ReloadAsync()
    {
        IsBusy = true;
        HasError = false;
        try
        {
            var result = await _sw.LoadAsync();
            // The list is cleared only after LoadAsync has returned, so a load that throws keeps
            // the previous list.
            Items.Clear();
            foreach (var m in result.Modules.OrderBy(m => m.App.Name, StringComparer.CurrentCultureIgnoreCase))
                Items.Add(new BlockItemVm(m));
            // Partial errors are shown next to the modules that did load.
            if (result.Errors.Count > 0)
            {
                ErrorText = string.Join("\n", result.Errors);
                HasError = true;
            }
        }
        catch (Exception ex) when (ex is SoftwareException or AccessDeniedException or IOException)
        {
            ErrorText = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
            // This runs on success and on failure, so the spinner stops and the empty text matches
            // the final list.
            UpdateEmpty();
        }
    }

    /// <summary>
    /// Read-only blocks are left out of the count because they cannot be approved here.
    /// </summary>
    public int Unapproved => Items.Count(i => i.Editable && !i.Approved);
}

public partial class ModuleBuilderPage
{
    /// <summary>
    /// Vm is static, so the list and the search text persist across page instances. Each Loaded
    /// still triggers a reload.
    /// </summary>
    public static BuilderViewModel Vm { get; } = new(App.Sw);

    public ModuleBuilderPage()
    {
        DataContext = Vm;
        InitializeComponent();
        Loaded += async (_, _) => await Vm.ReloadAsync();
    }

    // Strg+F fokussiert das Suchfeld.
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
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
            Vm.SearchText = "";
            e.Handled = true;
        }
    }

    private async void Stores_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new StoresDialog { Owner = System.Windows.Window.GetWindow(this) };
        dlg.ShowDialog();
        // Quellen können Bausteine hinzufügen oder entfernen
        await Vm.ReloadAsync();
        await App.Vm.LoadCustomAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BlockItemVm it }) return;
        var dlg = new BlockDialog(it.Source) { Owner = System.Windows.Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        await Guard(() => App.Sw.SaveApp(it.Source.Store, dlg.Result, dlg.ExtraFiles));
    }

    private async void ToggleApprove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: BlockItemVm it }) return;
        // The new state is derived from the value shown in the list, which may be older than the
        // store.
        await Guard(() => App.Sw.SetApproved(it.Source.Store, it.App.Id, !it.Approved));
    }

    private async void ApproveAll_Click(object sender, RoutedEventArgs e)
    {
        var n = Vm.Unapproved;
        if (n == 0)
        {
            System.Windows.MessageBox.Show("Es gibt keine Bausteine, die noch freigegeben werden müssen.", "Modulerstellung");
            return;
        }

        if (System.Windows.MessageBox.Show(
                $"{n} noch nicht freigegebene Bausteine freigeben?\nBenutzer-Controller können sie danach installieren. " +
                "Bausteine ohne bekannte Installationsparameter werden übersprungen.",
                "Alle freigeben", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        await Guard(() =>
        {
            // Each store is handled once, and only stores that SoftwareService.IsFolder accepts.
            // Other stores keep their unapproved blocks.
            foreach (var store in Vm.Items.Select(i => i.Source.Store).DistinctBy(s => s.Id).Where(SoftwareService.IsFolder))
                App.Sw.ApproveAll(store);
        });
    }

    /// <summary>
    /// Only the listed exception types become a warning. In every case both lists are reloaded so
    /// they show what was actually saved.
    /// </summary>
    private async Task Guard(Action change)
    {
        try { change(); }
        catch (Exception ex) when (ex is SoftwareException or AccessDeniedException or IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(ex.Message, "Modulerstellung", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await Vm.ReloadAsync();
        await App.Vm.LoadCustomAsync();
    }
}
