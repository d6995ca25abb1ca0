namespace Talvitix.Bms;

/// <summary>
/// Eine Kopplung des Thin-Clients: Server-Adresse, Server-Zertifikat-Pin und die Geräte-Identität.
/// </summary>
public sealed record BmsIdentity(
    string Url,
    string Fingerprint,
    string ClientId,
    string ServerId,
    string ServerName,
    string PrivateKeyPkcs8);
