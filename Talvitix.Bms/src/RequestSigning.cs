/*
 * Signs and verifies HTTP requests with ECDSA over SHA-256. Both sides build the same canonical
 * string from the method, path and query, Unix time, nonce and body hash. The signature and
 * metadata travel in the X-Bms headers. Verify checks the signature against the client's
 * SubjectPublicKeyInfo key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Talvitix.Bms;

public static class RequestSigning
{
    public const string ClientHeader = "X-Bms-Client";
    public const string TimeHeader = "X-Bms-Time";
    public const string NonceHeader = "X-Bms-Nonce";
    public const string SignatureHeader = "X-Bms-Signature";

    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(2);

    public static string Canonical(string method, string pathAndQuery, long unixTime, string nonce, byte[] body)
    {
        // An empty body still yields the SHA-256 of zero bytes, so the hash line is never blank.
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        // The method is uppercased so "get" and "GET" sign identically. pathAndQuery is used
        // verbatim, so any encoding difference between client and server breaks verification.
        return $"BMS-REQ1\n{method.ToUpperInvariant()}\n{pathAndQuery}\n{unixTime}\n{nonce}\n{bodyHash}";
    }

    /// <summary>IEEE P1363.</summary>
    public static string Sign(ECDsa key, string canonical) =>
        Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256));

    public static bool Verify(string publicKeySpkiB64, string canonical, string signatureB64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            // Malformed base64 or key data throws, and the catch below turns that into false.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiB64), out _);
            // Keys other than 256 bits are refused.
            if (ecdsa.KeySize != 256) return false;
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(signatureB64),
                HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return false; }
    }
}
