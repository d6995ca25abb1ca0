/*
 * Presents feed modules from ModuleService and custom software entries from SoftwareService as one
 * filtered tile list, and tracks licence and lock state for a WPF window. A two-second
 * DispatcherTimer polls the lock gate and calls Reload, which rebuilds the tiles only when a
 * signature string built from every shown value changes. Long operations set IsBusy and BusyText,
 * catch a fixed set of exception types into ErrorText and HasError, and then reload so the tiles
 * reflect the new state. The constructor creates the view and its filter before the first Reload,
 * then loads custom software in the background.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talvitix.Suite.Core;

namespace Controller.App;

public sealed partial class MainViewModel : ObservableObject
{
    public ModuleService Service { get; }
    public SoftwareService Software { get; }
    public bool IsAdmin => Service.Role.IsAdmin;
    public System.ComponentModel.ICollectionView ModulesView { get; }

    /// <summary>
    /// Counts the items the filtered view lets through, not the raw Modules collection, so tiles
    /// hidden by policy or search count as absent; the text is a generic hint when the search is
    /// blank and a no-match message quoting the trimmed search otherwise.
    /// </summary>
    private void UpdateEmpty()
    {
        ShowEmpty = !ModulesView.Cast<object>().Any();
        EmptyText = string.IsNullOrWhiteSpace(SearchText)
            ? "Keine Module gefunden. Feed-Adresse unter Einstellungen prüfen oder eine Softwarequelle anbinden."
            : "Keine Treffer für „" + SearchText.Trim() + "“.";
    }
/// <summary>
/// Holds both ModuleItemVm and CustomModuleItemVm instances; the filter keeps only items
/// implementing ITile.
/// </summary>
public ObservableCollection<object> Modules { get; } = new();
    /// <summary>
    /// Starts empty so Reload works before the background load finishes, and keeps its previous
    /// value when LoadCustomAsync throws.
    /// </summary>
    private IReadOnlyList<CustomModule> _custom = Array.Empty<CustomModule>();
    [ObservableProperty] private bool _showEmpty;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _emptyText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _busyText = "";
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorText = "";
    [ObservableProperty] private string _feedLocation;
    [ObservableProperty] private string _footer = "";
    [ObservableProperty] private string _licenseKeyInput = "";
    [ObservableProperty] private string _licenseStatus = "";
    [ObservableProperty] private string _licenseDetail = "";
    [ObservableProperty] private bool _licenseOk;
    [ObservableProperty] private bool _hasLicense;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private string _lockReason = "";
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    /// <summary>Wird ausgelöst, wenn der Controller aus der zentralen Verwaltung gesperrt oder wieder freigegeben wird.</summary>
    public event Action<bool>? LockChanged;

    public MainViewModel(ModuleService service, SoftwareService software)
    {
        Service = service;
        Software = software;
        ModulesView = System.Windows.Data.CollectionViewSource.GetDefaultView(Modules);
        // Admins see every tile; other users only tiles whose PolicyKey the policy allows; the
        // search text is then matched against whatever remains.
        ModulesView.Filter = o =>
        {
            if (o is not ITile t) return false;
            if (!IsAdmin && !Service.Policy.Allowed(t.PolicyKey)) return false;
            return string.IsNullOrWhiteSpace(SearchText) || t.Matches(SearchText);
        };
        // Assigns the backing field directly, so no property-changed notification is raised during
        // construction.
        _feedLocation = service.Settings.FeedLocation;
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) =>
        {
            CheckLock();
            Reload();
        };
        _timer.Start();
        // The first lock check and load run at once so the window does not show an empty list for
        // two seconds.
        CheckLock();
        Reload();
        RefreshLicense();
        Footer = $"Controller {service.ControllerVersion} · {ControllerRole.Label(service.Role.Kind)}";
        // Fire-and-forget: LoadCustomAsync reports its own expected errors through ErrorText.
        _ = LoadCustomAsync();
    }

    /// <summary>
    /// Generated hook that runs after SearchText changes; the view must refresh before UpdateEmpty,
    /// because UpdateEmpty counts the filtered view.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ModulesView.Refresh();
        UpdateEmpty();
    }

    /// <summary>Prüft, ob die zentral verwaltete Lizenz den Controller sperrt oder wieder freigibt, und passt die Ansicht an.</summary>
    public void CheckLock()
    {
        var locked = Service.Gate.IsLocked;
        // EnforceLock runs on every check while the gate is locked, not only when the state flips.
        if (locked) Service.EnforceLock();
        // The licence text and LockChanged change only on a transition: two consecutive locked
        // checks fire the event once.
        if (locked == IsLocked) return;
        IsLocked = locked;
        LockReason = locked ? Service.Gate.Reason : "";
        RefreshLicense();
        LockChanged?.Invoke(locked);
    }

    private void RefreshLicense()
    {
        var info = Service.License.Current();
        HasLicense = info is not null;
        LicenseOk = info?.Valid == true;
        // Three cases: no licence, an invalid licence whose Error is shown, or a valid licence,
        // either a trial with days left or a full one.
        if (info is null)
        {
            LicenseStatus = "Keine Lizenz aktiviert: Der Controller ist gesperrt";
            LicenseDetail = "Ohne gültige Lizenz sind Module, Verbindungen und BMS-Zugriff nicht verfügbar. Schlüssel eingeben oder ein Profil mit Lizenz einspielen.";
            return;
        }
        if (!info.Valid)
        {
            LicenseStatus = "Lizenz ungültig: Der Controller ist gesperrt";
            LicenseDetail = info.Error ?? "";
            return;
        }
        var p = info.Payload;
        LicenseStatus = info.IsTrial
            ? $"Testversion: noch {info.DaysLeft(DateTimeOffset.UtcNow)} Tage ({p.Customer})"
            : $"Lizenz aktiv: {p.Customer}";
        // A feature list containing "*" is shown as all modules, and a null expiry is shown as
        // unlimited.
        LicenseDetail = $"Edition {p.Edition}, Module: {(p.Features.Contains("*") ? "alle" : string.Join(", ", p.Features))}, Benutzer: {p.Seats}, " +
                        $"gültig bis: {(p.Expires is { } d ? d.ToString("dd.MM.yyyy") : "unbefristet")}";
    }

    [RelayCommand]
    private void ActivateLicense()
    {
        HasError = false;
        var info = Service.License.Activate(LicenseKeyInput);
        // On failure the typed key stays in the input so it can be corrected; only success clears
        // it.
        if (!info.Valid)
        {
            ErrorText = info.Error ?? "Lizenz ungültig.";
            HasError = true;
        }
        else LicenseKeyInput = "";
        RefreshLicense();
        CheckLock();
        // Forced, so the tiles are rebuilt even if the list signature did not change.
        Reload(force: true);
    }

    [RelayCommand]
    private void RemoveLicense()
    {
        Service.License.Remove();
        RefreshLicense();
        CheckLock();
        Reload(force: true);
    }

    /// <summary>
    /// A null busy text runs the action without the busy overlay; exceptions outside the listed
    /// types reach the caller, but the finally block still clears IsBusy and reloads.
    /// </summary>
    public async Task RunAsync(Func<Task> action, string? busy)
    {
        HasError = false;
        IsBusy = busy is not null;
        BusyText = busy ?? "";
        try { await action(); }
        catch (Exception ex) when (ex is LicenseRequiredException or SignatureException or FeedException or InstallException or SoftwareException
                                     or AccessDeniedException or HttpRequestException or IOException or InvalidOperationException or TaskCanceledException)
        {
            ErrorText = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
            Reload();
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        await LoadCustomAsync();
        await Service.RefreshFeedAsync();
    }, "Feed und Softwarequellen werden geprüft …").ContinueWith(_ => System.Windows.Application.Current.Dispatcher.InvokeAsync(RefreshPolicyAsync).Task.Unwrap(), TaskScheduler.Default).Unwrap();

    /// <summary>Holt den zugeordneten Pool von der Verwaltung und stellt sicher, dass Pflichtmodule installiert sind.</summary>
    public async Task RefreshPolicyAsync()
    {
        try
        {
            var a = App.AssignmentServer;
            // Without an assignment server the fetch is skipped, but the reload and the
            // required-module pass still run.
            if (a is not null)
                await App.Pr.RefreshPolicyAsync(a);
            Reload(force: true);
            ModulesView.Refresh();
            UpdateEmpty();
            // Pflichtmodule dürfen nicht fehlen: fehlende werden nachinstalliert (eigener Prüfdurchlauf).
            foreach (var key in Service.Policy.RequiredKeys().Where(k => !k.StartsWith("app:") && !Service.Gate.IsLocked))
            {
                var m = Service.List().FirstOrDefault(x => x.Id == key);
                // Unknown ids and modules that are already installed are skipped.
                if (m is null || m.InstalledVersion is not null) continue;
                BusyText = "Pflichtmodul " + (string.IsNullOrWhiteSpace(m.Title) ? m.Name : m.Title) + " wird installiert …";
                IsBusy = true;
                try
                {
                    await Service.InstallOrUpdateAsync(key);
                }
                catch (Exception ex) when (ex is LicenseRequiredException or SignatureException or FeedException or InstallException or HttpRequestException or IOException or InvalidOperationException)
                {
                    ErrorText = "Pflichtmodul " + key + " konnte nicht installiert werden: " + ex.Message;
                    HasError = true;
                }
                finally { IsBusy = false; }
            }
            Reload(force: true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            ErrorText = ex.Message;
            HasError = true;
        }
    }

    /// <summary>
    /// Every real signature contains "#", so it can never equal this initial empty value, and the
    /// first Reload always rebuilds.
    /// </summary>
    private string _lastSig = "";

    private void Reload(bool force = false)
    {
        var list = Service.List();
        // Liste nur neu aufbauen, wenn sich etwas geändert hat: sonst flackern die Symbole alle 2 Sekunden neu.
        var sig = string.Join('|', list.Select(l => $"{l.Id}:{l.Status}:{l.InstalledVersion}:{l.AvailableVersion}:{l.Premium}:{l.IconPath}"))
                + "#" + (Service.Policy.Load()?.FetchedAt.ToString("O"))
                + "#" + string.Join('|', _custom.Select(c => $"{c.Store.Id}:{c.App.Id}:{c.State}:{c.InstalledVersion}:{c.App.Approved}:{c.App.Version}:{Software.CachedIcon(c) is not null}"));
        if (sig == _lastSig && !force) return;
        _lastSig = sig;
        Modules.Clear();
        foreach (var m in list) Modules.Add(new ModuleItemVm(this, m));
        // Feed modules keep the service's order and come first, followed by custom entries sorted
        // by name, ignoring case, in the current culture.
        foreach (var c in _custom.OrderBy(c => c.App.Name, StringComparer.CurrentCultureIgnoreCase)) Modules.Add(new CustomModuleItemVm(this, c));
        UpdateEmpty();
    }

    public string PolicyLabel(string key)
    {
        // Returns an empty label while no policy is active; any mode other than Required or
        // Optional reads as not assigned.
        if (!Service.Policy.Active) return "";
        return Service.Policy.ModeOf(key) switch
        {
            ModuleMode.Required => "Pflicht",
            ModuleMode.Optional => "Optional",
            _ => "Nicht zugeordnet",
        };
    }


    public async Task LoadCustomAsync()
    {
        try
        {
            var result = await Software.LoadAsync();
            _custom = result.Modules;
            // Tiles appear before the icons are fetched; the forced Reload at the end then picks
            // up cached icons and also runs after a caught exception.
            Reload(force: true);
            await Software.EnsureIconsAsync(_custom);
            // Per-source errors are shown as separate lines while the modules that did load are
            // still listed.
            if (result.Errors.Count > 0)
            {
                ErrorText = string.Join("\n", result.Errors);
                HasError = true;
            }
        }
        catch (Exception ex) when (ex is LicenseRequiredException or SoftwareException or AccessDeniedException or IOException)
        {
            ErrorText = ex.Message;
            HasError = true;
        }
        Reload(force: true);
    }

    public async Task InstallCustomAsync(CustomModuleItemVm vm)
    {
        HasError = false;
        IsBusy = true;
        BusyText = vm.Title + " wird vorbereitet …";
        InstallPlan? plan = null;
        try
        {
            // The Progress object is created on the UI thread, so its callbacks update BusyText
            // there; a fraction of 0.375 shows as 37 %.
            plan = await Software.PrepareInstallAsync(vm.Source, new Progress<double>(p => BusyText = $"{vm.Title}: laden und prüfen … {(int)(p * 100)} %"));
            // An invalid signature is blocked before any prompt, while an unsigned installer goes
            // on to the confirmation dialog.
            if (plan.Signature.Status == SignatureStatus.Invalid)
                throw new SoftwareException("Die Signatur des Installers ist ungültig (Datei verändert oder nicht vertrauenswürdig). Die Installation wurde blockiert.");
            // The busy overlay is cleared before the dialog; an early return on refusal still runs
            // the finally block, which removes the prepared plan's files.
            IsBusy = false;
            if (!ConfirmInstall(plan)) return;
            IsBusy = true;
            BusyText = vm.Title + " wird installiert … (bitte Administratorabfrage bestätigen)";
            // The confirmation in ConfirmInstall, which warns about an unsigned installer, is the
            // explicit approval that allowUnsigned stands for.
            await Software.Installer.RunAsync(plan, allowUnsigned: true);
            // The installed state is read before LoadCustomAsync reloads the list, and a
            // NotInstalled result points to the detection rule.
            var state = Software.Recheck(vm.Source.App).state;
            await LoadCustomAsync();
            if (state == SoftwareState.NotInstalled)
            {
                ErrorText = "Die Installation von " + vm.Title + " wurde beendet, das Programm wird aber nicht als installiert erkannt. Erkennungsregel in der Modulerstellung prüfen.";
                HasError = true;
            }
        }
        catch (Exception ex) when (ex is LicenseRequiredException or SoftwareException or AccessDeniedException or IOException or HttpRequestException or InvalidOperationException)
        {
            ErrorText = ex.Message;
            HasError = true;
        }
        finally
        {
            if (plan is not null) SoftwareInstaller.Cleanup(plan);
            IsBusy = false;
        }
    }

    private static bool ConfirmInstall(InstallPlan p)
    {
        // Any status other than Valid or Unsigned is shown as invalid, and every non-valid
        // signature switches the dialog icon to a warning.
        var sig = p.Signature.Status switch { SignatureStatus.Valid => "gültig, Herausgeber: " + p.Signature.Signer, SignatureStatus.Unsigned => "NICHT SIGNIERT, nur installieren, wenn Sie der Quelle vertrauen", _ => "ungültig" };
        // Returns true only when the user picks Yes; closing the dialog counts as refusal.
        return System.Windows.MessageBox.Show(
            $"Programm: {p.App.Name} {p.App.Version}\nHersteller: {p.App.Publisher ?? "unbekannt"}\n" +
            $"Quelle: {p.Store.Name} (Katalog {(p.CatalogTrust == CatalogTrust.Signed ? "signiert" : "nicht signiert")})\n" +
            $"Signatur des Installers: {sig}\nPrüfsumme (SHA-256): {p.App.Sha256[..16]}… stimmt mit dem Katalog überein\n\n" +
            $"Befehl:\n{System.IO.Path.GetFileName(p.Executable)} {p.Arguments}\n\nInstallation jetzt mit Administratorrechten starten?",
            "Installation bestätigen", System.Windows.MessageBoxButton.YesNo,
            p.Signature.Status == SignatureStatus.Valid ? System.Windows.MessageBoxImage.Question : System.Windows.MessageBoxImage.Warning)
            == System.Windows.MessageBoxResult.Yes;
    }

    [RelayCommand]
    private void SaveSettings()
    {
        var settings = Service.Settings;
        // The feed address is saved trimmed, and the refresh is started without waiting;
        // RefreshAsync reports its own expected errors.
        settings.FeedLocation = FeedLocation.Trim();
        Service.SaveSettings(settings);
        _ = RefreshAsync();
    }
}
