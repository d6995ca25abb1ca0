/*
 * Keeps profile drafts as one JSON list under the suite root, builds signed, password-protected
 * profiles from them, and applies such profiles to a machine. Saving, building and creating drafts
 * need the admin role. ExportAsync checks the license key locally and against a license server,
 * optionally stores the module assignments, and then calls Export, which runs Build and
 * ProfileCodec.Export. Applying has a machine half and a user half. StageAsync runs the machine
 * half and places the profile file and its metadata for one Windows account, and ApplyPendingAsync
 * later runs the user half for that account. The user half records the applied profile in a file,
 * and RequireSwitchAllowed reads that file to block a different profile unless freshInstall is
 * set.
 */
using System.Data.Common;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talvitix.Suite.Core;

/// <summary>
/// Erstellen und Anwenden von Profilen. Erstellen ist Administratoren vorbehalten.
/// </summary>
public sealed class ProfileService
{
    /// <summary>
    /// Build keeps the draft's auth method only when it is one of these values and otherwise stores
    /// "none"; a null method also falls back to "none".
    /// </summary>
    private static readonly string[] ProfileAuthMethods = { "none", "hello", "yubikey", "any" };

    private readonly SuitePaths _paths;
    private readonly ModuleService _modules;
    private readonly SoftwareService _software;
    /// <summary>
    /// Verifier passed to LicenseToken.Verify, ProfileCodec.Inspect and ProfileCodec.Open, so
    /// license keys and profile signatures are checked against the same built-in trust.
    /// </summary>
    private readonly SignatureVerifier _builtIn;

    public ProfileSigner Signer { get; }
    public ProfileTrust Trust { get; }

    public ProfileService(SuitePaths paths, ModuleService modules, SoftwareService software,
        SignatureVerifier builtIn)
    {
        _paths = paths;
        _modules = modules;
        _software = software;
        _builtIn = builtIn;
        // Signer and Trust share the suite paths; Export signs with the key that
        // Signer.GetOrCreate returns.
        Signer = new ProfileSigner(paths);
        Trust = new ProfileTrust(paths);
    }

    /// <summary>
    /// Every draft lives in this single file; each save or delete rewrites the whole list through
    /// Write.
    /// </summary>
    private string DraftFile => Path.Combine(_paths.Root, "profiles.json");

    public IReadOnlyList<ProfileDraft> Drafts()
    {
        try
        {
            // A missing file, a JSON literal null or malformed JSON each give an empty list. Only
            // JsonException is caught, so read errors such as IOException reach the caller.
            return File.Exists(DraftFile)
                ? JsonSerializer.Deserialize<List<ProfileDraft>>(File.ReadAllText(DraftFile), ProfileCodec.Json)
                  ?? new()
                : new();
        }
        catch (JsonException) { return new List<ProfileDraft>(); }
    }

    public void SaveDraft(ProfileDraft d)
    {
        // The role is checked before the name or any file is looked at.
        _paths.Role.RequireAdmin("Profile zu verwalten");
        if (string.IsNullOrWhiteSpace(d.Name))
            throw new ProfileException("Bitte einen Namen angeben.");
        if (!string.IsNullOrWhiteSpace(d.ModuleSettingsJson))
            ParseSettings(d.ModuleSettingsJson);  // Fehler früh melden, nicht erst beim Export
        // Saving works as an upsert by Id: any draft with the same Id is dropped, the new one is
        // appended, and the list is sorted by name, ignoring case in the current culture. Example:
        // saving {Id "a", Name "Zeta"} into [a:"Alpha", b:"Beta"] gives [b:"Beta", a:"Zeta"].
        // OrderBy is stable, so drafts with equal names keep their order.
        var all = Drafts().Where(x => x.Id != d.Id).Append(d)
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        Write(all);
    }

    public void DeleteDraft(string id)
    {
        _paths.Role.RequireAdmin("Profile zu verwalten");
        // An unknown id rewrites the list unchanged without an error. If no file exists yet, this
        // writes an empty list.
        Write(Drafts().Where(d => d.Id != id).ToList());
    }

