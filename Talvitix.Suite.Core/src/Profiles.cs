/*
 * Builds, signs, optionally encrypts, checks and opens JSON profile files, and keeps the local
 * signing key and the list of accepted issuers. Export serializes ProfileData, encrypts it with a
 * PBKDF2-derived AES-GCM key when a password is given, and signs all fields last. Inspect checks
 * the format and the signature without needing a password. Open runs Inspect before it decrypts,
 * deserializes and passes the result to Validate. ProfileSigner supplies the P-256 key that Export
 * signs with, and its fingerprint is the same SHA-256-of-SPKI value that Inspect reports and
 * ProfileTrust compares against stored or pinned fingerprints.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvitix.Suite.Core;

/// <summary>
/// Profildateiformat. Eine Profildatei ist JSON und trägt:
///
///   - format/version   erkennt die Datei und ist gegen Manipulation abgesichert
///   - name/revision    identifizieren und datieren den Stand
///   - issuerKey        der öffentliche Schlüssel des Ausstellers (Schlüssel-ID + SPKI)
///   - signature        ECDSA-P256 über alles andere
///   - data             das Profil selbst, auf Wunsch AES-GCM-verschlüsselt
///
/// Signiert wird erst nach dem Verschlüsseln, so ist erkennbar, ob es ein
/// gültiges Profil des Ausstellers ist, bevor ein Passwort verlangt wird. Am
/// GCM-Tag erkennt der Nutzer, ob er das richtige Passwort eingegeben hat.
/// </summary>
public static class ProfileCodec
{
    /// <summary>
    /// Export uses these options to serialize the payload and Open uses them to read it back, so
    /// changing the naming policy would stop existing files from deserializing; null members are
    /// left out of the written JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // Mindestlänge des Passworts.
    public const int MinPasswordLength = 12;

    /// <summary>
    /// Export writes this count into each file, and Open reads it from the file and accepts 100000
    /// to 5000000, so raising it keeps older files readable as long as they stay inside that range.
    /// </summary>
    private const int Iterations = 600000;   // OWASP, PBKDF2-HMAC-SHA256 (2023)

    /* ---- Signierung ------------------------------------------------------ */

    /// <summary>
    /// Die zu signierenden Bytes: alles ausser der Signatur selbst, in fester
    /// Reihenfolge. Die Verschlüsselungsparameter gehören dazu, eine manipulierte
    /// Datei mit anderem <c>encrypted</c> würde sonst durchgehen.
    /// </summary>
    private static byte[] SignedBytes(ProfileFile f)
    {
        // Zeilenweise Verkettung; fehlende Werte werden zu Leerzeilen.
        System.Text.Encoding en = System.Text.Encoding.UTF8;
        // string.Join writes a null part as an empty string, so a missing salt, nonce or tag
        // becomes an empty line and the line count stays fixed.
        const char big = '\n';

        // Export and Inspect must build exactly this list in this order; adding, removing or
        // reordering a field makes every previously signed file fail verification.
        var parts = new[]
        {
            f.Format, f.Name, f.Revision.ToString(), f.Created.ToString("O"), f.Encrypted.ToString(),
            f.Iterations.ToString(), f.Salt, f.Nonce, f.Tag, f.Data,
            f.Issuer.KeyId, f.Issuer.PublicKey,
        };
        // Booleans render as "True"/"False" and Created uses the round-trip "O" format, so the
        // bytes depend only on the stored values.
        return en.GetBytes(string.Join(big, parts));

    }

    /// Die zusätzlichen authentifizierten Daten beim Verschlüsseln (AAD), diese
    /// sorgen dafür, dass der verschlüsselte Datenstrom nicht
    /// in ein anderes Profil eines anderen Ausstellers oder eine andere Version
    /// verschoben werden kann.
    private static byte[] Aad(ProfileFile f) 
        => System.Text.Encoding.UTF8.GetBytes($"{f.Format}|{f.Name}|{f.Revision}|{f.Issuer.KeyId}");

    /* ---- Export ---------------------------------------------------------- */

    /// Schlüssel-ID aus der SPKI
    public static string Fingerprint(byte[] spki) =>
        Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();

    /// <summary>
    /// Splits a hex fingerprint into groups of eight for display, with a shorter last group: a
    /// 10-character "abcdef0123" gives (10+7)/8 = 2 groups, "abcdef01 23", and a 64-character
    /// SHA-256 fingerprint gives 8 groups. ProfileTrust.Normalize strips the spaces again.
    /// </summary>
    public static string Pretty(string fp)
        => string.Join(' ', Enumerable.Range(0, (fp.Length + 7) / 8)
            .Select(i => fp.Substring(i * 8, Math.Min(8, fp.Length - i * 8))));

    /// <summary>
    /// Password rules: null means the profile is stored unencrypted. An empty string is always
    /// rejected, either as missing when the data holds secrets or as too short otherwise. Any other
    /// password must have at least MinPasswordLength characters.
    /// </summary>
    public static ProfileFile Export(ProfileData data,
        ECDsa signingKey, string? password)
    {
        if (data.ContainsSecrets && string.IsNullOrEmpty(password))
            throw new ProfileException(
                "Das Profil enthält Zugangsdaten und braucht ein Passwort.");

        if (password != null && password.Length < MinPasswordLength)
            throw new ProfileException(
                $"Das Passwort muss mindestens {MinPasswordLength} Zeichen lang sein.");

        // The public key travels inside the file so that Inspect can verify the signature without
        // any key store; trust in that key is decided separately.
        var spki = signingKey.ExportSubjectPublicKeyInfo();
        var f = new ProfileFile
            {
            Name     = data.Name,
            Revision = data.Revision,
            Created  = data.Created,
            Issuer   = new ProfileIssuer
                {
                KeyId     = SignatureVerifier.KeyIdOf(spki),
                PublicKey = Convert.ToBase64String(spki),
            },
        };

        // The plaintext is the camelCase JSON of the whole ProfileData, and Open deserializes it
        // back with the same options.
        var payload = JsonSerializer.SerializeToUtf8Bytes(data, Json);

        // Without a password the JSON is only Base64-encoded, and Encrypted, Salt, Nonce and Tag
        // keep their defaults, which SignedBytes still covers.
        if (password == null)
        {
            f.Data = Convert.ToBase64String(payload);
        }
        else
        {
            // A fresh random salt and a maximum-size GCM nonce (12 bytes) are drawn on every
            // export, so encrypting the same profile twice with one password never reuses a key
            // and nonce pair.
            var salt  = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            // PBKDF2-HMAC-SHA256 produces 32 bytes, which gives an AES-256 key.
            var key   = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations,
                                                HashAlgorithmName.SHA256, 32);
            var cipher = new byte[payload.Length];
            var tag    = new byte[16];

            f.Encrypted  = true;
            f.Iterations = Iterations;
            f.Salt       = Convert.ToBase64String(salt);
            f.Nonce      = Convert.ToBase64String(nonce);

            // The 16-byte tag is the full GCM tag; Open builds its AesGcm with the same size, and
            // both sides must agree on it. Aad(f) reads only Format, Name, Revision and
            // Issuer.KeyId, all set above.
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(nonce, payload, cipher, tag, Aad(f));

            f.Tag  = Convert.ToBase64String(tag);
            f.Data = Convert.ToBase64String(cipher);
        }

        // The signature is computed last because SignedBytes includes Tag and Data, which exist
        // only after encryption. The fixed-size r||s format must match the one Inspect verifies
        // with.
        f.Signature = Convert.ToBase64String(
            signingKey.SignData(SignedBytes(f),
                                HashAlgorithmName.SHA256,
                                DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return f;
    }

    /* ---- Einlesen -------------------------------------------------------- */

    /// <summary>
    /// Wer hat die Datei signiert und stimmt die Signatur. Braucht kein Passwort.
    /// </summary>
    public static ProfileInfo Inspect(ProfileFile f, SignatureVerifier builtIn)
    {
        // An unknown format stops here with an exception, before any Base64 decoding or key import
        // is attempted.
        if (f.Format != "INZPROFILE1")
            throw new ProfileException("Unbekanntes Profilformat.");

        // fp stays empty when the public key is not valid Base64, and valid stays false on any
        // decoding or crypto failure, so a broken file is reported as unsigned instead of
        // throwing.
        bool valid = false; string fp = "";
        try
        {
            var spki = Convert.FromBase64String(f.Issuer.PublicKey);
            fp = Fingerprint(spki);
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(spki, out _);
            valid = ec.VerifyData(SignedBytes(f), Convert.FromBase64String(f.Signature),
                                  HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            valid = false;
        }

        // Built-in trust is only granted when the signature is valid, so Trusts is never consulted
        // for a file that failed verification.
        return new ProfileInfo(f.Name, f.Revision, f.Created, f.Encrypted,
                               valid, f.Issuer.KeyId, fp,
                               valid && builtIn.Trusts(f.Issuer.KeyId, f.Issuer.PublicKey));
    }

    /// <summary>
    /// Order of work: signature check, Base64 decode, optional key derivation and decryption, JSON
    /// parse, schema check, Validate. A failure at any step throws a ProfileException with a
    /// message for the user.
    /// </summary>
    public static ProfileData Open(ProfileFile f, string? password,
        SignatureVerifier builtIn)
    {
        // Die Signatur muss stimmen bevor ein Passwort verlangt wird und bevor
        // entschlüsselt wird: so fragt keine manipulierte Datei den Nutzer aus.
        if (!Inspect(f, builtIn).SignatureValid)
            throw new ProfileException(
                "Die Signatur des Profils ist ungültig. Die Datei wurde verändert oder ist beschädigt.");

        byte[] payload;
        try
        {
            // For an unencrypted file this decoded Base64 is already the JSON payload; otherwise
            // it is the GCM ciphertext, which has the same length as the plaintext.
            var cipher = Convert.FromBase64String(f.Data);

            if (!f.Encrypted)
            {
                payload = cipher;
            }
            else
            {
                if (string.IsNullOrEmpty(password))
                    throw new ProfileException("Das Profil ist verschlüsselt. Bitte das Passwort angeben.");
                // The iteration count comes from the file, so it is bounded before PBKDF2 runs:
                // below 100000 is rejected as too weak, and above 5000000 is rejected so a file
                // cannot demand an excessive amount of work.
                if (f.Iterations < 100000 || f.Iterations > 5_000_000)
                    throw new ProfileException("Ungültige Verschlüsselungsparameter.");

                // This must use the same salt, count, hash and 32-byte length as Export, or the
                // derived key and therefore the tag will not match.
                var key = Rfc2898DeriveBytes.Pbkdf2(password,
                              Convert.FromBase64String(f.Salt ?? ""), f.Iterations,
                              HashAlgorithmName.SHA256, 32);

                payload = new byte[cipher.Length];
                try
                {
                    using var aes = new AesGcm(key, 16);
                    aes.Decrypt(Convert.FromBase64String(f.Nonce ?? ""), cipher,
                                Convert.FromBase64String(f.Tag ?? ""), payload, Aad(f));
                }
                catch (CryptographicException)
                {
                    // Any GCM authentication failure ends up here. Because the signature over the
                    // ciphertext, nonce and tag has already been checked, a failing tag points to
                    // a wrong password.
                    throw new ProfileException("Das Passwort ist falsch.");
                }
            }
        }
        catch (FormatException)
        {
            throw new ProfileException("Profildatei ist beschädigt.");
        }

        try
        {
            // The JSON literal "null" deserializes to null and is reported as an empty profile.
            var data = JsonSerializer.Deserialize<ProfileData>(payload, Json)
                       ?? throw new ProfileException("Profil ist leer.");
            // Only schema 1 is accepted. A newer schema is rejected before Validate, whose rules
            // are written for this schema.
            if (data.Schema != 1)
                throw new ProfileException($"Profil-Schema {data.Schema} wird nicht unterstützt.");
            Validate(data);
            return data;
        }
        catch (JsonException)
        {
            throw new ProfileException("Der Inhalt des Profils ist beschädigt.");
        }

    }


    /// <summary>
    /// Prüft ein geöffnetes Profil auf Format und Plausibilität.
    /// </summary>
    public static void Validate(ProfileData d)
    {
        if (string.IsNullOrWhiteSpace(d.Name))
            throw new ProfileException("Das Profil hat keinen Namen.");

        // Nutzer und sein Windows-Konto
        if (d.User is { } u)
        {
            if (u.AccountKind is not ("local" or "domain"))
                throw new ProfileException("Ungültiger Kontotyp im Profil.");
            // An empty Windows name is allowed and skipped. Otherwise the name is 1 to 64
            // characters, none of them from the listed separators, and the first character may not
            // be whitespace while later ones may. "Max Muster" passes, " max" fails.
            if (u.WindowsName.Length > 0 && !Regex.IsMatch(u.WindowsName,
                    @"^[^\\/\[\]:;|=,+*?<>""@\s][^\\/\[\]:;|=,+*?<>""@]{0,63}$"))
                throw new ProfileException("Ungültiger Windows-Kontoname im Profil.");
            // The domain is only checked for a domain account that actually names a Windows user.
            // A null Domain is compared as an empty string, which the pattern rejects.
            if (u.AccountKind == "domain" && u.WindowsName.Length > 0)
                if (!Regex.IsMatch(u.Domain ?? "", @"^[A-Za-z0-9][A-Za-z0-9.-]{0,252}$"))
                    throw new ProfileException("Ungültige Domäne im Profil.");
        }

        if (d.DomainJoin is { } dj)
        {
            // The domain must start with a letter or digit and be 1 to 253 characters of letters,
            // digits, dots and hyphens, for example "corp.example.com".
            if (!Regex.IsMatch(dj.Domain, @"^[A-Za-z0-9][A-Za-z0-9.-]{0,252}$"))
                throw new ProfileException("Ungültige Domäne beim Domänenbeitritt.");
            if (string.IsNullOrWhiteSpace(dj.JoinUser) || string.IsNullOrEmpty(dj.JoinPassword))
                throw new ProfileException("Für den Domänenbeitritt fehlen Benutzer oder Passwort.");
        }

        // Null means no role is set; any other value must be one of the three listed roles.
        if (d.Controller.Role is not (null or "admin" or "user" or "windows"))
            throw new ProfileException("Ungültige Rolle im Profil.");

        // A profile ID is optional. If it is given, it must be 8 to 64 letters, digits or hyphens,
        // which the 32-character hex IDs from ProfileDraft satisfy.
        if (d.ProfileId != null && !Regex.IsMatch(d.ProfileId, "^[A-Za-z0-9-]{8,64}$"))
            throw new ProfileException("Ungültige Profilkennung.");

        if (d.User is { } person &&
            (person.Email.Length > 254 || person.Name.Length > 120 ||
             (person.Email.Length > 0 && !Regex.IsMatch(person.Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))))
            throw new ProfileException("Ungültige Nutzerdaten im Profil.");

        // Each program's settings are limited to 60 entries. Each key starts with a letter
        // followed by up to 60 letters, digits, underscores or dots, and each value holds at most
        // 500 characters.
        foreach (var (id, values) in d.AppSettings)
        {
            if (!SoftwareRules.IsValidId(id))
                throw new ProfileException(
                    $"Ungültige Programm-ID bei den Programmeinstellungen: '{id}'.");
            if (values.Count > 60)
                throw new ProfileException($"Zu viele Einstellungen für {id}.");
            foreach (var (key, value) in values)
                if (!Regex.IsMatch(key, "^[A-Za-z][A-Za-z0-9_.]{0,60}$") || value.Length > 500)
                    throw new ProfileException($"Ungültige Programmeinstellung '{key}' für {id}.");
        }

        foreach (var moduleId in d.OptionalModules)
            if (!Ids.IsValidModuleId(moduleId))
                throw new ProfileException(
                    $"Ungültige Modul-ID bei den optionalen Modulen: '{moduleId}'.");
        foreach (var app in d.OptionalApps)
            if (!SoftwareRules.IsValidId(app.AppId))
                throw new ProfileException(
                    $"Ungültige Programm-ID bei den optionalen Programmen: '{app.AppId}'.");

        foreach (var m in d.Modules)
        {
            if (!Ids.IsValidModuleId(m.Id))
                throw new ProfileException($"Ungültige Modul-ID im Profil: '{m.Id}'.");
            if (m.Version != null && !Version.TryParse(m.Version, out _))
                throw new ProfileException($"Ungültige Version für {m.Id}: '{m.Version}'.");
        }

        foreach (var id in d.ModuleSettings.Keys)
            if (!Ids.IsValidModuleId(id))
                throw new ProfileException(
                    $"Ungültige Modul-ID bei den Moduleinstellungen: '{id}'.");

        // Workspace entries and stores need a non-blank ID and name or location; nothing else
        // about them is checked here.
        foreach (var r in d.Workspace)
            if (string.IsNullOrWhiteSpace(r.Resource.Id) || string.IsNullOrWhiteSpace(r.Resource.Name))
                throw new ProfileException("Eine Verbindung im Profil ist unvollständig.");

        foreach (var s in d.Stores)
            if (string.IsNullOrWhiteSpace(s.Id) || string.IsNullOrWhiteSpace(s.Location))
                throw new ProfileException("Eine Softwarequelle im Profil ist unvollständig.");

        foreach (var app in d.CustomApps)
            if (!SoftwareRules.IsValidId(app.AppId))
                throw new ProfileException($"Ungültige Programm-ID im Profil: '{app.AppId}'.");
    }
}

/// <summary>
/// Der Signierschlüssel. Er wird beim ersten Export erzeugt und unterscheidet
/// Aussteller voneinander. Der private Schlüssel liegt geschützt im
/// Arbeitsbereich; zu verteilen ist nur der öffentliche Teil.
/// </summary>
public sealed class ProfileSigner
{

        private SuitePaths paths;
        public ProfileSigner(SuitePaths paths)
        {
            this.paths = paths;
        }
    

    /// <summary>
    /// The key file lies in the suite root next to the trusted-issuers file and holds
    /// DPAPI-protected PKCS#8 bytes.
    /// </summary>
    private string KeyFile { get => Path.Combine(paths.Root, "profile-signing.key"); }

    /// <summary>
    /// Returns the issuer key. The caller owns the returned ECDsa and has to dispose it, as
    /// Fingerprint does.
    /// </summary>
    public ECDsa GetOrCreate()
    {
        // The role check runs before any key file is read or written.
        paths.Role.RequireAdmin("Profile zu signieren");

        // Creating the object with a named curve already generates a new P-256 key pair; it is
        // replaced by the import when a key file exists.
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // If the stored key cannot be unprotected, for example under another Windows user, the
        // file is kept and signing is refused: a new key would change the issuer fingerprint.
        if (File.Exists(KeyFile))
        {
            try
            {
                ecdsa.ImportPkcs8PrivateKey(
                    ProtectedData.Unprotect(File.ReadAllBytes(KeyFile), null,
                                            DataProtectionScope.CurrentUser), out _);
                return ecdsa;
            }
            catch (CryptographicException)
            {
                throw new ProfileException("Der Signaturschlüssel der Profile (" + KeyFile + ") lässt sich unter diesem Windows-Konto nicht öffnen. " +
                                           "Er wird nicht ersetzt, damit die Aussteller-Kennung erhalten bleibt.");
            }
        }
        // Only reached when no file exists: the newly generated key is stored protected for the
        // current Windows user, so this same account must be used to sign later.
        File.WriteAllBytes(KeyFile,
            ProtectedData.Protect(ecdsa.ExportPkcs8PrivateKey(), null,
                                  DataProtectionScope.CurrentUser));
        return ecdsa;
    }

    /// <summary>
    /// The fingerprint Admins pin a partner's profiles to.
    /// </summary>
    public string Fingerprint()
    {
        // GetOrCreate may create and store a new key, so asking for the fingerprint on a machine
        // without a key fixes the issuer identity from then on.
        using var ecdsa = GetOrCreate();
        return ProfileCodec.Fingerprint(ecdsa.ExportSubjectPublicKeyInfo());
    }
}

/// <summary>
/// Which profile issuers an Admin trusts (besides the built-in key). Stored so
/// the same issuer is not asked about again.
/// </summary>
public sealed class ProfileTrust
{

    private SuitePaths paths;



     public ProfileTrust(SuitePaths paths)
        {
            this.paths = paths;
        }

/// <summary>
/// A JSON array of lowercase hex fingerprints, written by Remember.
/// </summary>
private string IssuersFile { get => Path.Combine(paths.Root, "trusted-profile-issuers.json"); }

    /// <summary>
    /// A missing file, a JSON "null" or unreadable JSON all return an empty list, so an unreadable
    /// store trusts nobody beyond the built-in key and pins.
    /// </summary>
    public IReadOnlyList<string> Issuers()
    {
        try
        {
            return File.Exists(IssuersFile)
                ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(IssuersFile)) ?? new()
                : new();
        }
        catch (System.Text.Json.JsonException) { return new List<string>(); }
    }

    /// <summary>True when the issuer is the built-in key, or one already trusted
    /// (or one pinned to this run).</summary>
    public bool IsTrusted(ProfileInfo info, string? pinnedFingerprint = null)
        => info.SignatureValid && (info.BuiltInTrust
            || Issuers().Contains(info.IssuerFingerprint, StringComparer.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(pinnedFingerprint)
                && string.Equals(Normalize(pinnedFingerprint), info.IssuerFingerprint,
                                 StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Adds a fingerprint unless it is already present in any case, stores it in lowercase and
    /// rewrites the whole file.
    /// </summary>
    public void Remember(string fingerprint)
    {
        var all = Issuers().ToList();
        if (all.Contains(fingerprint, StringComparer.OrdinalIgnoreCase)) return;
        all.Add(fingerprint.ToLowerInvariant());
        File.WriteAllText(IssuersFile, System.Text.Json.JsonSerializer.Serialize(all));
    }

    /// <summary>
    /// Keeps only ASCII hex digits and lowercases them: "AB12 cd34" becomes "ab12cd34".
    /// </summary>
    public static string Normalize(string fp)
        => new string(fp.Where(char.IsAsciiHexDigit).ToArray()).ToLowerInvariant();
}

// The fields a profile is built from.
public sealed class ProfileDraft
{
    /// <summary>
    /// The 32-character hex form of a new GUID, which fits the profile-ID pattern checked by
    /// Validate.
    /// </summary>
    public string Id           { get; set; } = Guid.NewGuid().ToString("N");
    public string Name         { get; set; } = "";
    public string? Description  { get; set; }
    /// <summary>
    /// New drafts start at revision 1; the revision is part of the signed bytes and of the AAD, so
    /// it ties encrypted data to this version.
    /// </summary>
    public int    Revision     { get; set; } = 1;
    public bool   IncludeFeed  { get; set; }
    public bool   IncludeLicense { get; set; }
    public bool   IsTemplate   { get; set; }

    /// <summary>The user the profile is for.</summary>
    public ProfileUser User    { get; set; } = new();

    public string? CustomerNo  { get; set; }
    public string? LicenseKey  { get; set; } = "";
    public bool    JoinDomain  { get; set; }
    public string? JoinOu      { get; set; }
    public string  JoinUser    { get; set; } = ""; // account with the right to join
    // Not serialized.
    [System.Text.Json.Serialization.JsonIgnore] public string JoinPassword { get; set; } = "";

    public string? Role        { get; set; }      // admin | user | windows | null
    public Dictionary<string, Dictionary<string, string>> ModuleValues { get; set; } = new();
    public List<string> Groups { get; set; } = new();

    public string AuthMethod   { get; set; } = "none";
    public bool   AllowUnsignedInstallers { get; set; }
    public bool   PinVersions  { get; set; }
    public bool   AuthRequired { get; set; }

    public List<string>            ModuleIds         { get; set; } = new();
    public List<string>            OptionalModuleIds { get; set; } = new();
    public List<ProfileCustomApp>  OptionalApps      { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> AppValues { get; set; } = new();
    public List<string>            StoreIds          { get; set; } = new();
    public List<ProfileCustomApp>  CustomApps        { get; set; } = new();
    public List<string>            ResourceIds       { get; set; } = new();

    // JSON document.
    public string ModuleSettingsJson { get; set; } = "";
}

/// <summary>
/// Ein im Arbeitsbereich vorgemerktes Profil.
/// </summary>
public sealed record PendingProfile(
    string   ProfileId,
    string   Name,
    int      Revision,
    string   IssuerFingerprint,
    ProfileUser? User,
    DateTimeOffset StagedAt,
    string?  ProtectedPassword);

/// <summary>
/// Ein Schritt im Profilbericht.
/// </summary>
public sealed record ProfileStep(
    string     Title,
    StepStatus Status,
    string     Detail = "");

/// <summary>
/// Collects step results in order; Success depends only on failed steps, so warnings do not count
/// against it and an empty report counts as successful.
/// </summary>
public sealed class ProfileReport
{
    public List<ProfileStep> Steps { get; } = new();
    public int  Failed   => Steps.Count(s => s.Status == StepStatus.Failed);
    public int  Warnings => Steps.Count(s => s.Status == StepStatus.Warning);
    public bool Success  => Failed == 0;
}
