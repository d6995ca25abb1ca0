/*
 * Loads the software modules through the service, wraps each in a BlockItemVm sorted by app name
 * (case-insensitive, current culture) and shows them through a filtered collection view. The
 * search text drives the filter, and every reload or search change recomputes the empty-state flag
 * and message. Partial load errors and the three handled exception types become error text. Other
 * exceptions pass to the caller after the busy flag is reset.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>
/// Listet die Bausteine der Adminquellen. Noch nicht freigegebene Bausteine können hier
/// freigegeben werden.
/// </summary>
public sealed partial class BuilderViewModel : ObservableObject
{
    private readonly SoftwareService _sw;

    public BuilderViewModel(SoftwareService sw)
    {
        _sw = sw;
        // GetDefaultView returns the same view for every binding to Items, so this filter also
        // applies to those bindings.
        View = CollectionViewSource.GetDefaultView(Items);
        // A blank or whitespace search shows every item; otherwise BlockItemVm.Matches decides,
        // and non-BlockItemVm objects are always hidden.
        View.Filter = o => o is BlockItemVm i && (string.IsNullOrWhiteSpace(SearchText) || i.Matches(SearchText!));
    }

    public ICollectionView View { get; }
    public ObservableCollection<BlockItemVm> Items { get; } = [];

    [ObservableProperty]
    private bool _showEmpty;

    [ObservableProperty]
    private string _emptyText = "";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _errorText = "";

    [ObservableProperty]
    private string _searchText = "";

    private void UpdateEmpty()
    {
        // This checks the filtered view, so ShowEmpty is also true when a search hides every item.
        ShowEmpty = !View.Cast<object>().Any();
        // With no items at all, the message points to the sources page; otherwise it names the
        // trimmed search text that found nothing.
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
            var loaded = await _sw.LoadAsync();
            // The list is cleared only after LoadAsync returns, so a throwing load keeps the
            // previous items.
            Items.Clear();
            foreach (var module in loaded.Modules.OrderBy(m => m.App.Name, StringComparer.CurrentCultureIgnoreCase))
                Items.Add(new(module));
            // Loaded modules are still listed when the result also carries errors, and each error
            // goes on its own line.
            if (loaded.Errors.Count > 0)
            {
                ErrorText = string.Join("\n", loaded.Errors);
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
            // This runs in finally, so the empty state also reflects a failed load.
            UpdateEmpty();
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        // The filter reads SearchText, but the view does not track it, so the filter must be
        // reapplied by hand.
        View.Refresh();
        UpdateEmpty();
    }

    /// <summary>
    /// Counts over all items on each read, ignoring the search filter.
    /// </summary>
    public int Unapproved => Items.Count(i => i.Editable && !i.Approved);
}
