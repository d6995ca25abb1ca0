using System;

namespace Talvitix.Bms;

/// <summary>Anmeldezustand.</summary>
public sealed record AuthStatus(bool Fresh, DateTime? At, AuthPolicy Policy, int Credentials);
