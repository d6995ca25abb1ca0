/*
 * Immutable rows for profiles, their modules and activations, each adding a display property that
 * renders its timestamp as day.month.year hour:minute text or its mode as a label.
 */
namespace Talvitix.Keygen;

/// <summary>
/// Profil- und Aktivierungszeilen der Portal-Datenbank.
/// </summary>
public sealed record ProfileRow(long Id, long CompanyId, string Uid, string Name, int Modules, DateTime UpdatedAt)
{
    public string Updated => UpdatedAt.ToString("dd.MM.yyyy HH:mm");
}

public sealed record ProfileModuleRow(string Key, string Mode)
{
    /// <summary>
    /// Only an exact, case-sensitive "required" maps to "Pflicht"; every other value, including
    /// null, shows as "Optional".
    /// </summary>
    public string ModeText => Mode == "required" ? "Pflicht" : "Optional";
}

public sealed record ActivationRow(long Id, string License, string Email, string Machine, DateTime ActivatedAt)
{
    public string At => ActivatedAt.ToString("dd.MM.yyyy HH:mm");
}
