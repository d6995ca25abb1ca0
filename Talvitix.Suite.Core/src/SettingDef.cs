/*
 * Describes a setting field that a module declares and checks raw text against it. ToTyped trims
 * the input and, depending on Type, returns a bounded int, a bool, a listed choice or the text
 * itself. On bad input it throws an ArgumentException that names the Label.
 */
using System.Text.RegularExpressions;

namespace Talvitix.Suite.Core;

/// <summary>Wählbare Option eines Auswahl-Feldes.</summary>
public sealed class SettingChoice { public string Value { get; set; } = ""; public string Label { get; set; } = ""; }

/// <summary>Ein Einstellungsfeld, das ein Talvitix-Modul deklariert.</summary>
public sealed class SettingDef
{
    public string  Key         { get; set; } = "";
    public string  Label       { get; set; } = "";
    /// <summary>string | int | bool | choice</summary>
    public string  Type        { get; set; } = "string";
    public string? Default     { get; set; }
    public string? Group       { get; set; }
    public string? Description { get; set; }
    public List<SettingChoice> Options { get; set; } = new();
    public int?    Min         { get; set; }
    public int?    Max         { get; set; }

    /// <summary>Validiert und wandelt den Rohwert in den Anzeigewert um (nörgelt bei Müll).</summary>
    public object ToTyped(string raw)
    {
        // Null becomes empty, so int and bool then throw.
        raw = (raw ?? "").Trim();
        switch (Type)
        {
            case "int":
                if (!int.TryParse(raw, out var n)) throw new ArgumentException($"{Label}: Zahl erwartet.");
                // Bounds are inclusive: with Max 10, the value 10 passes and 11 throws.
                if (Min is { } mn && n < mn) throw new ArgumentException($"{Label}: mindestens {mn}.");
                if (Max is { } mx && n > mx) throw new ArgumentException($"{Label}: höchstens {mx}.");
                return n;
            case "bool":
                // Only true, false (in any case), 1 or 0 are accepted.
                if (raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1") return true;
                if (raw.Equals("false", StringComparison.OrdinalIgnoreCase) || raw == "0") return false;
                throw new ArgumentException($"{Label}: ja oder nein erwartet.");
            case "choice":
                // Matching is exact and case-sensitive against the option Values, not their
                // Labels.
                if (!Options.Any(o => o.Value == raw)) throw new ArgumentException($"{Label}: ungültige Auswahl '{raw}'.");
                return raw;
            default:
                return raw;
        }
    }

    /// <summary>
    /// A key must start with a letter followed by at most 60 letters, digits, underscores or dots;
    /// a valid key is returned unchanged.
    /// </summary>
    public static string KeyOk(string key)
        => Regex.IsMatch(key, "^[A-Za-z][A-Za-z0-9_.]{0,60}$")
               ? key : throw new ArgumentException("Ungültiger Einstellungsschlüssel '" + key + "'.");
}
