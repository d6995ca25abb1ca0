using Talvitix.Bms;

namespace Talvitix.Suite.Core;

/// <summary>Wrappers über <see cref="BmsClient"/> — jeder Aufruf baut den Client auf der gespeicherten Kennung auf.</summary>
public sealed class BmsServices
{
    private readonly BmsLinkStore hs;

    public BmsServices(BmsLinkStore store) => hs = store;

    private BmsClient Open() => new(hs.LoadIdentity()
        ?? throw new BmsException("Nicht mit einem BMS gekoppelt."));

    public bool IsPaired => hs.Load().IsPaired;

    // ---- Profile & Gruppen (Admin-Port) ----

    public async Task PushProfileAsync(ProfileData p, string issuerKeyId, CancellationToken ct = default)
    {
        // The profile id forms the URL path, so an empty id is rejected before any request.
        if (string.IsNullOrEmpty(p.ProfileId))
            throw new BmsException("Das Profil hat keine Kennung.");
        using var c = Open();
        await c.RequestAsync(System.Net.Http.HttpMethod.Put,
            $"api/v1/admin/profiles/{Uri.EscapeDataString(p.ProfileId)}",
            new BmsProfile(p.ProfileId, p.Name, issuerKeyId, p.Revision, p.Groups,
                new AuthPolicy(p.Auth.Method, p.Auth.Required)), ct);
    }

