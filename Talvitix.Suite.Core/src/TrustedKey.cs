namespace Talvitix.Suite.Core;

/// <summary>Ein einzelner vertrauenswürdiger Schlüssel.</summary>
public sealed class TrustedKey
{
    public string KeyId     { get; set; } = "";
    /// <summary>
    /// Holds a base64 SubjectPublicKeyInfo encoding.
    /// </summary>
    public string PublicKey { get; set; } = "";   // base64 SPKI
}
