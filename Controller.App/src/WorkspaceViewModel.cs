/*
 * Row and list view models for workspace connections. ResourceItemVm wraps one WorkspaceResource
 * and supplies its labels, icon colours, test status and search matching. WorkspaceViewModel owns
 * Items and a filtered default view over them. It rebuilds Items from the store on construction,
 * on Reload and after each Save or Delete, carrying over the last test status of enabled resources
 * by Id. Tests run through WorkspaceViewModel.TestAsync, which also drives each row's busy state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talvitix.Suite.Core;
using Wpf.Ui.Controls;

namespace Controller.App;

public sealed partial class ResourceItemVm : ObservableObject
{
    /// <summary>
    /// This back-reference is used only to route the row's test command to the owning workspace.
    /// </summary>
    private readonly WorkspaceViewModel _ws;
    public WorkspaceResource Resource { get; }

    [ObservableProperty] private string _statusText = "Nicht geprüft";
    [ObservableProperty] private ControlAppearance _statusAppearance = ControlAppearance.Secondary;
    [ObservableProperty] private string _statusDetail = "";
    [ObservableProperty] private bool _isTesting;
    [ObservableProperty] private string _primaryText = "Testen";

    /// <summary>
    /// The owner computes sharedText because it needs the module names.
    /// </summary>
    public ResourceItemVm(WorkspaceViewModel ws, WorkspaceResource r, string sharedText)
    {
        _ws = ws;
        Resource = r;
        SharedText = sharedText;
        RefreshStatus();
    }

    public string Title => Resource.Name;
    public string TypeLabel => ResourceCatalog.Get(Resource.Type).Label;
    public string KindLabel => ResourceCatalog.KindLabel(Resource.Kind);
    public string Target => Resource.Target;
    public string SharedText { get; }

    public SymbolRegular KindSymbol => Resource.Kind switch
    {
        ResourceKind.Database      => SymbolRegular.Database24,
        ResourceKind.Siem           => SymbolRegular.ShieldLock24,
        ResourceKind.FileShare  => SymbolRegular.Folder24,
        ResourceKind.Directory    => SymbolRegular.Desktop24,
        ResourceKind.Mail    => SymbolRegular.Mail24,
        _                        => SymbolRegular.PlugConnected24,
    };

    private Color KindColor => Resource.Kind switch
    {
        ResourceKind.Database => Color.FromRgb(0x3D, 0x9B, 0xFF),
        ResourceKind.Siem => Color.FromRgb(0xFF, 0x5A, 0x5F),
        ResourceKind.FileShare => Color.FromRgb(0xFF, 0xA7, 0x2E),
        ResourceKind.Directory => Color.FromRgb(0xB3, 0x6B, 0xFF),
        ResourceKind.Mail => Color.FromRgb(0x2E, 0xCC, 0xA5),
        _ => Color.FromRgb(0x9A, 0xA7, 0xB5),
    };
    public Brush IconBrush => Frozen(new SolidColorBrush(KindColor));
    /// <summary>
    /// Same hue as the icon, with alpha 0x2E (about 18% opacity), for the tile background.
    /// </summary>
    public Brush IconBackground => Frozen(new SolidColorBrush(Color.FromArgb(0x2E, KindColor.R, KindColor.G, KindColor.B)));

    /// <summary>
    /// A new brush is built on every getter call, and freezing makes it immutable.
    /// </summary>
    static Brush Frozen(Brush b) { b.Freeze(); return b; }

    /// <summary>
    /// Only the disabled case is set here; an enabled row keeps its default or carried-over status.
    /// </summary>
    public void RefreshStatus()
    {
        if (!Resource.Enabled) { StatusText = "Deaktiviert"; StatusAppearance = ControlAppearance.Secondary; }
    }

    public void SetResult(TestResult r)
    {
        StatusText = r.Ok ? "Erreichbar" : "Nicht erreichbar";
        StatusAppearance = r.Ok ? ControlAppearance.Success : ControlAppearance.Danger;
        StatusDetail = r.Message;
    }

    /// <summary>
    /// For "db prod", both "db" and "prod" must appear somewhere in hay. A blank query has no
    /// words, so All returns true. Because StatusText is included, "erreichbar" matches both
    /// "Erreichbar" and "Nicht erreichbar".
    /// </summary>
    public bool Matches(string query)
    {
        // Jedes Wort der Suche muss vorkommen
        var hay = $"{Title} {TypeLabel} {KindLabel} {Target} {Resource.Notes} {SharedText} {StatusText}";
        return query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(t => hay.Contains(t, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// The generated TestCommand for the row button.
    /// </summary>
    [RelayCommand]
    private Task TestAsync() => _ws.TestAsync(this);
}

public sealed partial class WorkspaceViewModel : ObservableObject
{
    private readonly ModuleService _svc;
    public ICollectionView View { get; }
    public ObservableCollection<ResourceItemVm> Items { get; } = new();

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty] private bool _showEmpty;
    [ObservableProperty] private string _emptyText = "";

    /// <summary>
    /// This generated hook reapplies the filter and recomputes the empty state whenever the search
    /// changes.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        View.Refresh();
        UpdateEmpty();
    }

    public WorkspaceViewModel(ModuleService svc)
    {
        _svc = svc;
        View = CollectionViewSource.GetDefaultView(Items);
        // A blank search shows every row; otherwise each row decides through Matches.
        View.Filter = o => o is ResourceItemVm r
            && (string.IsNullOrWhiteSpace(SearchText) || r.Matches(SearchText));
        Reload();
    }

    /// <summary>Module, die Verbindungen verwenden können.</summary>
    public IReadOnlyList<(string Id, string Title)> ModuleChoices() =>
        _svc.List().Select(m => (m.Id, string.IsNullOrWhiteSpace(m.Title) ? m.Name : m.Title)).ToList();

    /// <summary>
    /// "*" means all modules and an empty list means none. Otherwise ids map to titles, and unknown
    /// ids are shown as they are. For ["a","x"] with only "a" known as "Audit", the result is "Nur:
    /// Audit, x".
    /// </summary>
    string SharedText(WorkspaceResource r)
    {
        if (r.Modules.Contains("*")) return "Allen Modulen bereitgestellt";
        if (r.Modules.Count == 0) return "Keinem Modul bereitgestellt";
        var names = ModuleChoices().ToDictionary(m => m.Id, m => m.Title);
        return "Nur: " + string.Join(", ", r.Modules.Select(id => names.GetValueOrDefault(id, id)));
    }

    public void Reload()
    {
        // letzte Testergebnisse behalten
        var prev = Items.ToDictionary(i => i.Resource.Id,
            i => (i.StatusText, i.StatusAppearance, i.StatusDetail));
        // Items are rebuilt as new objects, so references held from before a reload no longer
        // point into the list.
        Items.Clear();
        foreach (var r in _svc.Workspace.Load().OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ResourceItemVm(this, r, SharedText(r));
            // Disabled resources take "Deaktiviert" from the constructor instead of an old result.
            if (r.Enabled && prev.TryGetValue(r.Id, out var p))
            {
                (item.StatusText, item.StatusAppearance, item.StatusDetail) = p;
            }
            Items.Add(item);
        }
        UpdateEmpty();
    }

    void UpdateEmpty()
    {
        // ShowEmpty counts the filtered view; EmptyText tells an empty store apart from a search
        // with no hits.
        ShowEmpty = !View.Cast<object>().Any();
        EmptyText = Items.Count == 0
            ? "Noch keine Verbindungen. Mit „Hinzufügen“ Datenbanken, SIEM-Server oder Dateifreigaben anbinden. Die Module rufen sie beim Controller ab."
            : $"Keine Treffer für „{SearchText.Trim()}“.";
    }

    // ---------------------------------------------------------------- Aktionen

    public void Save(WorkspaceResource r, string secret)
    {
        // If the store throws, Reload is skipped and the list stays as it was.
        _svc.Workspace.Save(r, secret);
        Reload();
    }

    public void Delete(WorkspaceResource r)
    {
        _svc.Workspace.Delete(r.Id);
        Reload();
    }

    public string SecretOf(WorkspaceResource r) => _svc.Workspace.GetSecret(r);

    /// <summary>Test einer einzelnen Ressource.</summary>
    public async Task TestAsync(ResourceItemVm item)
    {
        // A second call while a test is running returns at once, whether it comes from the button
        // or from TestAllAsync.
        if (item.IsTesting) return;
        item.IsTesting = true;
        item.PrimaryText = "Prüfe …";
        try
        {
            // If the tester throws, the status stays unchanged, finally restores the button and
            // the exception propagates.
            item.SetResult(await ResourceTester.TestAsync(item.Resource));
        }
        finally
        {
            item.IsTesting = false;
            item.PrimaryText = "Testen";
        }
    }

    /// <summary>
    /// Enabled rows are tested concurrently, and the task completes once every test has finished.
    /// </summary>
    public Task TestAllAsync() =>
        Task.WhenAll(Items.Where(i => i.Resource.Enabled).Select(TestAsync));
}
