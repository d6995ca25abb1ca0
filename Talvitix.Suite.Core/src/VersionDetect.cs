using System.Linq;

namespace Talvitix.Suite.Core;

/// <summary>Ergebnis eines Erkennungslaufs.</summary>
/// <remarks>
/// Erkennungen kommen aus verschiedenen Quellen: der Deinstallationsliste
/// (Version, Evidence als Anzeigename bzw. MSI-Schlüssel), einem Dateipfad
/// (Version, Evidence als Pfad) oder einem Registry-Pfadwert
/// (Version, Evidence als Quellpfad). Fehlt Version, heißt es unbekannt.
/// </remarks>
public sealed record DetectResult(bool Installed, string? Version, string? Evidence);

public sealed record UninstallEntry(string DisplayName, string? Version, string KeyName);

/// <summary>
/// Numerischer Versionsvergleich, Segment für Segment; fehlende Segmente zählen als 0.
/// </summary>
public static class VersionCompare
{
    /// <summary>
    /// Returns negative, zero or positive. "1.2" and "1.2.0" compare equal, and "1.10" is greater
    /// than "1.9" because segments compare as numbers, not text.
    /// </summary>
    public static int Compare(string a, string b)
    {
        var x = Segments(a);
        var y = Segments(b);
        for (var i = 0; i < System.Math.Max(x.Length, y.Length); i++)
        {
            var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>
    /// Each segment keeps only its leading digits, so "3rc1" becomes 3 and "beta" becomes 0. Null
    /// or empty input gives no segments and compares equal to "0".
    /// </summary>
    internal static int[] Segments(string v) =>
        (v ?? "").Split(new[] { '.', '-', '+', ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .ToArray();
}
