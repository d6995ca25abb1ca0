using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talvitix.Suite.Core;

namespace Controller.App;

public sealed partial class MainViewModel : ObservableObject
{
    public ModuleService Service { get; }
    public SoftwareService Software { get; }
    public bool IsAdmin => Service.Role.IsAdmin;

    public ObservableCollection<object> Modules { get; } = new();
    public ICollectionView ModulesView { get; }

    private IReadOnlyList<CustomModule> _custom = Array.Empty<CustomModule>();

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _showEmpty;
    [ObservableProperty] private string _emptyText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _busyText = "";
    [ObservableProperty] private string _errorText = "";
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _feedLocation;
    [ObservableProperty] private string _footer = "";
    [ObservableProperty] private string _licenseKeyInput = "";
    [ObservableProperty] private string _licenseStatus = "";
    [ObservableProperty] private string _licenseDetail = "";
    [ObservableProperty] private bool _licenseOk;
    [ObservableProperty] private bool _hasLicense;

    private readonly DispatcherTimer _timer;

    public MainViewModel(ModuleService service, SoftwareService software)
    {
        Service = service;
        Software = software;
        ModulesView = CollectionViewSource.GetDefaultView(Modules);
        // Non-admins see only tiles whose policy key is allowed; admins see all. A blank search
        // matches everything.
        ModulesView.Filter = o =>
        {
            if (o is not ITile t)
            {
                return false;
            }

            if (!IsAdmin && !Service.Policy.Allowed(t.PolicyKey))
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(SearchText) || t.Matches(SearchText);
        };
        _feedLocation = service.Settings.FeedLocation;
        // Polls every two seconds for changes made outside this view model; Reload skips unchanged
        // data cheaply.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => Reload();
        _timer.Start();
        Reload();
        RefreshLicense();
        Footer = $"Controller {service.ControllerVersion} · {ControllerRole.Label(service.Role.Kind)}";
        // Fire-and-forget: catalog load errors are reported through ErrorText inside
        // LoadCustomAsync, not through the task.
        _ = LoadCustomAsync();
    }

    partial void OnSearchTextChanged(string value)
    {
        ModulesView.Refresh();
        UpdateEmpty();
    }

    private void UpdateEmpty()
    {
        ShowEmpty = !ModulesView.Cast<object>().Any();
        EmptyText = string.IsNullOrWhiteSpace(SearchText)
            ? "Keine Module gefunden. Feed-Adresse unter Einstellungen prüfen oder eine Softwarequelle anbinden."
            : $"Keine Treffer für „{SearchText.Trim()}“.";
    }

    // ---- Programmlizenz ----

    private void RefreshLicense()
    {
        LicenseInfo? li = Service.License.Current();
        HasLicense = li != null;
        LicenseOk = li?.Valid == true;
        if (li == null)
        {
            LicenseStatus = "Keine Lizenz aktiviert (Standard-Funktionen der Module)";
            LicenseDetail = "";
        }
        else if (!li.Valid)
        {
            LicenseStatus = "Lizenz ungültig";
            LicenseDetail = li.Error ?? "";
        }
        else
        {
            LicensePayload p = li.Payload!;
            LicenseStatus = $"Lizenz aktiv: {p.Customer}";
            // A "*" feature list means all modules. A null expiry means the licence is unlimited.
            LicenseDetail = $"Edition {p.Edition}, Module: {(p.Features.Contains("*") ? "alle" : string.Join(", ", p.Features))}, Benutzer: {p.Seats}, gültig bis: {p.Expires?.ToString("dd.MM.yyyy") ?? "unbefristet"}";
        }
    }

    [RelayCommand]
    private void ActivateLicense()
    {
        HasError = false;
        LicenseInfo li = Service.License.Activate(LicenseKeyInput);
        if (!li.Valid)
        {
            ErrorText = li.Error ?? "Lizenz ungültig.";
            HasError = true;
        }
        else
        {
            LicenseKeyInput = "";
        }

        RefreshLicense();
        // The licence is not part of the reload signature, so a forced reload is needed for tiles
        // to reflect the new state.
        Reload(true);
    }

    [RelayCommand]
    private void RemoveLicense()
    {
        Service.License.Remove();
        RefreshLicense();
        Reload(true);
    }

