/*
 * Describes one module for display. It combines feed metadata with the locally installed version,
 * its current status, and an optional cached icon path.
 */
namespace Talvitix.Suite.Core;

public sealed record ModuleInfo(
    string Id,
    string Name,
    string Description,
    string Publisher,
    string? InstalledVersion,
    string? AvailableVersion,
    ModuleStatus Status,
    IReadOnlyList<string> Permissions,
    string? IconPath = null,
    bool Premium = false,
    string? Title = null,
    IReadOnlyList<SettingDef>? Settings = null);
