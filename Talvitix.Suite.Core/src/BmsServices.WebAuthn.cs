/*
 * Runs WebAuthn ceremonies against the paired BMS. Each ceremony follows the same path: it fetches
 * options from an `options` endpoint, hands their JSON to the native Windows WebAuthn call with
 * the window handle and the BMS URL, and posts the result to the matching `complete` endpoint. The
 * private `ConfirmAsync` overload takes an already open client and identity, so that
 * `StartSessionAsync` can confirm on the same client it then retries with.
 */
using Talvitix.Bms;

namespace Talvitix.Suite.Core;

/// <summary>WebAuthn zwischen den Windows-APIs und dem BMS.</summary>
public sealed partial class BmsServices
{
    public async Task<List<WebAuthnCredentialInfo>> CredentialsAsync(CancellationToken ct = default)
    { using var c = Open(); return await c.GetAsync<List<WebAuthnCredentialInfo>>("api/v1/webauthn/credentials", ct); }

    public async Task RemoveCredentialAsync(string id, CancellationToken ct = default)
    { using var c = Open(); await c.RequestAsync(HttpMethod.Delete, "api/v1/webauthn/credentials/" + id, null, ct); }

    /// <summary>Einen Schlüssel für diesen Controller am BMS registrieren.</summary>
    public async Task<WebAuthnCredentialInfo> RegisterAsync(bool platform, string name, nint hwnd, CancellationToken ct = default)
    {
        // The gate is checked here directly and the client is built from the identity instead of
        // through `Open`, because the identity's URL is needed for the native call.
        Gate.Require("Der Zugriff auf den BMS");
        var id = store.LoadIdentity() ?? throw new BmsException("Nicht mit einem BMS gekoppelt.");
        using var c = new BmsClient(id);
        var opts = await c.RequestAsync<WebAuthnOptions>(HttpMethod.Post, "api/v1/webauthn/register/options", null, ct)!;
        // The native call runs on a thread-pool thread so the caller's thread is not blocked while
        // the user completes it. The URL is passed without a trailing slash.
        var attestation = await Task.Run(() => WebAuthnNative.Register(hwnd, opts.Json, id.Url.TrimEnd('/'), platform), ct);
        // The authenticator kind sent to the BMS is `"platform"` when `platform` is true and
        // `"cross-platform"` otherwise.
        return await c.RequestAsync<WebAuthnCredentialInfo>(HttpMethod.Post, "api/v1/webauthn/register/complete",
            new WebAuthnRegisterComplete(name, platform ? "platform" : "cross-platform", attestation), ct)!;
    }

    /// <summary>Eine Sitzung zum BMS nachbestätigen.</summary>
    public async Task ConfirmAsync(nint hwnd, CancellationToken ct = default)
    {
        var id = store.LoadIdentity() ?? throw new BmsException("Nicht mit einem BMS gekoppelt.");
        using var c = new BmsClient(id);
        await ConfirmAsync(c, id, hwnd, ct);
    }

    /// <summary>
    /// This overload does not check the gate; both callers shown reach it after loading the
    /// identity themselves.
    /// </summary>
    private static async Task ConfirmAsync(BmsClient c, BmsIdentity id, nint hwnd, CancellationToken ct)
    {
        var opts = await c.RequestAsync<WebAuthnOptions>(HttpMethod.Post, "api/v1/webauthn/assert/options", null, ct)!;
        // The assertion is built from the options just fetched, so it must be posted with the same
        // client before any new options request.
        var assertion = await Task.Run(() => WebAuthnNative.Assert(hwnd, opts.Json, id.Url.TrimEnd('/')), ct);
        await c.RequestAsync(HttpMethod.Post, "api/v1/webauthn/assert/complete",
            new WebAuthnAssertComplete(assertion), ct);
    }
}
