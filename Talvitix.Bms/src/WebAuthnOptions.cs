namespace Talvitix.Bms;

/// <summary>WebAuthn-Optionen.</summary>
public sealed record WebAuthnOptions(string Json);