    public async Task<List<BmsProfile>> ProfilesAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<BmsProfile>>("api/v1/admin/profiles", ct); }

    public async Task<List<string>> GroupsAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<string>>("api/v1/admin/groups", ct); }

    public async Task AddGroupAsync(string name, CancellationToken ct = default)
    {
        using var c = Open();
        await c.RequestAsync(System.Net.Http.HttpMethod.Put,
            $"api/v1/admin/groups/{Uri.EscapeDataString(name)}", null, ct);
    }

    // ---- Verbindungen ----

    /// <summary>Alle Verbindungen mit ihrer Zuweisung (nur Admin).</summary>
    public sealed record AdminConnection(ConnectionInfo Connection, Assignment Assignment);

    public async Task<List<AdminConnection>> AdminConnectionsAsync(CancellationToken ct = default)
    {
        using var c = Open();
        return await c.GetAsync<List<AdminConnection>>("api/v1/admin/connections", ct);
    }

    public async Task<string> SaveConnectionAsync(string? id, ConnectionSpec spec,
        CancellationToken ct = default)
    {
        using var c = Open();
        // A null id creates a new connection and returns the id assigned by the server; otherwise
        // the given id is updated in place and returned.
        if (id is null)
        {
            var created = await c.RequestAsync<IdResponse>(System.Net.Http.HttpMethod.Post,
                "api/v1/admin/connections", spec, ct);
            return created.Id;
        }
        // Unlike profile and group names, the id goes into the path without escaping.
        await c.RequestAsync(System.Net.Http.HttpMethod.Put, $"api/v1/admin/connections/{id}", spec, ct);
        return id;
    }

    private sealed record IdResponse(string Id);

    public async Task DeleteConnectionAsync(string id, CancellationToken ct = default)
    {
        using var c = Open();
        await c.RequestAsync(System.Net.Http.HttpMethod.Delete, $"api/v1/admin/connections/{id}", null, ct);
    }

    public async Task SetAssignmentAsync(string id, Assignment a, CancellationToken ct = default)
    {
        using var c = Open();
        await c.RequestAsync(System.Net.Http.HttpMethod.Put,
            $"api/v1/admin/connections/{id}/assignment", a, ct);
    }

    // ---- Nutzersicht ----

    public async Task<List<MyConnection>> MyConnectionsAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<MyConnection>>("api/v1/connections", ct); }

    public async Task<AuthStatus> AuthStatusAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<AuthStatus>("api/v1/auth/status", ct); }

    /// <summary>
    /// Öffnet eine Sitzung — verlangt der BMS eine Anmeldung, wird einmalig eine
    /// FIDO-Bestätigung eingeholt und der Aufruf wiederholt.
    /// </summary>
    public async Task<string> StartSessionAsync(string connectionId, nint hwnd,
        CancellationToken ct = default)
    {
        var id = hs.LoadIdentity() ?? throw new BmsException("Nicht mit einem BMS gekoppelt.");
        using var c = new BmsClient(id);
        // The loop runs at most twice for "auth-required": the first failure triggers one FIDO
        // confirmation on the same client, a second "auth-required" no longer matches the filter
        // and propagates to the caller.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                var ticket = await c.RequestAsync<SessionTicket>(
                    System.Net.Http.HttpMethod.Post, "api/v1/sessions",
                    new SessionRequest(connectionId), ct);
                return id.Url.TrimEnd('/') + ticket.Path;
            }
            catch (BmsException e) when (e.Code == "auth-required" && attempt == 0)
            {
                // The confirmation must use the same client instance as the retried request, so
                // whatever the assertion establishes on that connection carries into the second
                // attempt.
                await ConfirmAsync(c, id, hwnd, ct);
            }
            catch (BmsException e) when (e.Code == "not-assigned")
            {
                // Server codes are translated into readable messages with status 403; other codes
                // and statuses pass through unchanged.
                throw new BmsException("Diese Verbindung ist Ihnen nicht (mehr) zugewiesen.", 403);
            }
            catch (BmsException e) when (e.Code == "no-profile")
            {
                throw new BmsException(
                    "Dieser Controller ist keinem Profil zugeordnet. Bitten Sie Ihren Administrator um einen neuen Verbindungscode.",
                    403);
            }
        }
    }

    // ---- Suite-Store (Admin) ----

    public async Task<int> StoreLimitAsync(CancellationToken ct = default)
    { using var c = Open(); return (await c.GetAsync<StoreSettings>("api/v1/admin/store/settings", ct)).MaxUploadMb; }

    public async Task SetStoreLimitAsync(int maxMb, CancellationToken ct = default)
    {
        using var c = Open();
        await c.RequestAsync(System.Net.Http.HttpMethod.Put, "api/v1/admin/store/settings",
            new StoreSettings(maxMb), ct);
    }

    public async Task<List<StoreFile>> StoreFilesAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<StoreFile>>("api/v1/admin/store/files", ct); }

    public async Task DeleteStoreFileAsync(string path, CancellationToken ct = default)
    {
        using var c = Open();
        await c.RequestAsync(System.Net.Http.HttpMethod.Delete, $"api/v1/admin/store/files/{path}", null, ct);
    }

    /// <summary>Lädt eine Datei in den BMS-Store — prüft die einstellbare Upload-Grenze vorher.</summary>
    public async Task UploadToStoreAsync(string storePath, string localFile,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The limit is fetched on a separate client before opening the upload client, so a
        // rejected file costs one request and never starts a transfer.
        var limit = await StoreLimitAsync(ct);
        long size = new System.IO.FileInfo(localFile).Length;
        // The limit is in MB and compared in bytes; with 100 MB a file of 104857601 bytes is
        // rejected. The long suffix keeps the product from overflowing int for limits of 2048 MB
        // and more.
        if (size > limit * 1024L * 1024L)
            throw new BmsException(
                $"Die Datei ist {size / 1048576.0:0.#} MB groß, die Upload-Grenze des BMS beträgt {limit} MB. Ein Admin kann die Grenze erhöhen.",
                413);
        using var c = Open();
        await c.UploadAsync(storePath, localFile, progress, ct);
    }

    // ---- FIDO2/WebAuthn ----

    public async Task<List<WebAuthnCredentialInfo>> CredentialsAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<WebAuthnCredentialInfo>>("api/v1/webauthn/credentials", ct); }

    public async Task RemoveCredentialAsync(string id, CancellationToken ct = default)
    {
        using var c = Open();
        await c.RequestAsync(System.Net.Http.HttpMethod.Delete, $"api/v1/webauthn/credentials/{id}", null, ct);
    }

    /// <summary>Registriert einen Schlüssel/Passkey (Windows-Hello-Dialog des Controllers).</summary>
    public async Task<WebAuthnCredentialInfo> RegisterAsync(bool platform, string name, nint hwnd,
        CancellationToken ct = default)
    {
        var id = hs.LoadIdentity() ?? throw new BmsException("Nicht mit einem BMS gekoppelt.");
        using var c = new BmsClient(id);
        var options = await c.RequestAsync<WebAuthnOptions>(System.Net.Http.HttpMethod.Post,
            "api/v1/webauthn/register/options", null, ct);
        // The native WebAuthn dialog blocks, so it runs on a pool thread; the token only stops the
        // wait before the dialog starts, not the dialog itself.
        string json = await Task.Run(() =>
            WebAuthnNative.Register(hwnd, options.Json, id.Url.TrimEnd('/'), platform), ct);
        return await c.RequestAsync<WebAuthnCredentialInfo>(System.Net.Http.HttpMethod.Post,
            "api/v1/webauthn/register/complete",
            new WebAuthnRegisterComplete(name, platform ? "platform" : "cross-platform", json), ct);
    }

    /// <summary>Bestätigung mit einem gespeicherten Schlüssel/Passkey.</summary>
    public async Task ConfirmAsync(nint hwnd, CancellationToken ct = default)
    {
        var id = hs.LoadIdentity() ?? throw new BmsException("Nicht mit einem BMS gekoppelt.");
        using var c = new BmsClient(id);
        await ConfirmAsync(c, id, hwnd, ct);
    }

    private static async Task ConfirmAsync(BmsClient c, BmsIdentity id, nint hwnd, CancellationToken ct)
    {
        var options = await c.RequestAsync<WebAuthnOptions>(System.Net.Http.HttpMethod.Post,
            "api/v1/webauthn/assert/options", null, ct);
        string json = await Task.Run(() =>
            WebAuthnNative.Assert(hwnd, options.Json, id.Url.TrimEnd('/')), ct);
        await c.RequestAsync(System.Net.Http.HttpMethod.Post, "api/v1/webauthn/assert/complete",
            new WebAuthnAssertComplete(json), ct);
    }
}

