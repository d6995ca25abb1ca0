using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>Kachel eines Feed-Moduls in der Modulliste.</summary>
public sealed class ModuleItemVm : ITile
{
    public ModuleInfo Info { get; }
    public ModuleItemVm(MainViewModel vm, ModuleInfo info) => Info = info;

    public string Title => string.IsNullOrWhiteSpace(Info.Title) ? Info.Name : Info.Title;
    public string PolicyKey => Info.Id;

    /// <summary>Every space-separated term must occur in title, id, description or publisher.</summary>
    public bool Matches(string q) => q.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .All(t => $"{Title} {Info.Id} {Info.Description} {Info.Publisher}".Contains(t, StringComparison.CurrentCultureIgnoreCase));
}

/// <summary>Kachel eines Katalog-Programms (Softwarequelle) in der Modulliste.</summary>
public sealed class CustomModuleItemVm : ITile
{
    public CustomModule Source { get; }
    public CustomModuleItemVm(MainViewModel vm, CustomModule source) => Source = source;

    public string Title => Source.App.Name;
    public string PolicyKey => ModulePolicy.AppKey(Source.App.Id);

    /// <summary>Every space-separated term must occur in name, publisher or source name.</summary>
    public bool Matches(string q) => q.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .All(t => $"{Title} {Source.App.Publisher} {Source.Store.Name}".Contains(t, StringComparison.CurrentCultureIgnoreCase));
}
