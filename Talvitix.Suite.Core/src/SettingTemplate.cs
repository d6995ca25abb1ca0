using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvitix.Suite.Core;

/// <summary>
/// Setzt Einstellungswerte eines Programms in Vorlagen ein (Mustache-Untermenge ohne I/O).
/// </summary>
/// <remarks>
/// Untermenge: {{key}} wird durch den Wert ersetzt (je nach Ziel geschützt);
/// {{#key}}…{{/key}} / {{^key}}…{{/key}} zeigen den Block je nach Wert
/// bzw. lassen ihn weg. Strikt: jeder Platzhalter braucht einen Katalog-Eintrag,
/// offene Blöcke sind ein Fehler.
/// </remarks>
public static partial class SettingTemplate
{
    public enum Target
    {
        /// <summary>Kommandozeilen-Argument: Werte mit Shell- oder Quote-Zeichen werden abgewiesen.</summary>
        Arguments,
        /// <summary>XML-Text: Markup-Zeichen werden maskiert.</summary>
        Xml,
        /// <summary>Freier Text in der Anleitung; kein Schutz.</summary>
        Text,
    }

    /// <summary>Vollständiger Effektivsatz: Defaults des Programms, belegte Werte drüber; typgeprüft.</summary>
    /// <exception cref="SoftwareException">Unbekannter Schlüssel oder Wert passt nicht zum Typ.</exception>
    public static Dictionary<string, string> Effective(
        IReadOnlyList<SettingDef> defs, IReadOnlyDictionary<string, string>? values)
    {
        // Every defined key starts with its default, or empty when none is set, so later lookups
        // by definition key never miss.
        var map = new Dictionary<string, string>();
        foreach (var d in defs) map[d.Key] = d.Default ?? "";
        if (values != null)
            foreach (var (k, v) in values)
            {
                // Values for keys without a definition are rejected, not ignored.
                if (defs.All(d => d.Key != k))
                    throw new SoftwareException($"Unbekannte Einstellung '{k}'.");
                map[k] = v;
            }
        foreach (var d in defs)
            try
            {
                // Only an empty string-typed value skips conversion; every other value, including
                // an empty one of another type, must pass ToTyped.
                if (d.Type != "string" || map[d.Key].Length > 0) d.ToTyped(map[d.Key]);
            }
            catch (ArgumentException ex) { throw new SoftwareException(ex.Message); }
        return map;
    }

    // bool: an bei true/1/True; andere Typen: an, wenn der Wert nicht leer ist.
    static bool Truthy(SettingDef d, string v)
        => d.Type == "bool" ? v is "true" or "1" or "True" : v.Length > 0;

    // Markup-/Shell-Zeichen je nach Ziel abweisen bzw. maskieren.
    static string Safe(string v, Target t, string key) => t switch
    {
        Target.Arguments => v.IndexOfAny(new[] { '"', '\'', '&', '|', ';', '<', '>', '^', '%', '`', '\r', '\n', '\0' }) >= 0
            ? throw new SoftwareException($"Der Wert von '{key}' enthält unzulässige Zeichen.")
            : v,
        Target.Xml => SecurityElement.Escape(v) ?? "",
        _ => v,
    };

    /// <exception cref="SoftwareException">Unbekannter Platzhalter oder defekte Blöcke.</exception>
    public static string Render(string template, IReadOnlyList<SettingDef> defs,
        IReadOnlyDictionary<string, string>? values, Target target)
    {
        var map = Effective(defs, values);
        var byKey = defs.ToDictionary(d => d.Key);
        var sb = new StringBuilder();
        var last = 0;
        var stack = new Stack<(string key, bool shows)>();
        bool shows = true;

        foreach (Match m in Token().Matches(template))
        {
            // Text between tokens is copied only while the current block is shown.
            if (shows) sb.Append(template, last, m.Index - last);
            last = m.Index + m.Length;
            var marker = m.Groups[1].Value;
            var key = m.Groups[2].Value;

            if (marker == "/")
            {
                // A closing tag must match the innermost open block. Closers are not looked up in
                // the definitions.
                if (stack.Count == 0 || stack.Peek().key != key)
                    throw new SoftwareException($"Vorlage: unerwartetes Ende von '{key}'.");
                // Restores the visibility that applied before the block opened.
                shows = stack.Pop().shows;
                continue;
            }
            if (!byKey.TryGetValue(key, out var def))
                throw new SoftwareException($"Vorlage: unbekannter Platzhalter '{key}'.");

            if (marker is "#" or "^")
            {
                var cond = Truthy(def, map[key]);
                if (marker == "^") cond = !cond;
                // The outer state is saved first. The AND keeps a block nested inside a hidden
                // block hidden, whatever its own condition.
                stack.Push((key, shows));
                shows &= cond;
            }
            else if (shows)
            {
                // Bool settings render as TRUE or FALSE, so a stored "1" becomes TRUE.
                var raw = def.Type == "bool"
                    ? (Truthy(def, map[key]) ? "TRUE" : "FALSE")
                    : map[key];
                // Escaping or rejection applies only to the inserted value, never to the template
                // text around it.
                sb.Append(Safe(raw, target, key));
            }
        }

        if (stack.Count > 0)
            throw new SoftwareException($"Vorlage: Block '{stack.Peek().key}' nicht geschlossen.");
        if (shows) sb.Append(template, last, template.Length - last);
        return sb.ToString();
    }

    /// <summary>
    /// The key pattern matches the setting-key rule in Validate, so every valid key can be used
    /// here (1 to 61 characters).
    /// </summary>
    [GeneratedRegex(@"\{\{([#^/]?)([A-Za-z][A-Za-z0-9_.]{0,60})\}\}")]
    private static partial Regex Token();
}
