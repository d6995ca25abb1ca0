/*
 * Checks ECDSA P-256 signatures over byte arrays against a fixed list of trusted public keys,
 * which come either from the caller or from an embedded JSON resource. The signature-file overload
 * checks the algorithm name and Base64-decodes the signature. It then hands off to the raw
 * overload, which finds the key by id, imports it as SubjectPublicKeyInfo and verifies the data.
 * Rejections are reported by throwing SignatureException, not by returning false.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Talvitix.Suite.Core;

public sealed class SignatureException(string message) : Exception(message);

/// <summary>
/// Prueft, ob eine Datei von uns kommt. Die vertrauenswuerdigen oeffentlichen Schluessel sind
/// als Ressource eingebettet.
/// </summary>
public sealed class SignatureVerifier
{
    private readonly IReadOnlyList<TrustedKey> _keys;

    public SignatureVerifier(IEnumerable<TrustedKey> keys) => _keys = keys.ToList();

    public static SignatureVerifier FromEmbedded()
    {
        var asm = typeof(SignatureVerifier).Assembly;
        // Single throws if no resource name ends in trusted-keys.json, or if more than one does,
        // so startup fails rather than picking one.
        var name = asm.GetManifestResourceNames().Single(n => n.EndsWith("trusted-keys.json", StringComparison.Ordinal));
        using var s = asm.GetManifestResourceStream(name)!;
        return new SignatureVerifier(JsonSerializer.Deserialize<List<TrustedKey>>(s, Json.Options) ?? new());
    }

    public bool HasKeys => _keys.Count > 0;
    /// <summary>
    /// Trusts needs both the id and the exact Base64 text to match, whereas Verify looks keys up by
    /// id alone.
    /// </summary>
    public bool Trusts(string keyId, string publicKeyBase64) => _keys.Any(k => k.KeyId == keyId && k.PublicKey == publicKeyBase64);

    /// <summary>Prueft eine Signaturdatei. Wirft <see cref="SignatureException"/>.</summary>
    public void Verify(byte[] data, SignatureFile sig)
    {
        if (sig.Algorithm != "ECDSA-P256-SHA256")
            throw new SignatureException("Unbekannter Signaturalgorithmus.");
        byte[] raw;
        try { raw = Convert.FromBase64String(sig.Signature); }
        catch (FormatException) { throw new SignatureException("Signatur ist ungültig kodiert."); }
        Verify(data, sig.KeyId, raw);
    }

    public void Verify(byte[] data, string keyId, byte[] raw)
    {
        if (!HasKeys)
            throw new SignatureException("Kein vertrauenswürdiger Schlüssel eingebaut. Signer 'keygen' ausführen.");
        // If several keys share an id, the first one in the list is used and the later ones are
        // never consulted.
        var key = _keys.FirstOrDefault(k => k.KeyId == keyId)
            ?? throw new SignatureException("Signaturschlüssel ist nicht vertrauenswürdig.");
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKey), out _);
        // The IEEE P1363 format expects raw r followed by s, which is 64 bytes for P-256; a
        // DER-encoded signature fails here.
        if (!ecdsa.VerifyData(data, raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new SignatureException("Signatur ungültig. Die Daten wurden verändert oder stammen nicht von uns.");
    }

    /// <summary>Schluessel-id = hex(SHA256(SubjectPublicKeyInfo-DER))[0..16].</summary>
    public static string KeyIdOf(byte[] spki) => Convert.ToHexString(SHA256.HashData(spki))[..16].ToLowerInvariant();
}

public sealed class WebAuthnException(string message, int hresult = 0) : Exception(message) { public int NativeErrorCode { get; } = hresult; }
