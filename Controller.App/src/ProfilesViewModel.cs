/*
 * Backs the profiles page. It loads saved drafts from ProfileService into an observable list and
 * exposes a filtered view of that list for binding. It also builds a status line for the profile
 * applied on this machine. Each search change refreshes the filter and recomputes the empty-state
 * text, which tells having no profiles apart from having no matches.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Talvitix.Suite.Core;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace Controller.App;

/// <summary>Profiles page: saved profile drafts and the profile applied on this machine.</summary>
public sealed partial class ProfilesViewModel : ObservableObject
{
    private readonly ProfileService _svc;

    public ProfilesViewModel(ProfileService svc)
    {
        _svc = svc;
        View = CollectionViewSource.GetDefaultView(Items);
        // The filter reads SearchText on every refresh, so an empty or whitespace-only search
        // shows every item.
        View.Filter = o => o is ProfileItemVm item && (string.IsNullOrWhiteSpace(SearchText) || item.Matches(SearchText));
        Reload();
    }

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _showEmpty;
    [ObservableProperty] private string _emptyText = "";
    [ObservableProperty] private string _appliedText = "";

    public ObservableCollection<ProfileItemVm> Items { get; } = [];

    public ICollectionView View { get; }

    public void Reload()
    {
        Items.Clear();
        foreach (var draft in _svc.Drafts())
            Items.Add(new ProfileItemVm(draft));
        var applied = _svc.Applied();
        AppliedText = applied is null
            ? "Auf diesem Rechner ist kein Profil angewendet."
            : $"Angewendet: {applied.Name}, Revision {applied.Revision} ({applied.AppliedAt:dd.MM.yyyy HH:mm})"
              + (applied.Success ? "" : ", mit Fehlern");
        UpdateEmpty();
    }

    partial void OnSearchTextChanged(string value) { View.Refresh(); UpdateEmpty(); }

    private void UpdateEmpty()
    {
        // Counts what the filtered view yields, not Items, so matches decide visibility;
        // Items.Count only picks which message is shown.
        ShowEmpty = !View.Cast<object>().Any();
        EmptyText = Items.Count == 0
            ? "Noch keine Profile. Mit „Profil erstellen“ ein Profil für andere Rechner anlegen und exportieren."
            : $"Keine Treffer für „{SearchText.Trim()}“.";
    }
}
