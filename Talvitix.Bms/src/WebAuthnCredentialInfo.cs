using System;

namespace Talvitix.Bms;

/// <summary>WebAuthn-Anmeldedatensatz.</summary>
public sealed record WebAuthnCredentialInfo(string Id, string Name, string Attachment, DateTime Created);
