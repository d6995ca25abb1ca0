/*
 * Defines the JSON wire format for BMS messages: shared serializer options, unpadded base64url
 * helpers, the request and response records, and the enrollment code. An enrollment code packs an
 * https URL, a 64-character certificate fingerprint and a random secret into "BMS1." followed by
 * base64url-encoded JSON. Parse reverses Encode and turns every parse failure into a single
 * ArgumentException. HashSecret gives the lowercase hex SHA-256 of a secret's UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talvitix.Bms;

/// <summary>JSON-Format aller BMS-Nachrichten (und der Dateien des Controllers).</summary>
public static class Json
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Base64url ohne Auffüllung.</summary>
    public static string B64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Wirft FormatException bei ungültiger Eingabe.</summary>
    public static byte[] FromB64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that B64Url strips. Length 6 gets (4-2)%4 = 2 '=' to reach 8, and
        // length 8 gets (4-0)%4 = 0. A length of 5 gets 3, which FromBase64String rejects with
        // FormatException.
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }
}

public sealed record EnrollRequest(string Secret, string ClientName, string PublicKey);

public sealed record EnrollResponse(string ClientId, string ServerId, string ServerName);

public sealed record HealthResponse(string ServerId, string ServerName);

public sealed record MeResponse(string ClientId, string Name, string? ProfileId);

public sealed record UploadStart(string Path, long Size, string Sha256);

public sealed record UploadStarted(string UploadId, int ChunkSize);

public sealed record StoreSettings(int MaxUploadMb);

public sealed record StoreFile(string Path, long Size, string Sha256, DateTime Uploaded);

public sealed record EventDto(DateTime? Time, string Level, string Source, string Message, string? Data = null);

public sealed record EventBatch(List<EventDto> Events);

public sealed record StoredEvent(long Id, DateTime Time, string Client, string Level, string Source, string Message, string? Data);

/// <summary>Verbindungscode aus Adresse, Zertifikats-Fingerabdruck und Geheimnis.</summary>
public sealed record EnrollmentCode(string Url, string Fingerprint, string Secret)
{
    public const string Prefix = "BMS1.";

    public static EnrollmentCode Create(string url, string fingerprint) =>
        new(url, fingerprint, Json.B64Url(RandomNumberGenerator.GetBytes(24)));

    public string Encode() =>
        Prefix + Json.B64Url(JsonSerializer.SerializeToUtf8Bytes(new { u = Url, f = Fingerprint, k = Secret }));

    /// <summary>Liest einen Verbindungscode. Wirft bei Unbrauchbarkeit.</summary>
    public static EnrollmentCode Parse(string code)
    {
        try
        {
            code = code.Trim();
            if (!code.StartsWith(Prefix, StringComparison.Ordinal))
                throw new FormatException();
            // Decodes only the part after the prefix. Bad base64 raises FormatException, and bad
            // JSON raises JsonException.
            using var doc = JsonDocument.Parse(Json.FromB64Url(code[Prefix.Length..]));
            var r = doc.RootElement;
            var url = r.GetProperty("u").GetString();
            var fp = r.GetProperty("f").GetString();
            var secret = r.GetProperty("k").GetString();
            // Only the fingerprint's length (64, the hex length of a SHA-256 digest as
            // Pin.Fingerprint produces) is checked, not its characters. The URL must be absolute
            // and use https.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(secret)
                || fp is null || fp.Length != 64
                || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
                throw new FormatException();
            // Lowercased so it can be compared directly with Pin.Fingerprint output.
            return new EnrollmentCode(url, fp.ToLowerInvariant(), secret);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // GetProperty throws KeyNotFoundException for a missing key, and GetString throws
            // InvalidOperationException for a non-string value. Both end up here.
            throw new ArgumentException("Der Verbindungscode ist ungültig.", nameof(code));
        }
    }

    public static string HashSecret(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();
}
