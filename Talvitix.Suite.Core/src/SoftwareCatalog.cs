/*
 * Describes a software store's catalog as it is read from JSON: the catalog, its programs, extra
 * files, detection rules and settings. SoftwareRules.Validate checks the catalog before use. It
 * walks the apps in order and throws SoftwareException on the first broken rule, covering ids,
 * installer kind, relative paths, hashes, sizes, settings keys, silent arguments and MSI product
 * codes. The shared Json options, with camelCase names, are used to read and write these types.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvitix.Suite.Core;

public sealed class SoftwareException : Exception
{
    public SoftwareException(string message) : base(message) { }
}

public sealed class SoftwareCatalog
{
    /// <summary>
    /// Validate accepts only schema 1, so a catalog with any other number is refused as a whole.
    /// </summary>
    public int Schema { get; set; } = 1;
    /// <summary>Name des Katalogs laut Anbieter (optional).</summary>
    public string? Name { get; set; }
    public List<SoftwareApp> Apps { get; set; } = new();
}

public sealed class SoftwareApp
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Publisher { get; set; }
    public string Version { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>"msi" | "exe".</summary>
    public string Kind { get; set; } = "exe";
    /// <summary>Relativer Pfad zum Katalogverzeichnis des Stores.</summary>
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    /// <summary>Zusatzdateien, die der Installer braucht (INI, Assets…).</summary>
    public List<SoftwareFile> ExtraFiles { get; set; } = new();
    /// <summary>Programm ist freigegeben.</summary>
    public bool Approved { get; set; }
    /// <summary>Parameter für die stille Installation.</summary>
    public string SilentArgs { get; set; } = "";
    /// <summary>Ob <see cref="SilentArgs"/> nur vermutet sind.</summary>
    public bool ArgsGuessed { get; set; }
    /// <summary>Der Installer braucht Adminrechte.</summary>
    public bool RequiresAdmin { get; set; } = true;
    /// <summary>Relativer Pfad des Icons samt SHA-256-Hash.</summary>
    public string? Icon { get; set; }
    public string? IconSha256 { get; set; }
    /// <summary>
    /// Art des Installers, wie von InstallerInspector erkannt: "msi", "innosetup",
    /// "nsis", "installshield", "wix-burn" oder "portable".
    /// </summary>
    public string? InstallerType { get; set; }
    public DateTime? LastWriteUtc { get; set; }
    public DetectRule? Detect { get; set; }
    public List<SettingDef> Settings { get; set; } = new();
}

public sealed class DetectRule
{
    public string Type { get; set; } = "registry";   // registry|msi|exe-presence
    public string? DisplayName { get; set; }
    public string? ProductCode { get; set; }
    public string? Path { get; set; }
    public string? Key { get; set; }
    public string? Value { get; set; }
    public string? Contains { get; set; }
    public string? VersionValue { get; set; }
}

public sealed class SoftwareFile
{
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Textdatei mit Platzhaltern, die über SettingTemplate gerendert wird.
    /// </summary>
    public bool Template { get; set; }
}

public static partial class SoftwareRules
{
    /// <summary>
    /// 8L makes the product a long, because 8·1024·1024·1024 = 8,589,934,592 would overflow an int.
    /// The limit applies to the installer and to each extra file.
    /// </summary>
    public const long MaxInstallerBytes = 8L * 1024 * 1024 * 1024;   // 8 GB
    public const long MaxCatalogBytes = 2 * 1024 * 1024;             // 2 MB

    /// <summary>
    /// An id starts with a lowercase letter or digit, followed by 1 to 60 lowercase letters,
    /// digits, '.', '_' or '-', so ids are 2 to 61 characters long. "7zip" passes, while "a" and
    /// "Zip" fail.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{1,60}$")] private static partial Regex IdRegex();
    public static bool IsValidId(string? id) => id is not null && IdRegex().IsMatch(id);

    [GeneratedRegex(@"^[0-9a-fA-F]{64}$")] private static partial Regex Sha();
    public static bool IsValidSha(string? s) => s is not null && Sha().IsMatch(s);

    /// <summary>
    /// Slashes are allowed. Rooted paths, any colon and any ".." substring are refused, even inside
    /// a name such as "a..b". So "bin/setup.exe" passes, while "../x" and "C:x" fail.
    /// </summary>
    public static bool IsSafeRelativePath(string p)
        => !string.IsNullOrWhiteSpace(p) && !Path.IsPathRooted(p)
           && !p.Contains("..") && !p.Contains(':')
           && p.IndexOfAny(new[] { '<', '>', '"', '|', '?', '*' }) < 0;

    public static void Validate(SoftwareCatalog c)
    {
        if (c.Schema != 1) throw new SoftwareException($"Katalog-Schema {c.Schema} wird nicht unterstützt.");
        // IsValidId already restricts ids to lowercase, so the default ordinal comparison catches
        // every duplicate.
        var ids = new HashSet<string>();
        foreach (var a in c.Apps)
        {
            if (!IsValidId(a.Id)) throw new SoftwareException($"Ungültige Programm-ID im Katalog: '{a.Id}'.");
            if (!ids.Add(a.Id)) throw new SoftwareException($"Programm-ID doppelt im Katalog: '{a.Id}'.");
            if (string.IsNullOrWhiteSpace(a.Name)) throw new SoftwareException($"{a.Id}: Name fehlt.");
            if (a.Kind is not ("msi" or "exe"))
                throw new SoftwareException($"{a.Id}: Installer-Art '{a.Kind}' wird nicht unterstützt (msi oder exe).");
            if (!IsSafeRelativePath(a.File)) throw new SoftwareException($"{a.Id}: Ungültiger Dateipfad.");
            if (!IsValidSha(a.Sha256)) throw new SoftwareException($"{a.Id}: Ungültiger SHA-256-Hash.");
            // The size must lie between 1 and MaxInstallerBytes; zero or negative sizes are
            // refused.
            if (a.Size <= 0 || a.Size > MaxInstallerBytes) throw new SoftwareException($"{a.Id}: Ungültige Dateigröße.");
            if (a.ExtraFiles.Count > 50) throw new SoftwareException($"{a.Id}: Zu viele Zusatzdateien.");
            foreach (var f in a.ExtraFiles)
                if (!IsSafeRelativePath(f.File) || !IsValidSha(f.Sha256) || f.Size <= 0 || f.Size > MaxInstallerBytes)
                    throw new SoftwareException($"{a.Id}: Ungültige Zusatzdatei '{f.File}'.");
            // Allows at most 60 settings, and their keys must be distinct. The key pattern is the
            // same as SettingTemplate's placeholder pattern, so every valid key can be written as
            // a placeholder.
            if (a.Settings.Count > 60
                || a.Settings.Any(s => !Regex.IsMatch(s.Key, @"^[A-Za-z][A-Za-z0-9_.]{0,60}$"))
                || a.Settings.Select(s => s.Key).Distinct().Count() != a.Settings.Count)
                throw new SoftwareException($"{a.Id}: Ungültige Einstellungen.");
            if (a.Icon is not null && !IsSafeRelativePath(a.Icon))
                throw new SoftwareException($"{a.Id}: Ungültiger Icon-Pfad.");
            // Only the length (up to 1024 characters) and line breaks are checked here; all other
            // characters pass.
            if (a.SilentArgs.Length > 1024 || a.SilentArgs.Contains('\n') || a.SilentArgs.Contains('\r'))
                throw new SoftwareException($"{a.Id}: Ungültige Installationsparameter.");
            // Only msi rules are checked. The product code must be braces around 36 hex digits or
            // hyphens, and the positions of the hyphens are not checked. Other detection types
            // pass unchecked.
            if (a.Detect is { Type: "msi" } d && (d.ProductCode is null
                || !Regex.IsMatch(d.ProductCode, @"^\{[0-9A-Fa-f-]{36}\}$")))
                throw new SoftwareException($"{a.Id}: Ungültiger MSI-Produktcode.");
        }
    }

    /// <summary>
    /// Shared by catalogs and the stores file. Property names are camelCase, output is indented,
    /// and null properties are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