    public async Task RunAsync(Func<Task> action, string busy)
    {
        HasError = false;
        // A null busy text runs the action without the busy overlay.
        IsBusy = busy != null;
        BusyText = busy ?? "";
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is SignatureException or FeedException or InstallException or SoftwareException
                                       or AccessDeniedException or HttpRequestException or IOException
                                       or InvalidOperationException or TaskCanceledException)
        {
            ErrorText = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
            // The finally reload is not forced, so the UI updates only if the action changed the
            // signature.
            Reload();
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        await LoadCustomAsync();
        await Service.RefreshFeedAsync();
    }, "Feed und Softwarequellen werden geprüft …").ContinueWith(_ => System.Windows.Application.Current.Dispatcher.InvokeAsync(RefreshPolicyAsync).Task.Unwrap(), TaskScheduler.Default).Unwrap();

    // ---- Softwarequellen ----

    public async Task LoadCustomAsync()
    {
        try
        {
            CustomLoadResult result = await Software.LoadAsync();
            _custom = result.Modules;
            // The first reload shows catalog entries before their icons are fetched; the later
            // reload picks up the cached icons.
            Reload(true);
            await Software.EnsureIconsAsync(_custom);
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

        Reload(true);
    }

    public async Task InstallCustomAsync(CustomModuleItemVm vm)
    {
        HasError = false;
        IsBusy = true;
        BusyText = $"{vm.Title} wird vorbereitet …";
        InstallPlan? plan = null;
        try
        {
            plan = await Software.PrepareInstallAsync(
                vm.Source,
                new Progress<double>(p => BusyText = $"{vm.Title}: laden und prüfen … {(int)(p * 100)} %"));

            // An invalid signature blocks the install before the dialog. An unsigned installer
            // (None) still reaches the confirmation, which shows a warning icon.
            if (plan.Signature.Status == SignatureStatus.Invalid)
            {
                throw new SoftwareException(
                    $"Die Signatur des Installers ist ungültig (Datei verändert oder nicht vertrauenswürdig). Die Installation wurde blockiert.");
            }

            // Busy is cleared before the modal dialog, which must not sit behind the busy overlay.
            // If the user declines, the finally block still deletes the prepared files.
            IsBusy = false;
            if (!ConfirmInstall(plan))
            {
                return;
            }

            IsBusy = true;
            BusyText = $"{vm.Title} wird installiert … (bitte Administratorabfrage bestätigen)";
            await Software.Installer.RunAsync(plan, elevate: true);
            (SoftwareState state, _) = Software.Recheck(vm.Source.App);
            await LoadCustomAsync();
            if (state == SoftwareState.NotInstalled)
            {
                ErrorText = $"Die Installation von {vm.Title} wurde beendet, das Programm wird aber nicht als installiert erkannt. Erkennungsregel in der Modulerstellung prüfen.";
                HasError = true;
            }
        }
        catch (Exception ex) when (ex is SoftwareException or AccessDeniedException or IOException or HttpRequestException or InvalidOperationException)
        {
            ErrorText = ex.Message;
            HasError = true;
        }
        finally
        {
            // plan is null when preparation threw, so there is nothing to clean up in that case.
            if (plan != null)
            {
                SoftwareInstaller.Cleanup(plan);
            }

            IsBusy = false;
        }
    }

    private static bool ConfirmInstall(InstallPlan p)
    {
        string sig = p.Signature.Status switch
        {
            SignatureStatus.None => "NICHT SIGNIERT, nur installieren, wenn Sie der Quelle vertrauen",
            SignatureStatus.Valid => $"gültig, Herausgeber: {p.Signature.Signer}",
            _ => "ungültig",
        };
        string text =
            $"Programm: {p.App.Name} {p.App.Version}\nHersteller: {p.App.Publisher ?? "unbekannt"}\n" +
            $"Quelle: {p.Store.Name} (Katalog {(p.CatalogTrust == CatalogTrust.Signed ? "signiert" : "nicht signiert")})\n" +
            $"Signatur des Installers: {sig}\nPrüfsumme (SHA-256): {p.App.Sha256[..16]}… stimmt mit dem Katalog überein\n\n" +
            $"Befehl:\n{Path.GetFileName(p.Executable)} {p.Arguments}\n\nInstallation jetzt mit Administratorrechten starten?";
        return System.Windows.MessageBox.Show(text, "Installation bestätigen",
            System.Windows.MessageBoxButton.YesNo,
            p.Signature.Status == SignatureStatus.Valid ? System.Windows.MessageBoxImage.Question : System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
    }

    [RelayCommand]
    private void SaveSettings()
    {
        Service.SaveSettings(new SuiteSettings { FeedLocation = FeedLocation.Trim() });
        _ = RefreshAsync();
    }

    public string PolicyLabel(string key) => !Service.Policy.Active ? ""
        : Service.Policy.ModeOf(key) switch { ModuleMode.Mandatory => "Pflicht", ModuleMode.Optional => "Optional", _ => "Nicht zugeordnet" };

    /// <summary>
    /// Pflichtmodule automatisch nachinstallieren: fehlt eines, wird es installiert.
    /// </summary>
    public async Task RefreshPolicyAsync()
    {
        try
        {
            var server = App.AssignmentServer;
            if (server != null)
            {
                await App.Pr.RefreshPolicyAsync(server);
            }
            Reload(true);
            ModulesView.Refresh();
            UpdateEmpty();
            // Keys starting with "app:" are skipped here, so only feed modules are installed
            // automatically; catalog programs always need the confirmed elevated install path.
            var required = Service.Policy.RequiredKeys().Where(k => !k.StartsWith("app:"));
            foreach (string key in required)
            {
                ModuleInfo? module = Service.List().FirstOrDefault(x => x.Id == key);
                // A required key missing from Service.List() is skipped silently. Only modules
                // with no installed version are installed; outdated ones are left alone.
                if (module != null && module.InstalledVersion == null)
                {
                    BusyText = $"Pflichtmodul {(string.IsNullOrWhiteSpace(module.Title) ? module.Name : module.Title)} wird installiert …";
                    IsBusy = true;
                    try
                    {
                        // Each module's failure is caught on its own, so one failing install does
                        // not stop the rest. The error shown is that of the last failure.
                        await Service.InstallOrUpdateAsync(key);
                    }
                    catch (Exception ex) when (ex is SignatureException or FeedException or InstallException
                                                   or HttpRequestException or IOException or InvalidOperationException)
                    {
                        ErrorText = $"Pflichtmodul {key} konnte nicht installiert werden: {ex.Message}";
                        HasError = true;
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
            }

            Reload(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
        }
    }

    private string _lastSig = "";

    /// <summary>
    /// Rebuilds the tile list only when a signature string of everything shown has changed, so the
    /// two-second timer costs a Service.List() call but no UI churn. The signature covers feed
    /// module state, the policy fetch time and custom catalog state including whether an icon is
    /// cached. Pass force after changing data the signature does not capture, such as the licence.
    /// </summary>
    private void Reload(bool force = false)
    {
        IReadOnlyList<ModuleInfo> list = Service.List();
        string sig = string.Join('|', list.Select(l => $"{l.Id}:{l.Status}:{l.InstalledVersion}:{l.AvailableVersion}:{l.Premium}:{l.IconPath}")) + "#"
                     + Service.Policy.Load()?.FetchedAt.ToString("O") + "#"
                     + string.Join('|', _custom.Select(c => $"{c.Store.Id}:{c.App.Id}:{c.State}:{c.InstalledVersion}:{c.App.Approved}:{c.App.Version}:{Software.CachedIcon(c) is not null}"));
        // Clearing and re-adding recreates every item view model, so per-item UI state is lost on
        // each rebuild. Skipping when the signature matches keeps that state stable between ticks.
        if (sig == _lastSig && !force)
        {
            return;
        }
        _lastSig = sig;
        Modules.Clear();
        foreach (ModuleInfo l in list)
        {
            Modules.Add(new ModuleItemVm(this, l));
        }

        // Feed modules keep the order returned by the service; catalog programs always follow
        // them, sorted by name case-insensitively in the current culture.
        foreach (CustomModule c in _custom.OrderBy(c => c.App.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Modules.Add(new CustomModuleItemVm(this, c));
        }

        UpdateEmpty();
    }
}
