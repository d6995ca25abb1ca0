namespace Talvitix.Bms;

/// <summary>WebAuthn-Signatur-Fertigstellung.</summary>
public sealed record WebAuthnAssertComplete(string? ResponseJson);