    private void Write(List<ProfileDraft> all)
    {
        // The list is written to a side file first and then moved over the target, so an
        // interrupted write leaves the previous list in place instead of a truncated one.
        var tmp = DraftFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, ProfileCodec.Json));
        File.Move(tmp, DraftFile, overwrite: true);
    }

    /// <summary>
    /// Prüft die Moduleinstellungen: ein JSON-Objekt mit einer gültigen Modul-ID je Eintrag
    /// ({"sec-manager": …}), und liefert sie je Modul.
    /// </summary>
    private static Dictionary<string, JsonElement> ParseSettings(string json)
    {
        try
        {
            // The document is disposed when the method returns, which is why each value is cloned
            // below.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ProfileException(
                    "Moduleinstellungen müssen ein JSON-Objekt sein, z. B. {\"sec-manager\": {…}}.");
            var result = new Dictionary<string, JsonElement>();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Each top-level property name must pass Ids.IsValidModuleId. The first bad name
                // aborts the whole parse, so no partial result is returned.
                if (!Ids.IsValidModuleId(p.Name))
                    throw new ProfileException(
                        $"Ungültige Modul-ID bei den Moduleinstellungen: '{p.Name}'.");
                // Clone detaches the value from the disposed document. If a module id appears
                // twice, the later value overwrites the earlier one.
                result[p.Name] = p.Value.Clone();
            }
            return result;
        }
        catch (JsonException e)
        {
            // Syntax errors from the parser are rethrown as ProfileException, so callers deal with
            // a single exception type.
            throw new ProfileException($"Moduleinstellungen sind kein gültiges JSON: {e.Message}");
        }
    }

    /// <summary>
    /// Entwurf aus diesem Rechner: installierte Module, Softwarequellen, installierte freigegebene
    /// Programme, Arbeitsumgebung und Moduleinstellungen.
    /// </summary>
    public async Task<ProfileDraft> FromThisMachineAsync(
        string name, CancellationToken ct = default)
    {
        _paths.Role.RequireAdmin("Profile zu erstellen");
        // IncludeFeed is on whenever a feed location is configured. IncludeLicense is on only when
        // a current license exists and is valid; a missing license gives false through the
        // null-conditional.
        var d = new ProfileDraft
        {
            Name = name,  
            IncludeFeed = !string.IsNullOrWhiteSpace(_modules.Settings.FeedLocation),
            IncludeLicense = _modules.License.Current()?.Valid == true,
        };
        // Only modules with an installed version go into the draft.
        d.ModuleIds = _modules.List().Where(m => m.InstalledVersion != null).Select(m => m.Id).ToList();
        d.StoreIds = _software.Stores.Load().Select(s => s.Id).ToList();
        var loaded = await _software.LoadAsync(ct);
        // Programs are taken when they are in any state other than NotInstalled and their app
        // entry is approved. The name is carried along for display.
        d.CustomApps = loaded.Modules.Where(m => m.State != SoftwareState.NotInstalled && m.App.Approved)
            .Select(m => new ProfileCustomApp { StoreId = m.Store.Id, AppId = m.App.Id, Name = m.App.Name }).ToList();
        d.ResourceIds = _modules.Workspace.Load().Select(r => r.Id).ToList();
        var ms = _modules.ModuleSettings;
        // Each stored module settings string is parsed and cloned into the snapshot. A stored
        // value that is not valid JSON throws JsonException out of this method.
        var snapshot = ms.ModuleIds().ToDictionary(id => id, id =>
            JsonDocument.Parse(ms.Get(id)).RootElement.Clone());
        // An empty string stands for "no module settings", which SaveDraft and Build both skip.
        d.ModuleSettingsJson = snapshot.Count == 0 ? "" : JsonSerializer.Serialize(snapshot, ProfileCodec.Json);
        return d;
    }

    /// <summary> Aus dem Entwurf die Profildaten erstellen. </summary>
    public ProfileData Build(ProfileDraft d)
    {
        _paths.Role.RequireAdmin("Profile zu erstellen");
        var settings = _modules.Settings;
        // Groups are trimmed, blanks are dropped and exact duplicates removed, so [" A", "A", "",
        // "a"] becomes ["A", "a"]. Created is stamped at build time, not taken from the draft.
        var data = new ProfileData
        {
            Name = d.Name,
            Description = d.Description,
            Revision = d.Revision,
            Created = DateTimeOffset.UtcNow,
            ProfileId = d.Id,
            CustomerNo = d.CustomerNo,
            Groups = d.Groups.Select(g => g.Trim()).Where(g => g.Length > 0).Distinct().ToList(),
            Auth = new ProfileAuth
            {
                Method = ProfileAuthMethods.Contains(d.AuthMethod) ? d.AuthMethod : "none",
                Required = d.AuthRequired && d.AuthMethod != "none",
            },
        };
        // Nur übernehmen, was ausgefüllt ist: ein E-Mail-Profil braucht kein Konto und umgekehrt.
        if (!string.IsNullOrWhiteSpace(d.User.Email) || !string.IsNullOrWhiteSpace(d.User.Name)
            || !string.IsNullOrWhiteSpace(d.User.WindowsName))
        {
            // Email is lowercased and Company becomes null when blank. Any account kind other than
            // "domain" is stored as "local", and Domain is kept only for domain accounts.
            data.User = new ProfileUser
            {
                Name = d.User.Name.Trim(),
                Email = d.User.Email.Trim().ToLowerInvariant(),
                Company = string.IsNullOrWhiteSpace(d.User.Company) ? null : d.User.Company.Trim(),
                AccountKind = d.User.AccountKind == "domain" ? "domain" : "local",
                WindowsName = (d.User.WindowsName ?? "").Trim(),
                Domain = d.User.AccountKind == "domain" ? (d.User.Domain ?? "").Trim() : null,
            };
        }
        // The feed address and the FTP certificate flag come from this machine's current settings,
        // not from the draft.
        if (d.IncludeFeed)
        {
            data.Controller.Feed = settings.FeedLocation;
            data.Controller.FtpAllowUntrustedCertificate = settings.FtpAllowUntrustedCertificate;
        }
        // Lizenzschlüssel nur, wenn seine Signatur stimmt; kaputt oder gefälscht darf er nicht in ein Profil.
        if (!string.IsNullOrWhiteSpace(d.LicenseKey))
        {
            // A key typed into the draft takes precedence over IncludeLicense. If its signature or
            // validity check fails, Build throws and no profile data is produced.
            var v = LicenseToken.Verify(d.LicenseKey.Trim(), _builtIn, DateTimeOffset.UtcNow);
            if (!v.Valid) throw new ProfileException($"Lizenzschlüssel ungültig: {v.Error}");
            data.Controller.License = v.Token;
        }
        else if (d.IncludeLicense)
        {
            // The fallback uses this machine's license only when it is valid; otherwise the
            // profile carries no license and no error is raised.
            var license = _modules.License.Current();
            if (license != null && license.Valid) data.Controller.License = license.Token;
        }
        data.Controller.Role = d.Role;
        data.Controller.AllowUnsignedInstallers = d.AllowUnsignedInstallers;
        // Maps module id to installed version, which is null for modules that are not installed.
        // ToDictionary throws on duplicate ids.
        var installed = _modules.List().ToDictionary(m => m.Id, m => m.InstalledVersion);
        // With PinVersions a module gets this machine's installed version. An id that is not
        // listed locally or not installed gets null and stays unpinned.
        data.Modules = d.ModuleIds.Select(id => new ProfileModule
        {
            Id = id,
            Version = d.PinVersions ? installed.GetValueOrDefault(id) : null,
        }).ToList();
        // Stores are looked up in this machine's saved stores. A draft store id without a local
        // store is dropped silently.
        data.Stores = _software.Stores.Load().Where(s => d.StoreIds.Contains(s.Id)).ToList();
        data.CustomApps = d.CustomApps.ToList();
        // Optional modules exclude any id that is already mandatory, and duplicates are removed.
        // Example: ModuleIds [x] and OptionalModuleIds [x, y, y] give [y].
        data.OptionalModules = d.OptionalModuleIds
            .Where(x => !d.ModuleIds.Contains(x)).Distinct().ToList();
        // Vorwahlen der Programme (SAP-Stammdaten, Arbeitsverzeichnis): nur für Programme, die im Profil stehen
        var chosenApps = d.CustomApps.Concat(d.OptionalApps).Select(a => a.AppId).ToHashSet();
        // Preset values are kept only for app ids that appear among the mandatory or optional apps
        // and only when they hold at least one entry. Each set is copied into a new dictionary.
        // The match here is by AppId alone.
        foreach (var (appId, vals) in d.AppValues.Where(kv => chosenApps.Contains(kv.Key) && kv.Value.Count > 0))
            data.AppSettings[appId] = new Dictionary<string, string>(vals);
        // Gegenprobe: eine Einladung doppelt sich nicht in Muss+Kann.
        data.OptionalApps = d.OptionalApps
            .Where(o => !d.CustomApps.Any(c => c.AppId == o.AppId && c.StoreId == o.StoreId)).ToList();
        foreach (var r in _modules.Workspace.Load().Where(r => d.ResourceIds.Contains(r.Id)))
        {
            // Kopie ohne geschützten Wert; das Geheimnis geht gesondert mit dem Profil
            var copy = JsonSerializer.Deserialize<WorkspaceResource>(JsonSerializer.Serialize(r))!;
            var secret = _modules.Workspace.GetSecret(r);
            copy.SecretProtected = null;
            data.Workspace.Add(new ProfileResource { Resource = copy, Secret = secret });
        }
        // A domain join is added only when it is requested and the user account kind is "domain".
        // The domain name is taken from the user entry.
        if (d.JoinDomain && d.User.AccountKind == "domain")
            data.DomainJoin = new ProfileDomainJoin
            {
                Domain = (d.User.Domain ?? "").Trim(),
                OuPath = string.IsNullOrWhiteSpace(d.JoinOu) ? null : d.JoinOu.Trim(),
                JoinUser = d.JoinUser.Trim(),
                JoinPassword = d.JoinPassword,
            };
        // Free JSON settings are applied first. Typed form values then replace a module's whole
        // entry rather than merging with it. Example: JSON {"m":{"a":1}} plus form values for m
        // with key b leaves m holding only b.
        if (!string.IsNullOrWhiteSpace(d.ModuleSettingsJson))
            data.ModuleSettings = ParseSettings(d.ModuleSettingsJson);
        // Formularwerte holen 
        foreach (var (id, value) in TypedSettings(d))
            data.ModuleSettings[id] = value;
        // Validation runs once on the fully assembled data, after every source has been merged.
        ProfileCodec.Validate(data);
        return data;
    }

    private Dictionary<string, JsonElement> TypedSettings(ProfileDraft d)
    {
        var result = new Dictionary<string, JsonElement>();
        // Setting definitions come from the locally listed modules. A module without definitions
        // maps to an empty list, so the check below rejects values for it.
        var defs = _modules.List().ToDictionary(m => m.Id, m => m.Settings ?? new List<SettingDef>());
        // The skip condition reads as (neither mandatory nor optional) or (no values), because &&
        // binds tighter than ||.
        foreach (var (moduleId, values) in d.ModuleValues)
        {
            // Nicht eingepackte und nicht angebotene Module bleiben unberührt
            if (!d.ModuleIds.Contains(moduleId) && !d.OptionalModuleIds.Contains(moduleId) || values.Count == 0)
                continue;
            if (!defs.TryGetValue(moduleId, out var fields) || fields.Count == 0)
                throw new ProfileException($"Das Modul {moduleId} bietet keine Einstellungen an.");
            var typed = new Dictionary<string, object?>();
            foreach (var (key, raw) in values)
            {
                try
                {
                    // The key syntax is checked first. Its ArgumentException is rethrown as
                    // ProfileException with the module id as a prefix.
                    SettingDef.KeyOk(key);
                }
                catch (ArgumentException e)
                {
                    throw new ProfileException($"{moduleId}: {e.Message}");
                }
                // Keys must match a field's key exactly, case-sensitive. An unknown key aborts the
                // whole build.
                var field = fields.FirstOrDefault(f => f.Key == key)
                    ?? throw new ProfileException($"{moduleId}: unbekannte Einstellung '{key}'.");
                try
                {
                    // ToTyped turns the raw string into the field's typed value. Conversion errors
                    // carry the module id in the rethrown message.
                    typed[key] = field.ToTyped(raw);
                }
                catch (ArgumentException e)
                {
                    throw new ProfileException($"{moduleId}: {e.Message}");
                }
            }
            if (typed.Count > 0)
                result[moduleId] = JsonSerializer.SerializeToElement(typed);
        }
        return result;
    }

    /// <summary>
    /// Prüft vor dem Export den Lizenzschlüssel.
    /// Ein Profil, dessen Schlüssel der Server nicht bestätigt, kommt nicht heraus.
    /// </summary>
    public async Task<LicenseCheckResult> VerifyLicenseAsync(
        ProfileDraft d, ILicenseServer? server, CancellationToken ct = default)
    {
        // The checks run in order: key present, local signature and validity check, then the
        // server. Each local failure returns a result instead of throwing.
        if (string.IsNullOrWhiteSpace(d.LicenseKey))
            return new LicenseCheckResult(false, "Bitte einen Lizenzschlüssel eintragen.", true);
        var v = LicenseToken.Verify(d.LicenseKey.Trim(), _builtIn, DateTimeOffset.UtcNow);
        if (!v.Valid)
            return new LicenseCheckResult(false, $"Lizenzschlüssel ungültig: {v.Error}", true);
        // Without a server the result is not Ok, so ExportAsync refuses to export.
        if (server == null)
            return new LicenseCheckResult(false,
                "Kein Lizenzserver konfiguriert. Ohne Prüfung wird kein Profil erstellt.", false);
        // Die E-Mail des Nutzers geht mit, damit der Server die Belegung prüfen kann.
        var email = string.IsNullOrWhiteSpace(d.User.Email) ? null : d.User.Email.Trim();
        // A blank email is sent as null. The server's result is returned unchanged.
        var check = await server.CheckAsync(v.Token, email, ct);
        return check;
    }

    /// <summary>
    /// Zuordnungen der Module und Programme, wie sie aus diesem Entwurf folgen.
    /// </summary>
    public IReadOnlyList<ModuleAssignment> AssignmentsOf(ProfileDraft d)
    {
        // Only modules and apps are filled in, because ModulePolicy.FromProfile reads just these.
        // Optional modules exclude ids that are already mandatory.
        var data = new ProfileData
        {
            Modules = d.ModuleIds.Select(i => new ProfileModule { Id = i }).ToList(),
            CustomApps = d.CustomApps.ToList(),
            OptionalModules = d.OptionalModuleIds.Where(x => !d.ModuleIds.Contains(x)).ToList(),
            OptionalApps = d.OptionalApps.ToList(),
        };
        return ModulePolicy.FromProfile(data);
    }

    /// <summary>
    /// Holt die Zuordnungen des angewendeten Profils vom Server und speichert sie als Modul-Policy.
    /// Ohne Server, ohne angewendetes Profil oder bei Fehlern bleibt die bisherige Policy; das Ergebnis ist dann false.
    /// </summary>
    public async Task<bool> RefreshPolicyAsync(IAssignmentServer? server, CancellationToken ct = default)
    {
        var applied = Applied();
        // A policy refresh needs both a server and an applied profile with a non-empty ProfileId;
        // otherwise it returns false and the stored policy is left untouched.
        if (server == null || applied?.ProfileId is not { Length: > 0 } profileId)
            return false;
        try
        {
            // A null set from the server also leaves the stored policy unchanged.
            var set = await server.GetByProfileAsync(profileId, ct);
            if (set is null)
                return false;
            // The stored policy replaces the previous one and is stamped with local time.
            new ModulePolicy(_paths).Save(new ModulePolicy.Stored(
                profileId, set.CustomerNo, set.CustomerName, DateTimeOffset.Now, set.Items.ToList()));
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TimeoutException
                                  or InvalidOperationException or DbException or Talvitix.Bms.BmsException)
        {
            // Only the listed exception types turn into false; any other exception reaches the
            // caller.
            return false;
        }
    }

    public async Task<string> ExportAsync(ProfileDraft d, string path, string password, ILicenseServer? server,
        CancellationToken ct = default, IAssignmentServer? assignments = null)
    {
        // The order matters: license check, then customer number, then assignments, then the email
        // check, then Export. Any failing step throws, so no file is written.
        var check = await VerifyLicenseAsync(d, server, ct);
        if (!check.Ok) throw new ProfileException(check.Message);
        // The draft is modified here, and the server's customer number wins when it supplies one.
        d.CustomerNo = check.CustomerNo ?? d.CustomerNo;  // Kunden-Nr. aus der Serverprüfung

        // Die Zuordnungen vor dem Export in der Datenbank sichern; schlägt das fehl, entsteht kein Profil.
        if (assignments != null)
        {
            // The null-forgiving LicenseKey is backed by the check above: an Ok result is only
            // possible after VerifyLicenseAsync found a non-blank key.
            try { await assignments.SaveProfileAsync(d.LicenseKey!.Trim(), d.Id, d.Name, AssignmentsOf(d), ct); }
            catch (Exception e) when (e is IOException or TimeoutException or InvalidOperationException or DbException
                                           or Talvitix.Bms.BmsException)
            {
                throw new ProfileException("Die Modulzuordnung konnte nicht in der Datenbank gespeichert werden: " + e.Message);
            }
        }
        if (string.IsNullOrWhiteSpace(d.User.Email))
            throw new ProfileException("Bitte im Bereich Nutzer eine E-Mail-Adresse angeben.");

        return Export(d, path, password);
    }

    /// <param name="path">Ausgabe-Datei</param>
    public string Export(ProfileDraft d, string path, string password)
    {
        // Export performs no license server check itself; ExportAsync runs those checks before
        // calling it. Build enforces the admin role and validation.
        if (d.IsTemplate) throw new ProfileException(
            "Vorlagen lassen sich nicht exportieren. Bitte daraus ein Profil erstellen.");
        var p = Build(d);
        // The signing key is disposed when the method ends. The returned fingerprint is computed
        // from its public key in SubjectPublicKeyInfo form.
        using var key = Signer.GetOrCreate();
        var profile = ProfileCodec.Export(p, key, password);
        profile.Save(path);
        return ProfileCodec.Fingerprint(key.ExportSubjectPublicKeyInfo());
    }

    private string AppliedFile => Path.Combine(_paths.Root, "applied-profile.json");

    public PendingProfile? Pending()
    {
        try
        {
            // The metadata is read from _paths.PendingMeta. Malformed JSON or denied access both
            // count as nothing pending.
            return File.Exists(_paths.PendingMeta)
                ? JsonSerializer.Deserialize<PendingProfile>(File.ReadAllText(_paths.PendingMeta), ProfileCodec.Json)
                : null;
        }
        // A pending file restricted to another account is not ours.
        catch (Exception e) when (e is JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Bereitgestelltes Profil, das <b>diesem</b> Windows-Konto gehört, oder null.
    /// Datei und Kennung allein genügen nicht: Auf einem Rechner mit mehreren Benutzern teilen sich alle
    /// dieselben Pfade. Sobald ein Profil angewendet ist, gibt es keines mehr.
    /// </summary>
    public PendingProfile? PendingForCurrentUser()
    {
        var p = Pending();
        // Nothing counts as pending when there is no metadata, when a profile has already been
        // applied, or when the staged profile file is missing.
        if (p == null || Applied() != null || !File.Exists(_paths.PendingProfile)) return null;
        // The staged user entry must match the Windows account that is currently signed in.
        return WindowsAccount.Matches(p.User) ? p : null;
    }

    /// <summary>
    /// Wendet die Rechnerhälfte an und stellt das Profil für das Windows-Konto im Profil bereit;
    /// die Benutzerhälfte folgt bei dessen <b>erster Anmeldung</b>.
    /// </summary>
    public async Task<ProfileReport> StageAsync(string profilePath, ProfileData d, ProfileInfo info,
        string? password, IProgress<ProfileStep>? progress = null, CancellationToken ct = default,
        bool freshInstall = false, IDomainJoiner? joiner = null)
    {
        // The machine half runs first, without a license server. Its RequireSwitchAllowed check
        // can throw before anything is staged. Failed machine steps do not stop the staging; its
        // steps are appended to the same report.
        var report = await ApplyAsync(d, info, progress, ct, null, freshInstall,
            ApplyScope.MachineOnly, joiner);
        try
        {
            // Without a Windows account name nothing is staged; the report gets a failed step
            // instead.
            if (d.User is null || string.IsNullOrWhiteSpace(d.User.WindowsName))
            {
                Step(new ProfileStep("Bereitstellen", StepStatus.Failed,
                    "Im Profil steht kein Windows-Konto."));
                return report;
            }
            Directory.CreateDirectory(_paths.MachineRoot);
            // The account's SID is resolved only on Windows. Elsewhere it stays null and is
            // handled like an unresolved account.
            var sid = OperatingSystem.IsWindows() ? WindowsAccount.Resolve(d.User) : null;
            var deferred = false;

            // Das Konto ist noch unbekannt (z. B. ein Domänenkonto, bevor der Domänenbeitritt oben
            // durch ist, oder ein lokales Konto, das noch angelegt wird): Die Datei ist vorerst für
            // alle Anmeldungen lesbar; das Anwenden wartet, bis das Konto existiert und sich auflösen lässt.
            if (sid is null)
            {
                // An unresolved local account fails the staging. An unresolved domain account
                // defers, since it may only resolve once the domain join is complete.
                if (d.User.AccountKind == "local")
                {
                    Step(new ProfileStep("Bereitstellen", StepStatus.Failed,
                        $"Das lokale Windows-Konto „{d.User.WindowsName}“ existiert nicht. " +
                        "Bitte zuerst das Konto anlegen und das Setup wiederholen."));
                    return report;
                }
                deferred = true;
            }
            // Existing staged files are removed through WindowsAccount.Delete before the new copy
            // is written.
            foreach (var p in new[] { _paths.PendingProfile, _paths.PendingMeta })
                if (File.Exists(p)) WindowsAccount.Delete(p);
            File.Copy(profilePath, _paths.PendingProfile, overwrite: true);
            // The password is protected with DPAPI in LocalMachine scope, so ApplyPendingAsync can
            // decrypt it on this machine while running under the target account. A null password
            // stays null.
            var protectedPassword = password == null ? null
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null,
                    DataProtectionScope.LocalMachine));
            // A missing ProfileId is stored as an empty string.
            var meta = new PendingProfile(d.ProfileId ?? "", d.Name, d.Revision,
                info.IssuerFingerprint, d.User, DateTimeOffset.Now, protectedPassword);
            File.WriteAllText(_paths.PendingMeta, JsonSerializer.Serialize(meta, ProfileCodec.Json));
            if (OperatingSystem.IsWindows())
            {
                // Both files are restricted to the resolved SID. When deferred, the SID is null
                // and authenticated users are allowed to read them as well.
                WindowsAccount.Restrict(_paths.PendingProfile, sid, allowAuthenticatedUsers: deferred);
                WindowsAccount.Restrict(_paths.PendingMeta, sid, allowAuthenticatedUsers: deferred);
            }
            Step(new ProfileStep("Bereitstellen", deferred ? StepStatus.Warning : StepStatus.Ok,
                deferred
                    ? $"für {d.User.WindowsName} bereitgestellt; das Konto ließ sich noch nicht " +
                      "auflösen, deshalb ist die Datei für angemeldete Benutzer lesbar " +
                      "(Neustart und Setup wiederholen engt das ein)"
                    : $"für {d.User.WindowsName} bereitgestellt; das Profil wird beim ersten Start dieses Windows-Nutzers angewendet"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Only I/O, access and crypto errors are turned into a failed step; the report is
            // still returned.
            Step(new ProfileStep("Bereitstellen", StepStatus.Failed, e.Message));
        }
        return report;

        // Each staging step goes both into the report and to the progress callback.
        void Step(ProfileStep s) { report.Steps.Add(s); progress?.Report(s); }
    }

    /// <summary>
    /// Wendet die Benutzerhälfte eines bereitgestellten Profils für das angemeldete Konto an.
    /// </summary>
    /// <param name="server">
    /// Lizenzserver für die Platzvergabe; ohne Server wird die Lizenz nur lokal aktiviert.
    /// </param>
    public async Task<ProfileReport> ApplyPendingAsync(IProgress<ProfileStep>? progress = null,
        CancellationToken ct = default, ILicenseServer? server = null)
    {
        var pending = PendingForCurrentUser() ?? throw new ProfileException(
            "Für dieses Windows-Konto ist kein Profil bereitgestellt.");
        var file = ProfileFile.Load(_paths.PendingProfile);
        // The staged file is inspected again, and its signature must be valid and its issuer must
        // match the fingerprint recorded at staging time.
        var info = ProfileCodec.Inspect(file, _builtIn);
        if (!info.SignatureValid || info.IssuerFingerprint != pending.IssuerFingerprint)
            throw new ProfileException("Das bereitgestellte Profil wurde verändert oder stammt von einem anderen Aussteller.");
        string? password = null;
        if (pending.ProtectedPassword != null)
        {
            try
            {
                // A corrupt or foreign protected password ends in a ProfileException instead of a
                // crypto error.
                password = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(pending.ProtectedPassword), null, DataProtectionScope.LocalMachine));
            }
            catch (CryptographicException)
            {
                throw new ProfileException("Das Passwort des bereitgestellten Profils ließ sich nicht entschlüsseln.");
            }
        }
        var data = ProfileCodec.Open(file, password, _builtIn);
        // Only the user half runs here, and with the license server supplied for seat assignment.
        return await ApplyAsync(data, info, progress, ct, server, scope: ApplyScope.UserOnly);
    }

    // Zuletzt auf diesem Rechner angewendetes Profil oder null; RequireSwitchAllowed prüft dagegen.
    public AppliedProfile? Applied()
    {
        try
        {
            return File.Exists(AppliedFile)
                ? JsonSerializer.Deserialize<AppliedProfile>(File.ReadAllText(AppliedFile), ProfileCodec.Json)
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Darf dieses Profil angewendet werden? Ein bereitgestelltes oder angewendetes Profil lässt sich
    /// nur durch dasselbe Profil desselben Ausstellers ersetzen; bei einer Neuinstallation entfällt die Prüfung.
    /// </summary>
    public void RequireSwitchAllowed(ProfileData d, ProfileInfo info, bool freshInstall,
        ApplyScope scope = ApplyScope.All)
    {
        // A fresh install skips every check, including the one against an already applied profile.
        if (freshInstall) return;
        var pending = Pending();
        // The pending check is skipped for UserOnly, because that scope applies the staged profile
        // itself. A null ProfileId in the data counts as matching. Example: pending "p1" and data
        // ProfileId null compares "p1" with "p1", so only the issuer decides.
        if (pending != null && scope != ApplyScope.UserOnly
            && (pending.IssuerFingerprint != info.IssuerFingerprint || pending.ProfileId != (d.ProfileId ?? pending.ProfileId)))
            throw new ProfileException(
                $"Auf diesem Rechner ist das Profil „{pending.Name}“ bereitgestellt. " +
                "Profile lassen sich nicht wechseln; dafür ist eine Neuinstallation nötig.");
        var applied = Applied();
        if (applied == null) return;
        // Both profiles need the same issuer. Ids are compared when both are set, and names
        // otherwise.
        var same = applied.IssuerFingerprint == info.IssuerFingerprint
                   && (applied.ProfileId != null && d.ProfileId != null
                       ? applied.ProfileId == d.ProfileId
                       : applied.Name == d.Name);
        if (!same) throw new ProfileException(
            $"Auf diesem Rechner ist das Profil „{applied.Name}“ angewendet. " +
            "Profile lassen sich nicht wechseln; dafür ist eine Neuinstallation nötig.");
    }

    public ProfileInfo Inspect(string path) => ProfileCodec.Inspect(ProfileFile.Load(path), _builtIn);

    public async Task<ProfileReport> ApplyAsync(ProfileData d, ProfileInfo info,
        IProgress<ProfileStep>? progress = null, CancellationToken ct = default, ILicenseServer? server = null,
        bool freshInstall = false, ApplyScope scope = ApplyScope.All, IDomainJoiner? joiner = null)
    {
        // The switch check comes first and throws, so a blocked profile changes nothing.
        RequireSwitchAllowed(d, info, freshInstall, scope);
        var report = new ProfileReport();
        // All sets both flags; MachineOnly and UserOnly each set one of them.
        bool machine = scope != ApplyScope.UserOnly, user = scope != ApplyScope.MachineOnly;

        // A step with run set to false adds nothing to the report. The listed exceptions become a
        // failed step and the run continues. Any other exception ends the whole apply.
        async Task Step(string title, Func<Task<(StepStatus, string)>> work, bool run = true)
        {
            if (!run)
                return;
            try
            {
                var (status, message) = await work();
                Add(new ProfileStep(title, status, message));
            }
            catch (Exception e) when (e is ProfileException or SoftwareException or InstallException or LicenseRequiredException
                                       or FeedException or SignatureException or AccessDeniedException
                                       or IOException or HttpRequestException
                                       or InvalidOperationException or ArgumentException
                                       or UnauthorizedAccessException or JsonException)
            {
                Add(new ProfileStep(title, StepStatus.Failed, e.Message));
            }
        }

        // Domänenbeitritt zuerst; er gehört zur Rechnerhälfte.
        await Step("Domänenbeitritt", () =>
        {
            var dj = d.DomainJoin;
            if (dj == null)
                return Task.FromResult((StepStatus.Skipped, "nicht im Profil"));
            if (joiner == null)
                return Task.FromResult((StepStatus.Failed, "Domänenbeitritt ist auf diesem Rechner nicht verfügbar."));
            // A machine that is already in a domain is never joined again.
            var current = joiner.CurrentDomain();
            if (current != null)
            {
                // The current domain may appear in its short form, so the first label also counts.
                // Example: target "corp.local" and current "CORP" give Skipped.
                if (string.Equals(current, dj.Domain, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(current, dj.Domain.Split('.')[0], StringComparison.OrdinalIgnoreCase))
                    return Task.FromResult((StepStatus.Skipped, $"Rechner ist bereits Mitglied von {current}"));
                return Task.FromResult((StepStatus.Failed,
                    $"Rechner ist bereits Mitglied der Domäne {current}. Ein Wechsel geschieht nicht automatisch."));
            }
            var result = joiner.Join(dj.Domain, dj.OuPath, dj.JoinUser, dj.JoinPassword);
            // A successful join is reported as a Warning. When a reboot is needed and the message
            // does not mention it yet, a reboot sentence is added.
            return Task.FromResult(result.Ok
                ? (StepStatus.Warning, result.RebootNeeded && !result.Message.Contains("Neustart")
                    ? result.Message + " Ein Neustart ist nötig."
                    : result.Message)
                : (StepStatus.Failed, result.Message));
        }, machine);

        // Feed-Adresse vor den Modulen, damit diese aus dem Feed des Profils kommen.
        await Step("Controller-Einstellungen", () =>
        {
            if (string.IsNullOrWhiteSpace(d.Controller.Feed))
                return Task.FromResult((StepStatus.Skipped, "keine Feed-Adresse im Profil"));
            // A new SuiteSettings object carrying only these two values is saved.
            _modules.SaveSettings(new SuiteSettings
            {
                FeedLocation = d.Controller.Feed!,
                FtpAllowUntrustedCertificate = d.Controller.FtpAllowUntrustedCertificate,
            });
            return Task.FromResult((StepStatus.Ok, "Feed-Adresse gesetzt"));
        }, user);

        // Nutzer vor der Lizenz: Lizenzinhaber ist im SEC-Manager eine E-Mail-Adresse, und die Freischaltung hängt an ihr.
        await Step("Nutzer", () =>
        {
            if (d.User == null)
                return Task.FromResult((StepStatus.Skipped, "keine Nutzerdaten im Profil"));
            // The user entry is written to user.json under the suite root.
            File.WriteAllText(Path.Combine(_paths.Root, "user.json"),
                JsonSerializer.Serialize(d.User, ProfileCodec.Json));
            return Task.FromResult((StepStatus.Ok,
                string.IsNullOrEmpty(d.User.Email) ? d.User.Name : $"{d.User.Name} <{d.User.Email}>"));
        }, user);

        await Step("Lizenz", async () =>
        {
            if (string.IsNullOrWhiteSpace(d.Controller.License))
                return (StepStatus.Skipped, "keine Lizenz im Profil");
            // The license is activated locally first. An invalid token fails the step before any
            // server is contacted.
            var license = _modules.License.Activate(d.Controller.License);
            if (!license.Valid)
                return (StepStatus.Failed, license.Error ?? "ungültig");
            // Without a server or a user email the license stays active locally, with a warning.
            if (server == null || string.IsNullOrWhiteSpace(d.User?.Email))
                return (StepStatus.Warning, $"lokal aktiviert für {license.Payload!.Customer}; ohne Server keine Platzvergabe");
            var check = await server.ActivateAsync(license.Token!, d.User.Email, Environment.MachineName, ct);
            // An unreachable server leaves the local activation in place as a warning; the seat is
            // not taken.
            if (!check.Reachable)
                return (StepStatus.Warning, $"lokal aktiviert für {license.Payload!.Customer}; Server nicht erreichbar, Platz nicht belegt ({check.Message})");
            if (!check.Ok)
            {
                // When the server rejects the activation, the local license is removed again, so
                // the machine does not keep a license the server refused.
                _modules.License.Remove();
                return (StepStatus.Failed, $"Aktivierung abgelehnt: {check.Message}");
            }
            return (StepStatus.Ok, $"aktiviert für {license.Payload!.Customer}; {check.Message}");
        }, user);

        // Software stores are saved in every scope, because the run flag is always true.
        await Step("Softwarequellen", () =>
        {
            foreach (var s in d.Stores)
                _software.Stores.Save(s);
            return Task.FromResult((d.Stores.Count == 0 ? StepStatus.Skipped : StepStatus.Ok, $"{d.Stores.Count} Quelle(n)"));
        }, true);

        // Verbindungen des Nutzers anlegen.
        await Step("Arbeitsumgebung", () =>
        {
            foreach (var r in d.Workspace)
                _modules.Workspace.Save(r.Resource, r.Secret);
            return Task.FromResult((d.Workspace.Count == 0 ? StepStatus.Skipped : StepStatus.Ok, $"{d.Workspace.Count} Verbindung(en)"));
        }, user);

        await Step("Moduleinstellungen", () =>
        {
            // Each module's settings are saved as raw JSON text under the module id.
            foreach (var (id, json) in d.ModuleSettings)
                _modules.ModuleSettings.Save(id, json.GetRawText());
            return Task.FromResult((d.ModuleSettings.Count == 0 ? StepStatus.Skipped : StepStatus.Ok,
                $"für {d.ModuleSettings.Count} Modul(e)"));
        }, user);

        // Module aus dem Feed installieren; eine im Profil festgeschriebene Version hat Vorrang.
        if (d.Modules.Count > 0 && user)
        {
            var feedOk = true;
            await Step("Feed laden", async () =>
            {
                await _modules.RefreshFeedAsync(ct);
                return (StepStatus.Ok, "signierter Feed geprüft");
            }, true);
            // Step adds a step whenever it runs, so the last entry is the feed step. If the feed
            // is not Ok, every module gets a Skipped step instead of an install attempt.
            feedOk = report.Steps[^1].Status == StepStatus.Ok;
            foreach (var m in d.Modules)
            {
                if (!feedOk)      { Add(new ProfileStep($"Modul {m.Id}", StepStatus.Skipped, "Feed nicht verfügbar")); continue; }
                await Step($"Modul {m.Id}", async () =>
                {
                    // A module missing from the list throws InstallException, which Step records
                    // as a failed module step.
                    var plugin = _modules.List().FirstOrDefault(x => x.Id == m.Id)
                                 ?? throw new InstallException("Modul steht nicht im Feed.");
                    if (m.Version != null)
                    {
                        // Eine festgeschriebene Version hat Vorrang.
                        if (plugin.InstalledVersion == m.Version)
                            return (StepStatus.Skipped, $"bereits in Version {m.Version} installiert");
                        await _modules.InstallOrUpdateAsync(m.Id, null, ct, m.Version);
                        return (StepStatus.Ok, $"Version {m.Version} installiert (festgeschrieben)");
                    }
                    // Unpinned modules are skipped when already installed, unless an update is
                    // available.
                    if (plugin.InstalledVersion != null && plugin.Status != ModuleStatus.UpdateAvailable)
                        return (StepStatus.Skipped, $"bereits installiert ({plugin.InstalledVersion})");
                    await _modules.InstallOrUpdateAsync(m.Id, null, ct);
                    // The version is read again after the install to report the version actually
                    // installed.
                    return (StepStatus.Ok, $"installiert ({_modules.List().First(x => x.Id == m.Id).InstalledVersion})");
                });
            }
        }

        // Programme aus den Softwarequellen (Rechnerhälfte): vorhandene überspringen, sonst den Installer
        // prüfen, ausführen und danach nachsehen, ob das Programm erkannt wird.
        if (d.CustomApps.Count > 0 && machine)
        {
            // loaded stays null if reading the stores throws. Every program step then fails with
            // "not found" through the null-conditional below.
            CustomLoadResult? loaded = null;
            await Step("Softwarequellen einlesen", async () =>
            {
                loaded = await _software.LoadAsync(ct);
                    // Load errors are reported as a Warning and joined into one message; the
                    // programs are still attempted.
                    return (loaded.Errors.Count == 0 ? StepStatus.Ok : StepStatus.Warning,
                        string.Join("; ", loaded.Errors));
            });

            foreach (var a in d.CustomApps)
            {
                var label = $"Programm {a.Name ?? a.AppId}";
                await Step(label, async () =>
                {
                    var m = loaded?.Modules.FirstOrDefault(x => x.Store.Id == a.StoreId && x.App.Id == a.AppId)
                            ?? throw new SoftwareException("Programm nicht in der Quelle gefunden.");
                    // Programs that are already installed are skipped, and no installer is
                    // prepared.
                    if (m.State == SoftwareState.Installed)
                        return (StepStatus.Skipped, $"bereits installiert ({m.InstalledVersion})");
                    // Vorwahlen je Programm (SAP-Stammdaten, Arbeitsverzeichnis) werden zu den Installer-Parametern
                    d.AppSettings.TryGetValue(m.App.Id, out var provided);
                    // Preset values for this app, or null when there are none, go to the installer
                    // preparation.
                    var plan = await _software.PrepareInstallAsync(m, null, ct, provided);
                    try
                    {
                        // An invalid signature always blocks the install. An unsigned installer is
                        // blocked unless the profile allows it.
                        if (plan.Signature.Status == SignatureStatus.Invalid)
                            throw new SoftwareException("Signatur des Installers ungültig, nicht installiert.");
                        if (plan.Signature.Status == SignatureStatus.Unsigned && !d.Controller.AllowUnsignedInstallers)
                            throw new SoftwareException("Installer ist nicht signiert und das Profil erlaubt das nicht.");
                        await _software.Installer.RunAsync(plan, d.Controller.AllowUnsignedInstallers, ct);
                    }
                    finally { SoftwareInstaller.Cleanup(plan); }
                    // After the installer, detection runs again; an installer that finishes
                    // without the program being detected ends in a Warning, not a failure.
                    var (state, version) = _software.Recheck(m.App);
                    return state != SoftwareState.NotInstalled
                        ? (StepStatus.Ok, $"installiert ({version})")
                        : (StepStatus.Warning, "Installer lief durch, Programm wird aber nicht erkannt");
                });
            }
        }

        // Only "windows" and "user" get special handling; any other non-null value sets the Admin
        // role. Missing Windows admin rights give a Warning instead of a failure.
        await Step("Controller-Rolle", () =>
        {
            if (d.Controller.Role == null)
                return Task.FromResult((StepStatus.Skipped, "nicht im Profil"));
            if (d.Controller.Role == "windows")
            {
                try { ControllerRole.WriteWindowsBased(); }
                catch (UnauthorizedAccessException)
                {
                    return Task.FromResult((StepStatus.Warning,
                        "Rolle nicht gesetzt: dafür braucht der Aufruf Windows-Administratorrechte"));
                }
                return Task.FromResult((StepStatus.Ok,
                    "nach Windows-Rechten (lokale Administratoren sind Admin-Controller, " +
                    "alle anderen Benutzer-Controller)"));
            }
            try { ControllerRole.Write(d.Controller.Role == "user" ? RoleKind.User : RoleKind.Admin); }
            catch (UnauthorizedAccessException)
            {
                return Task.FromResult((StepStatus.Warning,
                    "Rolle nicht gesetzt: dafür braucht der Aufruf Windows-Administratorrechte"));
            }
            return Task.FromResult((StepStatus.Ok, ControllerRole.Label(d.Controller.Role == "user"
                ? RoleKind.User : RoleKind.Admin)));
        }, machine);

        // Vorwahlen der Programme und Modul-Policy gelten für das angemeldete Konto.
        if (user)
        {
            // Program presets and the module policy built from this profile are saved only for the
            // user half.
            AppSettingsStore.Save(_paths, d.AppSettings);
            new ModulePolicy(_paths).Save(new ModulePolicy.Stored(
                d.ProfileId ?? "", d.CustomerNo, null, DateTimeOffset.Now, ModulePolicy.FromProfile(d)));
        }

        // Festhalten, welches Profil angewendet wurde; dagegen prüft RequireSwitchAllowed.
        if (user)
        {
            // Only the user half writes the applied file, with report.Success as it stands at this
            // point. After a machine-only staging, PendingForCurrentUser therefore still returns
            // the staged profile until the user half has run.
            File.WriteAllText(AppliedFile, JsonSerializer.Serialize(new AppliedProfile(
                d.Name, d.Revision, info.IssuerFingerprint, DateTimeOffset.Now, report.Success,
                d.ProfileId, d.User?.Email, d.CustomerNo), ProfileCodec.Json));
        }

        return report;

        // Each step goes to the report and to the progress callback in the order it finishes.
        void Add(ProfileStep s) { report.Steps.Add(s); progress?.Report(s); }
    }
}
