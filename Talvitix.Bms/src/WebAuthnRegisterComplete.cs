namespace Talvitix.Bms;

/// <summary>WebAuthn-Registrier-Fertigstellung.</summary>
public sealed record WebAuthnRegisterComplete(string Name, string? Attachment, string? ResponseJson);
