using System;

namespace Talvitix.Suite.Core;

/// <summary>
/// Represents the configuration profile that was applied
/// on a station device.
/// </summary>
public sealed record AppliedProfile(
    string Name,
    int Revision,
    string IssuerFingerprint,
    DateTimeOffset AppliedAt,
    bool Success,
    string? ProfileId = null,
    string? UserEmail = null,
    string? CustomerNo = null);
