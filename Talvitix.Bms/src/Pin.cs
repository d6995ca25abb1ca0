using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Talvitix.Bms;

/// <summary>
/// SHA-256-Fingerabdruck eines Zertifikats, hexadezimal in Kleinbuchstaben.
/// </summary>
public static class Pin
{
    /// <summary>
    /// Hashes the raw DER certificate bytes. The result is always 64 lowercase hex characters, the
    /// form that EnrollmentCode.Parse requires.
    /// </summary>
    public static string Fingerprint(X509Certificate cert) =>
        Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())).ToLowerInvariant();
}
