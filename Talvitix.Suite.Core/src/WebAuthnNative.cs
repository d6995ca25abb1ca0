/*
 * Runs WebAuthn registration and sign-in through the Windows WebAuthn API: it translates the
 * server's options JSON into the native version 1 structures, calls webauthn.dll, and turns the
 * returned attestation or assertion into the JSON a WebAuthn server expects. Register and Assert
 * both go through Run, which first checks that the API is present and turns malformed options into
 * WebAuthnException. Within a call one Unmanaged instance owns every string, byte array and struct
 * array handed to Windows and frees them at the end. The result Windows allocates is copied into
 * managed arrays and released with its matching free function, and the clientDataJSON bytes passed
 * to Windows are the same bytes returned in the response.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Talvitix.Bms;

namespace Talvitix.Suite.Core;

/// <summary>
/// Windows-Hello- und Sicherheitsschlüssel-Dialog über die WebAuthn-API von Windows (webauthn.dll,
/// ab Windows 10 1903). Nimmt die WebAuthn-Optionen des Servers als JSON und liefert die Antwort im
/// JSON-Format, das ein WebAuthn-Server erwartet.
/// </summary>
public static class WebAuthnNative
{
    const string Dll = "webauthn.dll";
    /// <summary>
    /// Credential type used for every algorithm and credential entry, and the type that
    /// pubKeyCredParams entries are filtered on.
    /// </summary>
    const string PublicKey = "public-key";

    // Only the version 1 fields of each structure are declared; dwVersion tells Windows how much to read.
    [StructLayout(LayoutKind.Sequential)]
    struct RpInfo { public uint dwVersion; public nint pwszId, pwszName, pwszIcon; }

    [StructLayout(LayoutKind.Sequential)]
    struct UserInfo { public uint dwVersion, cbId; public nint pbId, pwszName, pwszIcon, pwszDisplayName; }

    [StructLayout(LayoutKind.Sequential)]
    struct ClientData { public uint dwVersion, cbClientDataJSON; public nint pbClientDataJSON, pwszHashAlgId; }

    [StructLayout(LayoutKind.Sequential)]
    struct CoseParameter { public uint dwVersion; public nint pwszCredentialType; public int lAlg; }

    /// <summary>WEBAUTHN_COSE_CREDENTIAL_PARAMETERS, WEBAUTHN_CREDENTIALS und WEBAUTHN_EXTENSIONS: Anzahl und Zeiger.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Counted { public uint count; public nint items; }

    [StructLayout(LayoutKind.Sequential)]
    struct Credential { public uint dwVersion, cbId; public nint pbId, pwszCredentialType; }

    [StructLayout(LayoutKind.Sequential)]
    struct MakeCredentialOptions
    {
        public uint dwVersion, dwTimeoutMilliseconds;
        public Counted CredentialList, Extensions;
        public uint dwAuthenticatorAttachment;
        /// <summary>
        /// Field order and widths must match the native layout, since Windows reads by offset; the
        /// resident-key flag is a 32-bit BOOL, hence int.
        /// </summary>
        public int bRequireResidentKey;
        public uint dwUserVerificationRequirement, dwAttestationConveyancePreference, dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct GetAssertionOptions
    {
        public uint dwVersion, dwTimeoutMilliseconds;
        public Counted CredentialList, Extensions;
        public uint dwAuthenticatorAttachment, dwUserVerificationRequirement, dwFlags;
    }

    /// <summary>
    /// Only the attestation object and credential ID are read from this result; the other fields
    /// are declared so those two sit at the right offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CredentialAttestation
    {
        public uint dwVersion;
        public nint pwszFormatType;
        public uint cbAuthenticatorData; public nint pbAuthenticatorData;
        public uint cbAttestation; public nint pbAttestation;
        public uint dwAttestationDecodeType; public nint pvAttestationDecode;
        public uint cbAttestationObject; public nint pbAttestationObject;
        public uint cbCredentialId; public nint pbCredentialId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Assertion
    {
        public uint dwVersion;
        public uint cbAuthenticatorData; public nint pbAuthenticatorData;
        public uint cbSignature; public nint pbSignature;
        /// <summary>
        /// Embedded by value, so its size decides where cbUserId and pbUserId lie.
        /// </summary>
        public Credential Credential;
        public uint cbUserId; public nint pbUserId;
    }

    [DllImport(Dll, ExactSpelling = true)] static extern uint WebAuthNGetApiVersionNumber();

    /// <summary>
    /// The attestation pointer comes back allocated by Windows and is released with
    /// WebAuthNFreeCredentialAttestation.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    static extern int WebAuthNAuthenticatorMakeCredential(nint hWnd, in RpInfo rp, in UserInfo user,
        in Counted pubKeyCredParams, in ClientData clientData, in MakeCredentialOptions options, out nint attestation);

    [DllImport(Dll, ExactSpelling = true)]
    static extern int WebAuthNAuthenticatorGetAssertion(nint hWnd, nint pwszRpId, in ClientData clientData,
        in GetAssertionOptions options, out nint assertion);

    [DllImport(Dll, ExactSpelling = true)] static extern void WebAuthNFreeCredentialAttestation(nint attestation);
    [DllImport(Dll, ExactSpelling = true)] static extern void WebAuthNFreeAssertion(nint assertion);
    /// <summary>
    /// Returns a pointer to a name string owned by Windows; Check reads it and does not free it.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)] static extern nint WebAuthNGetErrorName(int hr);

    /// <summary>Ob die WebAuthn-API von Windows vorhanden ist.</summary>
    public static bool IsAvailable()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // A missing DLL or export means the API is absent, so the check returns false instead of
        // throwing.
        try { return WebAuthNGetApiVersionNumber() >= 1; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Legt einen Schlüssel an (navigator.credentials.create). <paramref name="platform"/> wählt Windows Hello,
    /// sonst einen externen Sicherheitsschlüssel. Liefert die Registrierungsantwort als JSON.
    /// </summary>
    public static string Register(nint hwnd, string optionsJson, string origin, bool platform) => Run(() =>
    {
        using var mem = new Unmanaged();
        var o = Options(optionsJson);
        // GetProperty throws KeyNotFoundException when rp or user is missing, which Run turns into
        // the invalid-options message.
        var rp = o.GetProperty("rp");
        var user = o.GetProperty("user");
        var (originUrl, host) = Origin(origin);
        var rpInfo = new RpInfo
        {
            dwVersion = 1,
            pwszId = mem.Str(Text(rp, "id") ?? host),
            pwszName = mem.Str(Text(rp, "name") ?? host),
        };
        // The user ID arrives as Base64url and goes to Windows as raw bytes with its length.
        var userId = Json.FromB64Url(user.GetProperty("id").GetString()!);
        // The display name falls back to the user name, then to an empty string.
        var userInfo = new UserInfo
        {
            dwVersion = 1,
            cbId = (uint)userId.Length,
            pbId = mem.Bytes(userId),
            pwszName = mem.Str(Text(user, "name") ?? ""),
            pwszDisplayName = mem.Str(Text(user, "displayName") ?? Text(user, "name") ?? ""),
        };
        // Only public-key entries are passed on, each with its COSE algorithm number; other types
        // are dropped.
        var algs = Items(o, "pubKeyCredParams").Where(p => Text(p, "type") == PublicKey)
            .Select(p => new CoseParameter { dwVersion = 1, pwszCredentialType = mem.Str(PublicKey), lAlg = p.GetProperty("alg").GetInt32() })
            .ToArray();
        // Prop yields an empty element when authenticatorSelection is absent, so the lookups below
        // see missing values and fall back to their defaults.
        var sel = Prop(o, "authenticatorSelection");
        // Attachment follows the platform flag, not the server options; a resident key is required
        // when requireResidentKey is true or residentKey is required, and a missing attestation
        // preference maps to 1.
        var options = new MakeCredentialOptions
        {
            dwVersion = 1,
            dwTimeoutMilliseconds = Timeout(o),
            CredentialList = Credentials(o, "excludeCredentials", mem),
            dwAuthenticatorAttachment = platform ? 1u : 2u, // PLATFORM : CROSS_PLATFORM
            bRequireResidentKey = Prop(sel, "requireResidentKey").ValueKind == JsonValueKind.True
                || Text(sel, "residentKey") == "required" ? 1 : 0,
            dwUserVerificationRequirement = Verification(Text(sel, "userVerification")),
            dwAttestationConveyancePreference = Text(o, "attestation") switch
            {
                "indirect" => 2u,
                "direct" or "enterprise" => 3u,
                _ => 1u, // none
            },
        };
        var clientJson = ClientJson("webauthn.create", o, originUrl);
        var cd = Client(clientJson, mem);
        // The algorithm array is copied into memory owned by mem, which stays valid until mem is
        // disposed after the result has been read.
        var hr = WebAuthNAuthenticatorMakeCredential(hwnd, rpInfo, userInfo,
            new Counted { count = (uint)algs.Length, items = mem.Structs(algs) }, cd, options, out var p);
        // Check throws before the try block, so the free call runs only for a result Windows
        // actually returned.
        Check(hr);
        try
        {
            var a = Marshal.PtrToStructure<CredentialAttestation>(p);
            // The credential ID, as Base64url, serves as both id and rawId.
            var id = Json.B64Url(Copy(a.pbCredentialId, a.cbCredentialId));
            return JsonSerializer.Serialize(new
            {
                id,
                rawId = id,
                type = PublicKey,
                response = new
                {
                    clientDataJSON = Json.B64Url(clientJson),
                    attestationObject = Json.B64Url(Copy(a.pbAttestationObject, a.cbAttestationObject)),
                },
                authenticatorAttachment = platform ? "platform" : "cross-platform",
                clientExtensionResults = new { },
            });
        }
        finally { WebAuthNFreeCredentialAttestation(p); }
    });

    /// <summary>Bestätigt mit einem registrierten Schlüssel (navigator.credentials.get). Liefert die Antwort als JSON.</summary>
    public static string Assert(nint hwnd, string optionsJson, string origin) => Run(() =>
    {
        using var mem = new Unmanaged();
        var o = Options(optionsJson);
        var (originUrl, host) = Origin(origin);
        var options = new GetAssertionOptions
        {
            dwVersion = 1,
            dwTimeoutMilliseconds = Timeout(o),
            CredentialList = Credentials(o, "allowCredentials", mem),
            dwUserVerificationRequirement = Verification(Text(o, "userVerification")),
        };
        var clientJson = ClientJson("webauthn.get", o, originUrl);
        var cd = Client(clientJson, mem);
        // The RP ID falls back to the origin host, as in Register.
        var hr = WebAuthNAuthenticatorGetAssertion(hwnd, mem.Str(Text(o, "rpId") ?? host), cd, options, out var p);
        Check(hr);
        try
        {
            var a = Marshal.PtrToStructure<Assertion>(p);
            var id = Json.B64Url(Copy(a.Credential.pbId, a.Credential.cbId));
            // userHandle becomes null when the authenticator returned no user ID, instead of an
            // empty string.
            return JsonSerializer.Serialize(new
            {
                id,
                rawId = id,
                type = PublicKey,
                response = new
                {
                    clientDataJSON = Json.B64Url(clientJson),
                    authenticatorData = Json.B64Url(Copy(a.pbAuthenticatorData, a.cbAuthenticatorData)),
                    signature = Json.B64Url(Copy(a.pbSignature, a.cbSignature)),
                    userHandle = a.cbUserId == 0 ? null : Json.B64Url(Copy(a.pbUserId, a.cbUserId)),
                },
                clientExtensionResults = new { },
            });
        }
        finally { WebAuthNFreeAssertion(p); }
    });

    /// <summary>Prüft die Schnittstelle und meldet unbrauchbare Optionen des BMS als <see cref="WebAuthnException"/>.</summary>
    static string Run(Func<string> call)
    {
        if (!IsAvailable())
            throw new WebAuthnException("Windows Hello und Sicherheitsschlüssel stehen hier nicht zur Verfügung (WebAuthn-Schnittstelle ab Windows 10, Version 1903).");
        // Only these parse and lookup exceptions become the invalid-options message; all others
        // propagate unchanged.
        try { return call(); }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            throw new WebAuthnException("Die WebAuthn-Optionen des BMS sind unvollständig oder ungültig.");
        }
    }

    static JsonElement Options(string json)
    {
        // Malformed JSON throws JsonException here, which Run maps to WebAuthnException.
        var root = JsonSerializer.Deserialize<JsonElement>(json);
        // Some servers wrap the options as { "publicKey": { ... } }.
        return Prop(root, "publicKey") is { ValueKind: JsonValueKind.Object } inner ? inner : root;
    }

    /// <summary>Origin (Schema, Host, Port) und Host der BMS-Adresse; der Host dient als RP-ID, wenn die Optionen keine nennen.</summary>
    static (string Origin, string Host) Origin(string url)
    {
        var u = new Uri(url);
        // GetLeftPart(Authority) keeps scheme, host and a non-default port and drops path and
        // query.
        return (u.GetLeftPart(UriPartial.Authority), u.Host);
    }

    /// <summary>Eigenschaft eines Objekts; fehlt sie oder ist <paramref name="e"/> kein Objekt, ein leeres Element.</summary>
    static JsonElement Prop(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    static string? Text(JsonElement e, string name) =>
        Prop(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
        Prop(e, name) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : [];

    /// <summary>
    /// A missing, non-numeric or negative timeout becomes 60000 ms.
    /// </summary>
    static uint Timeout(JsonElement o) =>
        Prop(o, "timeout") is { ValueKind: JsonValueKind.Number } t && t.TryGetUInt32(out var ms) ? ms : 60000;

    /// <summary>
    /// An absent or unknown userVerification value maps to 0.
    /// </summary>
    static uint Verification(string? v) => v switch
    {
        "required" => 1u,
        "preferred" => 2u,
        "discouraged" => 3u,
        _ => 0u, // any
    };

    /// <summary>clientDataJSON, wie ein Browser es bildet; die Challenge wird normiert als Base64url übernommen.</summary>
    static byte[] ClientJson(string type, JsonElement o, string origin) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            type,
            challenge = Json.B64Url(Json.FromB64Url(o.GetProperty("challenge").GetString()!)),
            origin,
            crossOrigin = false,
        });

    /// <summary>
    /// The JSON bytes are copied into memory owned by mem, and the hash algorithm is passed by
    /// name.
    /// </summary>
    static ClientData Client(byte[] json, Unmanaged mem) => new()
    {
        dwVersion = 1,
        cbClientDataJSON = (uint)json.Length,
        pbClientDataJSON = mem.Bytes(json),
        pwszHashAlgId = mem.Str("SHA-256"),
    };

    /// <summary>
    /// An absent list gives count 0 with a valid one-byte pointer, because Alloc never allocates
    /// less than one byte.
    /// </summary>
    static Counted Credentials(JsonElement o, string name, Unmanaged mem)
    {
        var creds = Items(o, name).Select(c =>
        {
            // A credential without an id throws KeyNotFoundException, reported as invalid options.
            var id = Json.FromB64Url(c.GetProperty("id").GetString()!);
            return new Credential { dwVersion = 1, cbId = (uint)id.Length, pbId = mem.Bytes(id), pwszCredentialType = mem.Str(PublicKey) };
        }).ToArray();
        return new Counted { count = (uint)creds.Length, items = mem.Structs(creds) };
    }

    static void Check(int hr)
    {
        // Zero is S_OK; any other HRESULT is turned into a message through its WebAuthn error
        // name.
        if (hr == 0) return;
        var name = Marshal.PtrToStringUni(WebAuthNGetErrorName(hr)) ?? "";
        // Unknown names show the name and the HRESULT as eight hex digits.
        throw new WebAuthnException(name switch
        {
            "NotAllowedError" => "Abgebrochen, Zeit abgelaufen oder kein passender Schlüssel gefunden.",
            "InvalidStateError" => "Dieser Schlüssel ist bereits registriert.",
            "NotSupportedError" or "ConstraintError" => "Der Schlüssel unterstützt die verlangten Optionen nicht.",
            _ => $"WebAuthn-Fehler {name} (0x{hr:X8}).",
        }, hr);
    }

    static byte[] Copy(nint p, uint length)
    {
        var b = new byte[length];
        // A zero length returns an empty array without touching the pointer, which may then be
        // null.
        if (length > 0) Marshal.Copy(p, b, 0, (int)length);
        return b;
    }

    /// <summary>Nicht verwalteter Speicher für einen Aufruf; wird danach freigegeben.</summary>
    sealed class Unmanaged : IDisposable
    {
        readonly List<nint> _blocks = [];

        nint Alloc(int size)
        {
            // At least one byte is allocated so that empty arrays still get a non-null pointer.
            var p = Marshal.AllocHGlobal(Math.Max(size, 1));
            _blocks.Add(p);
            return p;
        }

        public nint Str(string s)
        {
            // Strings are UTF-16 with a terminating null, as the wide-string fields need, and are
            // tracked for freeing like the other blocks.
            var p = Marshal.StringToHGlobalUni(s);
            _blocks.Add(p);
            return p;
        }

        public nint Bytes(byte[] b)
        {
            var p = Alloc(b.Length);
            Marshal.Copy(b, 0, p, b.Length);
            return p;
        }

        public nint Structs<T>(T[] items) where T : struct
        {
            var size = Marshal.SizeOf<T>();
            var p = Alloc(size * items.Length);
            // fDeleteOld is false because the memory is fresh; the structs hold only numbers and
            // pointers owned by mem, so nothing else needs freeing.
            for (var i = 0; i < items.Length; i++) Marshal.StructureToPtr(items[i], p + i * size, false);
            return p;
        }

        /// <summary>
        /// Frees every tracked block, strings included, once the native call and the copying of its
        /// result are done.
        /// </summary>
        public void Dispose() { foreach (var p in _blocks) Marshal.FreeHGlobal(p); }
    }
}
