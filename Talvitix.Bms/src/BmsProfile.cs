namespace Talvitix.Bms;

/// <summary>Authenticator-Richtlinie eines Profils.</summary>
public sealed record AuthPolicy(string Method = "none", bool Required = false)
{
    /// <summary>
    /// Valid values for Method; anything else makes IsValid false.
    /// </summary>
    public static readonly string[] Methods = ["none", "hello", "yubikey", "any"];

    /// <summary>
    /// The comparison is case-sensitive.
    /// </summary>
    public bool IsValid => Methods.Contains(Method);
}

/// <summary>
/// Profil mit Revision, Gruppen und Authenticator-Richtlinie.
/// </summary>
public sealed record BmsProfile(
    string Id,
    string Name,
    string Issuer,
    int Revision,
    List<string> Groups,
    AuthPolicy Auth);
