/*
 * Two tile view models for the module list: one wraps a feed module's ModuleInfo, the other a
 * catalog program from a software source, and both give the list the same ITile surface of title,
 * icon, policy key, status, install button and search matching. Each holds only the owning
 * MainViewModel and the wrapped record, and hands every command back to MainViewModel to run.
 * Search splits the query on spaces and needs every term somewhere in the tile's text, ignoring
 * case; an empty query has no terms, so every tile matches.
 */
using CommunityToolkit.Mvvm.Input;
using Talvitix.Suite.Core;

namespace Controller.App;

/// <summary>Kachel eines Feed-Moduls in der Modulliste.</summary>
public sealed partial class ModuleItemVm : ITile
{
    private readonly MainViewModel _vm;
    public ModuleInfo Info { get; }
    public ModuleItemVm(MainViewModel vm, ModuleInfo info) { _vm = vm; Info = info; }

    /// <summary>
    /// A blank or whitespace-only Title falls back to the module's Name.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Info.Title) ? Info.Name : Info.Title;
    public string? IconPath => Info.IconPath;
    /// <summary>
    /// Feed modules use their plain ID as policy key, while catalog tiles pass their app ID through
    /// ModulePolicy.AppKey instead.
    /// </summary>
    public string PolicyKey => Info.Id;
    public string PolicyText => _vm.PolicyLabel(PolicyKey);

    /// <summary>
    /// Example: UpdateAvailable with AvailableVersion 2.1 gives "Update auf 2.1"; any status not
    /// listed, NotInstalled included, falls to the last arm.
    /// </summary>
    public string StatusText => Info.Status switch
    {
        ModuleStatus.Installed => "Installiert " + Info.InstalledVersion,
        ModuleStatus.UpdateAvailable => "Update auf " + Info.AvailableVersion,
        ModuleStatus.Running => "Läuft",
        _ => "Nicht installiert",
    };
    public Wpf.Ui.Controls.ControlAppearance StatusAppearance => Info.Status switch
    {
        ModuleStatus.Installed or ModuleStatus.Running => Wpf.Ui.Controls.ControlAppearance.Success,
        ModuleStatus.UpdateAvailable => Wpf.Ui.Controls.ControlAppearance.Caution,
        _ => Wpf.Ui.Controls.ControlAppearance.Secondary,
    };

    // The tiles are rebuilt whenever a status changes (MainViewModel.Reload), so these need no
    // change notification.
    public bool CanInstall => Info.Status is ModuleStatus.NotInstalled or ModuleStatus.UpdateAvailable;
    public string InstallText => Info.Status == ModuleStatus.UpdateAvailable ? "Aktualisieren" : "Installieren";
    /// <summary>
    /// Starting is also offered while an update is pending, so the installed older version can
    /// still be run.
    /// </summary>
    public bool CanStart => Info.Status is ModuleStatus.Installed or ModuleStatus.UpdateAvailable;
    public bool CanStop => Info.Status == ModuleStatus.Running;

    /// <summary>Every space-separated term must occur in title, id, description or publisher.</summary>
    public bool Matches(string q) => q.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .All(t => $"{Title} {Info.Id} {Info.Description} {Info.Publisher}".Contains(t, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// The toolkit generates InstallCommand from this method; the text passed along names the tile
    /// while RunAsync performs the install.
    /// </summary>
    [RelayCommand]
    private Task InstallAsync() => _vm.RunAsync(() => _vm.Service.InstallOrUpdateAsync(Info.Id), Title + " wird installiert …");

    /// <summary>
    /// Start and Stop are synchronous service calls wrapped in a completed task so they take the
    /// same RunAsync path as installs, with no status text.
    /// </summary>
    [RelayCommand]
    private Task StartAsync() => _vm.RunAsync(() => { _vm.Service.Start(Info.Id); return Task.CompletedTask; }, null);

    [RelayCommand]
    private Task StopAsync() => _vm.RunAsync(() => { _vm.Service.Stop(Info.Id); return Task.CompletedTask; }, null);
}

/// <summary>Kachel eines Katalog-Programms (Softwarequelle) in der Modulliste.</summary>
public sealed partial class CustomModuleItemVm : ITile
{
    private readonly MainViewModel _vm;
    public CustomModule Source { get; }
    public CustomModuleItemVm(MainViewModel vm, CustomModule source) { _vm = vm; Source = source; }

    public string Title => Source.App.Name;
    public string? IconPath => _vm.Software.CachedIcon(Source);
    public string PolicyKey => ModulePolicy.AppKey(Source.App.Id);
    public string PolicyText => _vm.PolicyLabel(PolicyKey);

    public string StatusText => Source.State switch
    {
        SoftwareState.Installed => "Installiert " + Source.InstalledVersion,
        SoftwareState.UpdateAvailable => "Update auf " + Source.App.Version,
        _ => "Nicht installiert",
    };
    public Wpf.Ui.Controls.ControlAppearance StatusAppearance => Source.State switch
    {
        SoftwareState.Installed => Wpf.Ui.Controls.ControlAppearance.Success,
        SoftwareState.UpdateAvailable => Wpf.Ui.Controls.ControlAppearance.Caution,
        _ => Wpf.Ui.Controls.ControlAppearance.Secondary,
    };

    /// <summary>
    /// Every state other than Installed enables the button, and InstallText picks the label for the
    /// update case.
    /// </summary>
    public bool CanInstall => Source.State != SoftwareState.Installed;
    public string InstallText => Source.State == SoftwareState.UpdateAvailable ? "Aktualisieren" : "Installieren";

    /// <summary>Every space-separated term must occur in name, publisher or source name.</summary>
    public bool Matches(string q) => q.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .All(t => $"{Title} {Source.App.Publisher} {Source.Store.Name}".Contains(t, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Catalog installs go to MainViewModel.InstallCustomAsync with the whole tile rather than
    /// through RunAsync here.
    /// </summary>
    [RelayCommand]
    private Task InstallAsync() => _vm.InstallCustomAsync(this);
}
