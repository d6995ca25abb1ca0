namespace Talvitix.Bms;

/// <summary>Wire-level connection payload.</summary>
public sealed record ConnectionSpec(
    string Name,
    string Host,
    int Port = 3389,
    string? Domain = null,
    string Username = "",
    string? Password = null,
    string Security = "any",
    bool IgnoreCert = true,
    bool Record = false,
    bool DisableCopy = false,
    bool DisablePaste = false,
    bool EnableDrive = false,
    string Protocol = "rdp",
    string? PrivateKey = null);

/// <summary>A connection as returned by the resolved catalog (secrets never included).</summary>
public sealed record ConnectionInfo(
    string Id,
    string Name,
    string Host,
    int Port,
    string? Domain,
    string Username,
    string Security,
    bool IgnoreCert,
    bool Record,
    bool DisableCopy,
    bool DisablePaste,
    bool EnableDrive,
    string Protocol = "rdp",
    bool HasKey = false);

/// <summary>Profiles and groups a remote access key is assigned to.</summary>
public sealed record Assignment(List<string> Profiles, List<string> Groups);

/// <summary>One entry of a key's personal portal.</summary>
public sealed record MyConnection(string Id, string Name, string Host, string Protocol = "rdp");

/// <summary>Request a short-lived gateway session token for a connection.</summary>
public sealed record SessionRequest(string ConnectionId);
