namespace Talvitix.Keygen;

/// <summary>Firma einer Geschäftsstelle.</summary>
public sealed record CompanyRow(
    long Id,
    string CustomerNo,
    string Name,
    string BillingEmail,
    string Status,
    int LicenseCount,
    int AccountCount)
{
    /// <summary>„Name · Kundennummer" für Auswahllisten.</summary>
    public string Display => $"{Name}  ·  {CustomerNo}";
}

/// <summary>Ein Abo, das einer Firma verkauft wurde – eine Zeile pro Schlüssel, der am Mandanten hängt.</summary>
public sealed record LicenseRow(
    long Id,
    long CompanyId,
    string KeyId,
    string Edition,
    string Features,
    int Seats,
    int Used,
    int? PriceCents,
    DateTime ValidFrom,
    DateTime? ValidUntil,
    string Status,
    string Notes)
{
    /// <summary>
    /// Negative when more seats are used than sold.
    /// </summary>
    public int Free => Seats - Used;
    /// <summary>Sichtbare Liste, keine rohe Schlüsselzeile.</summary>
    public string Modules => Features == "*" ? "alle Module" : Features.Replace(",", ", ");
    public string Seat => $"{Used} / {Seats}";
    /// <summary>
    /// A null ValidUntil is shown as "unbefristet", which matches a payload without Expires.
    /// </summary>
    public string Term =>
        $"{ValidFrom:dd.MM.yyyy} – {ValidUntil?.ToString("dd.MM.yyyy") ?? "unbefristet"}";
    /// <summary>Preis nur zur Auswahl, nicht Teil des Schlüssels.</summary>
    public string Price => PriceCents is { } c ? $"{c / 100.0:0.00} € / Platz" : "";
    /// <summary>
    /// Uses the same exact "aktiv" comparison as LicenseIssuer.Issue, so this flag predicts whether
    /// the status check passes.
    /// </summary>
    public bool Active => Status == "aktiv";
}