/// <summary>Modul-Zuordnungen je Profil über die Admin-Schnittstelle des BMS.</summary>
public sealed class BmsAssignmentServer : IAssignmentServer
{
    private readonly BmsLinkStore hs;

    public BmsAssignmentServer(BmsLinkStore store) => hs = store;

    private BmsClient Open() => new(hs.LoadIdentity()
        ?? throw new BmsException("Nicht mit einem BMS gekoppelt."));

    /// <summary>
    /// Falls back to "BMS" when no server name is stored or it is empty.
    /// </summary>
    private string Customer => hs.Load().ServerName is { Length: > 0 } n ? n : "BMS";

    private AssignmentSet ToSet(ProfileModules p) => new(
        p.ProfileId, p.Name, "BMS", Customer,
        [.. p.Items.Select(i => new ModuleAssignment(i.Key, i.Mode))]);

    public async Task SaveProfileAsync(string licenseToken, string profileUid, string name,
        IReadOnlyList<ModuleAssignment> items, CancellationToken ct = default)
    {
        using var c = Open();
        await c.RequestAsync(System.Net.Http.HttpMethod.Put,
            $"api/v1/admin/profile-modules/{Uri.EscapeDataString(profileUid)}",
            new ProfileModulesSave(name, [.. items.Select(i => new ModuleItem(i.Key, i.Mode))]), ct);
    }

    public Task UpdateProfileAsync(string profileUid, IReadOnlyList<ModuleAssignment> items,
        CancellationToken ct = default) => SaveProfileAsync("", profileUid, profileUid, items, ct);

    public async Task<AssignmentSet?> GetByProfileAsync(string profileUid, CancellationToken ct = default)
    {
        using var c = Open();
        try
        {
            var p = await c.RequestAsync<ProfileModules>(System.Net.Http.HttpMethod.Get,
                $"api/v1/admin/profile-modules/{Uri.EscapeDataString(profileUid)}", null, ct);
            return ToSet(p);
        }
        catch (BmsException e) when (e.Status == 404)
        {
            return null;
        }
        catch (BmsException e) when (e.Status == 403)
        {
            // Kein Admin-Zugriff: nur das eigene Profil des Controllers kann geliefert werden.
            try
            {
                var own = await c.RequestAsync<ProfileModules>(System.Net.Http.HttpMethod.Get,
                    "api/v1/policy", null, ct);
                return own is not null && own.ProfileId == profileUid ? ToSet(own) : null;
            }
            catch (BmsException o) when (o.Status == 404)
            {
                return null;
            }
        }
    }

    public async Task<IReadOnlyList<AssignmentSet>> GetByCustomerAsync(string customerNo,
        CancellationToken ct = default)
    {
        using var c = Open();
        // The customer number is not used; all profiles from the server are returned.
        var all = await c.GetAsync<List<ProfileModules>>("api/v1/admin/profile-modules", ct);
        return all.Select(ToSet).ToList();
    }

    public Task<IReadOnlyList<ServerCompany>> CompaniesAsync(CancellationToken ct = default) =>
        // Mandantenmodell des BMS: ein Kunde = ein Mandant.
        Task.FromResult<IReadOnlyList<ServerCompany>>([new ServerCompany(1, "BMS", Customer)]);
}
