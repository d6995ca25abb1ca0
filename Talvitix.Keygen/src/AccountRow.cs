namespace Talvitix.Keygen;

/// <summary>Eine Zeile in der Konto-Übersicht.</summary>
public sealed record AccountRow(
    long Id, long CompanyId, string? Email, string? DisplayName,
    string Role, string Status, string? Licenses)
{
    /// <summary>Anzeigetext der Kontingente; ohne Plätze steht „kein Platz“.</summary>
    public string LicenseText => Licenses is { Length: > 0 } s ? s : "kein Platz";
}
