/*
 * Builds and verifies 15-digit product keys of the form XXXX-XXXX-XXXX-XXX, where the last three
 * digits are a check code derived from the first twelve. Generate sends PASS to GeneratePass and
 * every other product to GenerateSum, and Check applies the matching rule and reports the tier.
 * Both paths use the same dash layout and DigitSum, so a key made by Generate for a product passes
 * Check for that product with the same tier. Products is only the catalog listing and plays no
 * part in generating or checking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talvitix.Keygen;

public enum Product { Wrk, Sec, Ds, Pass }
public enum Tier { Standard, Premium }

/// <summary>Ein Produkt im Katalog (eine Zeile im Kontingent-Dialog).</summary>
public sealed record ProductInfo(
    Product Id, string Name, string Code, string Scheme, string Note);

/// <summary>Produktkatalog, Aufbau des Schlüssels, Normalisierung und Prüfung.</summary>
public static partial class ProductKeys
{
    /// <summary>Der Kontingent-Katalog der vier Produkte (Reihenfolge wie im Dialog).</summary>
    public static readonly IReadOnlyList<ProductInfo> Products =
    [
        new ProductInfo(Product.Wrk,  "WRK-Manager (Zeiterfassung)",       "WRK",  "Quersumme",
            "Standard kostenlos, Premium 29 € einmalig"),
        new ProductInfo(Product.Sec,  "SEC-Manager „Bastion“ (Sicherheit)", "SEC",  "Quersumme",
            "Basis ohne Schlüssel; Standard und Premium per Schlüssel"),
        new ProductInfo(Product.Ds,   "DS-Manager (Digital Signage)",       "DS",   "Quersumme",
            "Standard kostenlos, Premium 29 € einmalig"),
        new ProductInfo(Product.Pass, "PASS-Manager (Passwörter)",          "PASS", "Quersumme der letzten drei Ziffern",
            "Standard eingebaut, Premium per Schlüssel"),
    ];

    #region Schlüsselformat & Prüfung
    // Format: 15 Ziffern, drei Bindestriche: XXXX-XXXX-XXXX-XXX

    /// <summary>Drei Blöcke zu vier Ziffern und ein Block zu drei Ziffern, durch Bindestriche getrennt.</summary>
    [GeneratedRegex(@"^\d{4}-\d{4}-\d{4}-\d{3}$")]
    private static partial Regex KeyFormat();

    /// <summary>Trimmt Randleerzeichen, entfernt alle inneren Leerzeichen.</summary>
    public static string Normalize(string key) => (key ?? "").Trim().Replace(" ", "");

    /// <summary>Erzeugt einen Schlüssel. <paramref name="rnd"/> optional; Standard ist <see cref="Random.Shared"/>.</summary>
    public static string Generate(Product product, Tier tier, Random? rnd = null)
    {
        // Passing a seeded Random makes the generated key reproducible; otherwise the shared
        // instance is used.
        rnd ??= Random.Shared;
        return product == Product.Pass
            ? GeneratePass(tier, rnd)
            : GenerateSum(product, tier, rnd);
    }

    /// <summary>Prüft einen Schlüssel (normalisiert). Liefert die Ebene oder <c>null</c>, wenn er nicht (mehr) gilt.</summary>
    public static Tier? Check(Product product, string key)
    {
        var k = Normalize(key);
        // Normalize turns null into an empty string, which fails here, so a null or malformed key
        // returns null instead of throwing; the format also guarantees that the parses below
        // succeed.
        if (!KeyFormat().IsMatch(k)) return null;
        var digits = k.Replace("-", "");
        // The last three digits as a number, leading zeros allowed: "048" gives 48.
        int check = int.Parse(digits[12..]);

        if (product == Product.Pass)
        {
            // PASS compares digit sums on both sides; leading zeros in the first twelve digits do
            // not change the sum.
            int sum = DigitSum(long.Parse(digits[..12]));   // zwölf Stellen passen nicht in int
            if (DigitSum(check) == sum) return Tier.Standard;
            // Premium codes lie in 500..999 and carry the sum in the code minus 500, e.g. sum 7
            // with check 516, since 16 gives 1+6=7.
            if (check >= 500 && DigitSum(check - 500) == sum) return Tier.Premium;
            return null;
        }

        // WRK/SEC/DS: zwölf Ziffern plus ihre Quersumme (Premium: plus 500).
        var sum12 = digits[..12].Sum(c => c - '0'); // 0..108
        // Only SEC rejects twelve zeros; WRK and DS would accept them with check 000.
        if (product == Product.Sec && sum12 == 0) return null;                      // SEC-Basis hat keinen Schlüssel
        if (check == sum12)       return Tier.Standard;
        if (check == sum12 + 500) return Tier.Premium;
        return null;
    }
    #endregion

    #region Erzeugung
    private static string GenerateSum(Product product, Tier tier, Random rnd)
    {
        int[] digits; // die ersten zwölf Ziffern, Quersumme 0..108
        // Redraws until the sum is nonzero, so every generated key also passes the SEC rule in
        // Check.
        do { digits = Enumerable.Range(0, 12).Select(_ => rnd.Next(10)).ToArray(); }
        while (digits.Sum() == 0);   // SEC-Basis (Quersumme 0) ist ungueltig
        string s = string.Concat(digits);
        // At most 108 + 500 = 608, so the :000 format always gives exactly three digits.
        int checkCode = digits.Sum() + (tier == Tier.Premium ? 500 : 0);
        return $"{s[..4]}-{s[4..8]}-{s[8..]}-{checkCode:000}";
    }

    private static string GeneratePass(Tier tier, Random rnd)
    {
        // Die ersten zwölf Stellen dürfen frei sein, solange eine gültige letzte Quersumme entsteht.
        // Wir bauen zuerst eine Summe aus zwölf Ziffern und suchen dazu einen dreistelligen Code.
        int maxSum = (tier == Tier.Premium ? 22 : 27); // 4+9+9 bzw. 9+9+9
        // The target starts at 1, so the first twelve digits are never all zero.
        int target = rnd.Next(1, maxSum + 1);
        int[] digits = new int[12];
        int left = target;
        // Adds one to a random digit below 9 until the target is used up; at most 27 units over
        // twelve digits, so the loop always ends.
        while (left > 0)
        {
            int i = rnd.Next(12); if (digits[i] < 9) { digits[i]++; left--; }
        }
        var codes = Enumerable.Range(0, tier == Tier.Premium ? 500 : 1000)
                              .Where(t => DigitSum(t) == target).ToList();
        // Premium adds 500, moving the code into 500..999, which Check subtracts again before
        // comparing sums.
        int check = codes[rnd.Next(codes.Count)] + (tier == Tier.Premium ? 500 : 0);
        string s = string.Concat(digits);
        return $"{s[..4]}-{s[4..8]}-{s[8..]}-{check:000}";
    }

    private static int DigitSum(long n)
    {
        int s = 0;
        // Only positive values are summed; zero or a negative input gives 0.
        for (; n > 0; n /= 10) s += (int)(n % 10);
        return s;
    }
    #endregion
}
