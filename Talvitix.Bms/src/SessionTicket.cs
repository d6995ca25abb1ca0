using System;

namespace Talvitix.Bms;

/// <summary>Session-Ticket.</summary>
public sealed record SessionTicket(string Path, DateTime Expires);
