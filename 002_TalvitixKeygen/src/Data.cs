using System.Text.RegularExpressions;

namespace Talvitix.Keygen;

/// <summary>
/// Kontozeilen bzw. Profil- und Aktivierungszeilen der Portal-Datenbank.
/// </summary>
public sealed record AccountRow(long Id, long CompanyId, string Email, string DisplayName, string Role, string Status, string Licenses)
{
    public string LicenseText => string.IsNullOrEmpty(Licenses) ? "kein Platz" : Licenses;
}

public sealed record ProfileRow(long Id, long CompanyId, string Uid, string Name, int Modules, DateTime UpdatedAt)
{
    public string Updated => UpdatedAt.ToString("dd.MM.yyyy HH:mm");
}

public sealed record ProfileModuleRow(string Key, string Mode)
{
    public string ModeText => Mode == "required" ? "Pflicht" : "Optional";
}

public sealed record ActivationRow(long Id, string License, string Email, string Machine, DateTime ActivatedAt)
{
    public string At => ActivatedAt.ToString("dd.MM.yyyy HH:mm");
}

public sealed record ProductInfo(Product Id, string Name, string Code, string Scheme, string Note);

/// <summary>
/// Schlüsselcodes der Produkte.
/// </summary>
public static class ProductKeys
{
    public static readonly IReadOnlyList<ProductInfo> Products =
    [
        new(Product.Wrk, "WRK-Manager (Zeiterfassung)", "WRK", "Quersumme",
            "Standard kostenlos, Premium 29 € einmalig"),
        new(Product.Sec, "SEC-Manager „Bastion“ (Sicherheit)", "SEC", "Quersumme",
            "Basis ohne Schlüssel; Standard und Premium per Schlüssel"),
        new(Product.Ds, "DS-Manager (Digital Signage)", "DS", "Quersumme",
            "Standard kostenlos, Premium 29 € einmalig"),
        new(Product.Pass, "PASS-Manager (Passwörter)", "PASS", "Quersumme der letzten drei Ziffern",
            "Standard eingebaut, Premium per Schlüssel"),
    ];

    private static readonly Regex KeyFormat = new(@"^\d{4}-\d{4}-\d{4}-\d{3}$");

    /// <summary>Leerzeichen werden entfernt; die Bindestriche bleiben.</summary>
    public static string Normalize(string key) =>
        (key ?? "").Trim().Replace(" ", "");

    public static string Generate(Product product, Tier tier, Random? rnd = null)
    {
        rnd ??= Random.Shared;
        return product == Product.Pass ? GeneratePass(tier, rnd) : GenerateSum(product, tier, rnd);
    }

    /// <returns>Die geprüfte Tarifstufe, sonst null.</returns>
    public static Tier? Check(Product product, string key)
    {
        key = Normalize(key);
        if (!KeyFormat.IsMatch(key)) return null;
        var d = key.Replace("-", "");
        int check = int.Parse(d[12..]);
        if (product == Product.Pass)
        {
            int q = DigitSum(long.Parse(d[..12]));
            if (DigitSum(check) == q) return Tier.Standard;
            return check >= 500 && DigitSum(check - 500) == q ? Tier.Premium : null;
        }
        int sum = d[..12].Sum(c => c - '0');
        if (product == Product.Sec && sum == 0) return null;
        if (check == sum) return Tier.Standard;
        return check == sum + 500 ? Tier.Premium : null;
    }

    private static string GenerateSum(Product product, Tier tier, Random rnd)
    {
        int[] span;
        do { span = Enumerable.Range(0, 12).Select(_ => rnd.Next(10)).ToArray(); }
        while (span.Sum() == 0); // eine Quersumme von null bleibt ausgeschlossen
        var s = string.Concat(span);
        return $"{s[..4]}-{s[4..8]}-{s[8..]}-{span.Sum() + (tier == Tier.Premium ? 500 : 0):000}";
    }

    private static string GeneratePass(Tier tier, Random rnd)
    {
        int maxTarget = tier == Tier.Premium ? 22 : 27;
        int target = rnd.Next(1, maxTarget + 1);
        var digits = new int[12];
        for (int free = target; free > 0; )
        {
            int i = rnd.Next(12);
            if (digits[i] < 9) { digits[i]++; free--; }
        }
        var checks = Enumerable.Range(0, tier == Tier.Premium ? 500 : 1000)
            .Where(t => DigitSum(t) == target).ToList();
        int check = checks[rnd.Next(checks.Count)] + (tier == Tier.Premium ? 500 : 0);
        var s = string.Concat(digits);
        return $"{s[..4]}-{s[4..8]}-{s[8..]}-{check:000}";
    }

    private static int DigitSum(long n)
    {
        int sum = 0;
        for (; n > 0; n /= 10) sum += (int)(n % 10);
        return sum;
    }
}
