namespace Talvitix.Bms;

/// <summary>Modul-Eintrag.</summary>
public sealed record ModuleItem(string Key, string? Mode);
