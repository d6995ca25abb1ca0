/*
 * Holds a signature record: a key ID, an algorithm name defaulting to ECDSA-P256-SHA256, and the
 * signature text.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>signature.json.</summary>
public sealed class SignatureFile
{
    public string KeyId     { get; set; } = "";
    public string Algorithm { get; set; } = "ECDSA-P256-SHA256";
    public string Signature { get; set; } = "";   // base64
}
