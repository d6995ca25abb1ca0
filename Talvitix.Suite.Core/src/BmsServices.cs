/*
 * Client-side wrapper for the REST API of a paired BMS, split across partial files. Most methods
 * follow the same pattern: get a fresh `BmsClient` from `Open`, make one request, and dispose the
 * client. `Open` checks the license gate and loads the stored identity, throwing when no pairing
 * exists. `StartSessionAsync` and `OpenStoreAsync` keep tighter control of their client: the first
 * reuses it for a passkey confirmation and a retry, the second hands the download stream to the
 * caller.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Talvitix.Bms;

namespace Talvitix.Suite.Core;

/// <summary>Die Verbindung zum BMS — eingerichtet von einem Admin, genutzt von jedem Mitarbeiter.</summary>
public sealed partial class BmsServices(BmsLinkStore store, LicenseGate? gate = null)
{
    /// <summary>
    /// The explicit field makes the primary-constructor parameter usable in the other partial
    /// files, which cannot see that parameter directly.
    /// </summary>
    private readonly BmsLinkStore store = store;

    /// <summary>
    /// Without a supplied gate, `LicenseGate.Open` is used.
    /// </summary>
    private LicenseGate Gate => gate ?? LicenseGate.Open;

    /// <summary>
    /// The gate check runs before the identity is loaded, so an unlicensed caller fails before
    /// pairing is even checked.
    /// </summary>
    private BmsClient Open()
    {
        Gate.Require("Der Zugriff auf den BMS");
        return new BmsClient(store.LoadIdentity() ?? throw new BmsException("Nicht mit einem BMS gekoppelt."));
    }

    public bool IsPaired => store.Load().IsPaired;

    /// <summary>Ein Bausatz-Profil an den BMS hochladen (Admin).</summary>
    public async Task PushProfileAsync(ProfileData p, string issuerKeyId, CancellationToken ct = default)
    {
        // The profile id becomes the last path segment, so it must be present and is URL-escaped.
        if (string.IsNullOrEmpty(p.ProfileId)) throw new BmsException("Das Profil hat keine Kennung.");
        using var c = Open();
        await c.RequestAsync(HttpMethod.Put, "api/v1/admin/profiles/" + Uri.EscapeDataString(p.ProfileId), new BmsProfile(p.ProfileId, p.Name, issuerKeyId, p.Revision, p.Groups, new AuthPolicy(p.Auth.Method, p.Auth.Required)), ct);
    }

    public async Task<List<BmsProfile>> ProfilesAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<BmsProfile>>("api/v1/admin/profiles", ct); }

    public async Task<List<string>> GroupsAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<string>>("api/v1/admin/groups", ct); }

    public async Task AddGroupAsync(string name, CancellationToken ct = default)
    { using var c = Open(); await c.RequestAsync(HttpMethod.Put, "api/v1/admin/groups/" + Uri.EscapeDataString(name), null, ct); }

    public sealed record AdminConnection(ConnectionInfo Connection, Assignment Assignment);

    private sealed record IdResponse(string Id);

    public async Task<List<AdminConnection>> AdminConnectionsAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<AdminConnection>>("api/v1/admin/connections", ct); }

    public async Task<string> SaveConnectionAsync(string? id, ConnectionSpec spec, CancellationToken ct = default)
    {
        using var c = Open();
        // A null id creates the connection with POST, and the server supplies the new id.
        // Otherwise the existing id is updated with PUT and returned unchanged.
        if (id is null)
            return (await c.RequestAsync<IdResponse>(HttpMethod.Post, "api/v1/admin/connections", spec, ct))!.Id;
        await c.RequestAsync(HttpMethod.Put, "api/v1/admin/connections/" + id, spec, ct);
        return id;
    }

    public async Task DeleteConnectionAsync(string id, CancellationToken ct = default)
    { using var c = Open(); await c.RequestAsync(HttpMethod.Delete, "api/v1/admin/connections/" + id, null, ct); }

    public async Task SetAssignmentAsync(string id, Assignment a, CancellationToken ct = default)
    { using var c = Open(); await c.RequestAsync(HttpMethod.Put, "api/v1/admin/connections/" + id + "/assignment", a, ct); }

    public async Task<List<MyConnection>> MyConnectionsAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<MyConnection>>("api/v1/connections", ct); }

    public async Task<AuthStatus> AuthStatusAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<AuthStatus>("api/v1/auth/status", ct); }

    /// <summary>
    /// Startet die Verbindung und liefert die Adresse ihrer Web-Anwendung. Ist der Abruf des
    /// Zugangs freigegeben und fehlt noch eine Bestätigung, wird mit Passkey nachbestätigt — dann
    /// genügt ein zweiter Abruf.
    /// </summary>
    public async Task<string> StartSessionAsync(string connectionId, nint hwnd, CancellationToken ct = default)
    {
        Gate.Require("Der Zugriff auf den BMS");
        var id = store.LoadIdentity() ?? throw new BmsException("Nicht mit einem BMS gekoppelt.");
        using var c = new BmsClient(id);
        // At most two requests are made. An `auth-required` error on attempt 0 triggers a passkey
        // confirmation and loops again. The same error on attempt 1 is not caught and propagates
        // to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var ticket = await c.RequestAsync<SessionTicket>(HttpMethod.Post, "api/v1/sessions",
                    new SessionRequest(connectionId), ct);
                // The result is the BMS base URL, with trailing slashes removed, followed by the
                // ticket's path.
                return id.Url.TrimEnd('/') + ticket!.Path;
            }
            catch (BmsException e) when (e.Code == "auth-required" && attempt == 0)
            {
                // The confirmation uses the same client, and control then falls through to the
                // next loop pass.
                await ConfirmAsync(c, id, hwnd, ct);
            }
            catch (BmsException e) when (e.Code == "not-assigned")
            {
                // Known error codes are turned into user-facing messages with status 403. Any
                // other `BmsException` propagates unchanged.
                throw new BmsException("Diese Verbindung ist Ihnen nicht (mehr) zugewiesen.", 403);
            }
            catch (BmsException e) when (e.Code == "no-profile")
            {
                throw new BmsException("Dieser Controller ist keinem Profil zugeordnet. Bitten Sie Ihren Administrator um einen neuen Verbindungscode.", 403);
            }
        }
    }

    // ---------- Begleitdateien ----------

    public async Task<int> StoreLimitAsync(CancellationToken ct = default)
    { using var c = Open(); return (await c.GetAsync<StoreSettings>("api/v1/admin/store/settings", ct))!.MaxUploadMb; }

    /// <summary>
    /// This writes the limit that `StoreLimitAsync` reads and that uploads are checked against.
    /// </summary>
    public async Task SetStoreLimitAsync(int maxMb, CancellationToken ct = default)
    { using var c = Open(); await c.RequestAsync(HttpMethod.Put, "api/v1/admin/store/settings", new StoreSettings(maxMb), ct); }

    public async Task<List<StoreFile>> StoreFilesAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<StoreFile>>("api/v1/admin/store/files", ct); }

    public async Task DeleteStoreFileAsync(string path, CancellationToken ct = default)
    { using var c = Open(); await c.RequestAsync(HttpMethod.Delete, "api/v1/admin/store/files/" + path, null, ct); }

    /// <summary>Begleitdatei zum BMS hochladen; lehnt ab, was die Grenze (Admin-Eigenschaft des BMS) übersteigt.</summary>
    public async Task UploadToStoreAsync(string storePath, string localFile, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The limit is fetched anew on each upload, using its own client.
        var limitMb = await StoreLimitAsync(ct);
        var size = new FileInfo(localFile).Length;
        // The cast to `long` keeps the byte limit from overflowing. For example, 2048 MB times
        // 1024 times 1024 exceeds the `int` range, while a 50 MB limit allows exactly 52,428,800
        // bytes. The message shows the size in MB with one decimal.
        if (size > (long)limitMb * 1024 * 1024)
            throw new BmsException($"Die Datei ist {size / 1_048_576.0:0.#} MB groß, die Upload-Grenze des BMS beträgt {limitMb} MB. Ein Admin kann die Grenze erhöhen.", 413);
        using var c = Open(); await c.UploadAsync(storePath, localFile, progress, ct);
    }

    /// <summary>Eine Begleitdatei laden; schlägt das Öffnen fehl, wird der Client wieder freigegeben.</summary>
    public async Task<Stream> OpenStoreAsync(string path, CancellationToken ct = default)
    {
        // The client is not wrapped in `using`, because the returned stream is read after this
        // method returns. If opening fails, the client is disposed before the exception is
        // rethrown.
        var c = Open();
        try { return await c.OpenDownloadAsync(path, ct); }
        catch { c.Dispose(); throw; }
    }
}
