/*
 * Represents licences as dot-separated tokens made of a prefix, a key id, a base64url JSON payload
 * and an ECDSA signature, and checks them with a SignatureVerifier. LicenseToken.Create signs the
 * UTF-8 text of the first three parts. LicenseToken.Verify rebuilds that same text from the token,
 * checks the signature, then decodes the payload and applies expiry; it returns a LicenseInfo
 * rather than throwing. LicenseService keeps one token in the licence file, re-verifies it on each
 * read, and requires the admin role to change it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>
/// Lizenzen als signierter Token: "INZ1.&lt;keyId&gt;.&lt;payload-b64url&gt;.&lt;sig-b64url&gt;".
/// Er ist eine Signatur über einen byteweise fixierten Text – dasselbe Prinzip wie beim
/// Update-Feed.
/// </summary>
public sealed class LicensePayload
{
    public string Id { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Edition { get; set; } = "suite";
    /// <summary>* = alle Funktionen, sonst die freigeschalteten Funktionsnamen.</summary>
    public List<string> Features { get; set; } = [];
    public int Seats { get; set; } = 1;
    public DateTimeOffset Issued { get; set; }
    /// <summary>Null = unbefristet.</summary>
    public DateTimeOffset? Expires { get; set; }
}

public sealed class LicenseInfo
{
    public LicensePayload? Payload { get; init; }
    public bool Valid { get; init; }
    public string? Error { get; init; }
    public string Token { get; init; } = "";

    /// <summary>
    /// The wildcard "*" must match exactly, while named features compare case-insensitively; an
    /// empty feature name or an invalid licence grants nothing.
    /// </summary>
    public bool Grants(string feature) =>
        Valid && Payload is not null && !string.IsNullOrEmpty(feature) &&
        (Payload.Features.Contains("*") || Payload.Features.Contains(feature, StringComparer.OrdinalIgnoreCase));

    /// <summary>Testlizenz: ihre ganze Laufzeit (ausgestellt bis Ablauf) ist nicht länger als TrialDays.</summary>
    public bool IsTrial => Payload?.Expires is { } exp && exp - Payload.Issued <= TimeSpan.FromDays(TrialDays);

    /// <summary>Laufzeit einer Testlizenz in Tagen (wie LicenseDb.TrialDays der Keygen).</summary>
    public const int TrialDays = 7;

    /// <summary>Angefangene Tage bis zum Ablauf; 0, wenn abgelaufen oder unbefristet.</summary>
    public int DaysLeft(DateTimeOffset now) =>
        Payload?.Expires is { } exp && exp > now ? (int)Math.Ceiling((exp - now).TotalDays) : 0;

    public static LicenseInfo Invalid(string error, string token = "") => new() { Valid = false, Error = error, Token = token };
}

public static class LicenseToken
{
    public const string Prefix = "INZ1";
    static readonly JsonSerializerOptions J = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static string Create(LicensePayload p, ECDsa key, string keyId)
    {
        // The payload JSON uses camelCase names, matching the options Verify deserialises with.
        string payload = B64(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(p, J)));
        string signed = $"{Prefix}.{keyId}.{payload}";
        // The IEEE P1363 format yields the raw r||s concatenation instead of DER, and Verify
        // passes the decoded bytes of this form to the verifier.
        byte[] sig = key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signed + "." + B64(sig);
    }

    public static LicenseInfo Verify(string token, SignatureVerifier verifier, DateTimeOffset now)
    {
        token = token?.Trim() ?? "";
        // A key id containing '.' would produce more than four parts and be rejected here.
        string[] parts = token.Split('.');
        if (parts.Length != 4 || parts[0] != Prefix)
            return LicenseInfo.Invalid("Kein gültiges Lizenzformat.", token);

        try
        {
            // The signature covers the prefix, key id and payload exactly as they appear in the
            // token, joined again with dots.
            byte[] signed = Encoding.UTF8.GetBytes(string.Join('.', parts[..3]));
            verifier.Verify(signed, parts[1], FromB64(parts[3])); // wirft SignatureException

            LicensePayload p = JsonSerializer.Deserialize<LicensePayload>(FromB64(parts[2]), J)
                               ?? throw new JsonException();
            // At the exact expiry instant the licence still counts as valid; afterwards the
            // payload is kept, so the caller can still display it.
            if (p.Expires is { } exp && now > exp)
                return new LicenseInfo { Payload = p, Token = token, Valid = false, Error = $"Lizenz abgelaufen am {exp:dd.MM.yyyy}." };
            return new LicenseInfo { Payload = p, Token = token, Valid = true };
        }
        catch (SignatureException e) { return LicenseInfo.Invalid(e.Message, token); }
        catch (Exception e) when (e is JsonException or FormatException) { return LicenseInfo.Invalid("Lizenz ist beschädigt.", token); }
    }

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] FromB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding brings the length to a multiple of 4: 22 characters get "==", 24 get none, and a
        // length of 4k+1 gets three, which fails with FormatException and is reported as damaged.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

/// <summary>Hält die eingespielte Lizenz und prüft Funktionsrechte.</summary>
public sealed class LicenseService(SuitePaths paths, SignatureVerifier verifier)
{
    public LicenseInfo? Current()
    {
        try
        {
            // Returns null both when the file is absent and on IOException; an expired or tampered
            // file still yields a LicenseInfo with Valid false.
            return File.Exists(paths.LicenseFile)
                ? LicenseToken.Verify(File.ReadAllText(paths.LicenseFile), verifier, DateTimeOffset.UtcNow)
                : null;
        }
        catch (IOException) { return null; }
    }

    public LicenseInfo Activate(string token)
    {
        paths.Role.RequireAdmin("Die Lizenz zu ändern");
        LicenseInfo info = LicenseToken.Verify(token, verifier, DateTimeOffset.UtcNow);
        if (!info.Valid) return info; // ungültige Lizenz wird nicht gespeichert
        // info.Token is the trimmed token, so the file holds no surrounding whitespace.
        File.WriteAllText(paths.LicenseFile, info.Token);
        return info;
    }

    public void Remove()
    {
        paths.Role.RequireAdmin("Die Lizenz zu ändern");
        if (File.Exists(paths.LicenseFile)) File.Delete(paths.LicenseFile);
    }
}
