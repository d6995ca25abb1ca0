/*
 * Defines the profile model: ProfileData is the decoded content of a profile, ProfileFile is the
 * JSON envelope on disk that carries it in the Data string with encryption parameters, issuer and
 * signature, and ProfileInfo is what can be shown about a file before a password is given.
 * ProfileFile only loads and saves the envelope with ProfileCodec.Json options; it does not
 * decrypt Data or check the signature itself. Secrets inside ProfileData are kept in plain text,
 * and ContainsSecrets reports whether any are present.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talvitix.Suite.Core;

/// <summary>Der Inhalt eines Profils (der Teil "data" der Profildatei).</summary>
public sealed class ProfileData
{
    /// <summary>
    /// New profiles start at data format 1.
    /// </summary>
    public int     Schema      { get; set; } = 1;
    public string  Name        { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// Starts at 1 for a new profile, while ProfileFile.Revision defaults to 0.
    /// </summary>
    public int     Revision    { get; set; } = 1;
    public DateTimeOffset Created { get; set; }
    public string? ProfileId   { get; set; }
    public string? CustomerNo  { get; set; }
    public List<string> Groups { get; set; } = new();
    public ProfileAuth Auth    { get; set; } = new();
    public ProfileUser? User   { get; set; }
    public ProfileController Controller { get; set; } = new();
    public List<ProfileModule> Modules { get; set; } = new();
    public List<SoftwareStore> Stores  { get; set; } = new();
    public List<ProfileCustomApp> CustomApps   { get; set; } = new();
    /// <summary>
    /// Optional modules are listed by module ID alone, while optional apps use the same
    /// store-and-app pair as CustomApps.
    /// </summary>
    public List<string>           OptionalModules { get; set; } = new();
    public List<ProfileCustomApp> OptionalApps { get; set; } = new();
    /// <summary>Vorwahlen je Programm-ID.</summary>
    public Dictionary<string, Dictionary<string, string>> AppSettings { get; set; } = new();
    /// <summary>
    /// Any entry with a non-empty Secret makes ContainsSecrets true.
    /// </summary>
    public List<ProfileResource> Workspace { get; set; } = new();
    /// <summary>
    /// A join with a non-empty JoinPassword also counts as a secret; ContainsSecrets is JsonIgnore,
    /// so it is computed on each read and never written into the profile data.
    /// </summary>
    public ProfileDomainJoin? DomainJoin { get; set; }
    /// <summary>Einstellungen je Modul-ID (JSON).</summary>
    public Dictionary<string, JsonElement> ModuleSettings { get; set; } = new();

    /// <summary>Zugangsdaten (Geheimnisse der Arbeitsumgebung, Passwort des Domänenbeitritts) im Profil.</summary>
    [JsonIgnore]
    public bool ContainsSecrets =>
        Workspace.Any(r => !string.IsNullOrEmpty(r.Secret)) || !string.IsNullOrEmpty(DomainJoin?.JoinPassword);
}

public sealed class ProfileAuth
{
    /// <summary>
    /// A profile without an auth section gets method none with Required false.
    /// </summary>
    public string Method   { get; set; } = "none";
    public bool   Required { get; set; }
}

/// <summary>Der Nutzer, für den das Profil gedacht ist, und sein Windows-Konto.</summary>
public sealed class ProfileUser
{
    public string  Name        { get; set; } = "";
    public string  Email       { get; set; } = "";
    public string? Company     { get; set; }
    /// <summary>local | domain</summary>
    public string  AccountKind { get; set; } = "local";
    public string  WindowsName { get; set; } = "";
    public string? Domain      { get; set; }
}

/// <summary>Einstellungen des Controllers selbst.</summary>
public sealed class ProfileController
{
    public string? Feed    { get; set; }
    public bool    FtpAllowUntrustedCertificate { get; set; }
    public string? License { get; set; }
    /// <summary>admin | user | windows | null</summary>
    public string? Role    { get; set; }
    public bool    AllowUnsignedInstallers { get; set; }
}

public sealed class ProfileModule
{
    public string  Id      { get; set; } = "";
    /// <summary>Festgeschriebene Version; null = die neueste.</summary>
    public string? Version { get; set; }
}

/// <summary>Ein Programm aus einer Softwarequelle.</summary>
public sealed class ProfileCustomApp
{
    public string  StoreId { get; set; } = "";
    public string  AppId   { get; set; } = "";
    public string? Name    { get; set; }
}

/// <summary>Eine Verbindung der Arbeitsumgebung mit ihrem Geheimnis im Klartext.</summary>
public sealed class ProfileResource
{
    public WorkspaceResource Resource { get; set; } = new();
    public string? Secret { get; set; }
}

public sealed class ProfileDomainJoin
{
    public string  Domain       { get; set; } = "";
    public string? OuPath       { get; set; }
    public string  JoinUser     { get; set; } = "";
    public string  JoinPassword { get; set; } = "";
}

/// <summary>Aussteller einer Profildatei (wie TrustedKey: Schlüssel-ID und SPKI in Base64).</summary>
public sealed class ProfileIssuer
{
    public string KeyId     { get; set; } = "";
    public string PublicKey { get; set; } = "";
}

/// <summary>Die Profildatei (Format INZPROFILE1), siehe ProfileCodec.</summary>
public sealed class ProfileFile
{
    public string  Format     { get; set; } = "INZPROFILE1";
    public string  Name       { get; set; } = "";
    public int     Revision   { get; set; }
    public DateTimeOffset Created { get; set; }
    public bool    Encrypted  { get; set; }
    public int     Iterations { get; set; }
    public string? Salt       { get; set; }
    public string? Nonce      { get; set; }
    public string? Tag        { get; set; }
    /// <summary>
    /// The profile content as one string; Encrypted records whether it is stored encrypted.
    /// </summary>
    public string  Data       { get; set; } = "";
    public ProfileIssuer Issuer { get; set; } = new();
    public string  Signature  { get; set; } = "";

    /// <summary>
    /// Read errors, access errors and malformed JSON all become ProfileException with the system
    /// message appended; a file holding only null throws the empty-file message, which the filter
    /// does not catch again.
    /// </summary>
    public static ProfileFile Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<ProfileFile>(File.ReadAllText(path), ProfileCodec.Json)
                   ?? throw new ProfileException("Die Profildatei ist leer.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new ProfileException("Die Profildatei lässt sich nicht lesen: " + e.Message);
        }
    }

    /// <summary>
    /// Save writes the whole envelope in one call and, unlike Load, lets I/O errors through
    /// unwrapped.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, ProfileCodec.Json));
}

/// <summary>Was eine Profildatei ohne Passwort über sich verrät.</summary>
public sealed record ProfileInfo(
    string Name,
    int Revision,
    DateTimeOffset Created,
    bool Encrypted,
    bool SignatureValid,
    string IssuerKeyId,
    string IssuerFingerprint,
    bool BuiltInTrust)
{
    /// <summary>
    /// Null for a valid signature, otherwise a fixed message meant for display.
    /// </summary>
    public string? SignatureError => SignatureValid ? null
        : "Die Signatur des Profils ist ungültig. Die Datei wurde verändert oder ist beschädigt.";
}
