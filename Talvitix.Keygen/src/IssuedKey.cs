namespace Talvitix.Keygen;

using Talvitix.Suite.Core;

/// <summary>Ein ausgestellter Schlüssel – das unterschriebene Token mit seiner Nutzlast.</summary>
/// <param name="Token">Das unterschriebene Token, so wie es der Schlüsselhalter einträgt.</param>
/// <param name="Payload">Was darin steht.</param>
/// <param name="SigningKeyId">Kennung des Signaturschlüssels (muss zum eingebauten verifier passen).</param>
/// <param name="Sha256">Prüfsumme des Tokens, nur zur Ablage/Verteilung.</param>
public sealed record IssuedKey(string Token, LicensePayload Payload, string SigningKeyId, string Sha256);

/// <summary>
/// Baut aus Firma und Lizenzstelle die geprüfte Nutzlast und signiert sie. Core hält keine Signatur-
/// Logik – die liegt geteilt in <see cref="LicenseToken"/>.
/// </summary>
public static class LicenseIssuer
{
    /// <summary>Nutzlast einer Lizenzstelle (Abo: gilt bis zum Ende des Ablaufstichtags).</summary>
    public static LicensePayload PayloadFor(CompanyRow company, LicenseRow l, DateTimeOffset? now = null) => new()
    {
        Id = l.KeyId,
        Customer = company.Name,
        Edition = l.Edition,
        Seats = l.Seats,
        Features = l.Features == "*" ? ["*"] : [.. l.Features.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
        Issued = now ?? DateTimeOffset.UtcNow,
        Expires = l.ValidUntil is { } d ? new DateTimeOffset(DateTime.SpecifyKind(d.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Utc)) : null,
    };

    /// <summary>Erstellt den Schlüssel. <paramref name="verifier"/> nur für Tests; sonst der eingebaute.</summary>
    public static IssuedKey Issue(CompanyRow company, LicenseRow l, System.Security.Cryptography.ECDsa key,
        DateTimeOffset? now = null, SignatureVerifier? verifier = null)
    {
        // Status checks run before signing, so an inactive firm or licence never reaches the key;
        // the comparison is exact and case-sensitive.
        if (company.Status != "aktiv")
        {
            throw new KeygenException($"Die Firma „{company.Name}“ ist {company.Status}.");
        }
        if (l.Status != "aktiv")
        {
            throw new KeygenException($"Die Lizenz ist {l.Status}. Es wird kein Schlüssel ausgestellt.");
        }
        // Compares calendar days in UTC, so a licence whose ValidUntil is today still gets a key;
        // only from the next UTC day is it refused.
        if (l.ValidUntil is { } vu && vu.Date < (now ?? DateTimeOffset.UtcNow).UtcDateTime.Date)
        {
            throw new KeygenException("Die Laufzeit der Lizenz ist abgelaufen.");
        }

        // Expires becomes 23:59:59 UTC on the ValidUntil day, e.g. ValidUntil 31.12 gives 31.12
        // 23:59:59 UTC; null ValidUntil leaves Expires null.
        var payload = PayloadFor(company, l, now);
        // The key id is derived from the public half of the signing key, so it matches the
        // verifier's id only when the same key pair is used.
        var keyId = SignatureVerifier.KeyIdOf(key.ExportSubjectPublicKeyInfo());
        var token = LicenseToken.Create(payload, key, keyId);

        // Gegenprobe: ein Schlüssel, den der Controller nicht anerkennt, wird gar nicht erst herausgegeben.
        var check = LicenseToken.Verify(token, verifier ?? SignatureVerifier.FromEmbedded(), now ?? DateTimeOffset.UtcNow);
        // Verification uses the same now as issuing, so a token that is valid here is not rejected
        // because of clock drift between the two steps.
        if (!check.Valid)
        {
            throw new KeygenException($"Der Schlüssel wäre für Controller ungültig ({check.Error}). Der Signaturschlüssel ist nicht im Controller eingebaut.");
        }

        // Lowercase hex SHA-256 of the UTF-8 token text, 64 characters; it changes whenever Issued
        // changes, even for the same licence.
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
        return new IssuedKey(token, payload, keyId, sha);
    }
}
