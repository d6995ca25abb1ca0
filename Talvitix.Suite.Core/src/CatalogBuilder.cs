/*
 * Scans a folder tree up to three levels deep for .msi and .exe installers and merges them with an
 * existing catalog, keyed by relative path compared case-insensitively. A file that is unchanged
 * keeps its entry. A file whose SHA-256 differs loses approval and gets fresh metadata, and a new
 * file gets an unapproved entry with a generated unique id. Old entries whose file was not found
 * are left out and only counted. Refresh fills in name, version, publisher, installer type, silent
 * arguments and detection rule from MSI properties read through the Windows Installer COM object,
 * from file version info or from InstallerHeuristics, and Write saves the result as catalog.json
 * by way of a temporary file.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvitix.Suite.Core;

/// <summary>
/// Erstellt oder ergaenzt den Katalog anhand eines Ordners. Liegt eine Datei noch nicht
/// im Katalog, wird sie ohne Freigabe eingetragen. Geaenderte Dateien verlieren ihre
/// Freigabe, damit niemand eine getauschte Datei unbemerkt verteilt.
/// </summary>
public static partial class CatalogBuilder
{
    /// <summary>
    /// Matches runs of characters that are not lowercase letters or digits; Build replaces each run
    /// with a single hyphen when deriving ids.
    /// </summary>
    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonId();

    /// <summary>
    /// Added counts new files, Updated counts files whose hash changed, and Removed counts old
    /// entries whose file was not found in this scan.
    /// </summary>
    public sealed record Result(SoftwareCatalog Catalog, int Added, int Updated, int Removed);

    public static Result Build(string root, SoftwareCatalog? existing = null)
    {
        existing ??= new SoftwareCatalog();
        // Two existing entries whose File differs only in case make ToDictionary throw, so
        // existing paths must be unique ignoring case.
        var byFile = existing.Apps.ToDictionary(a => a.File, a => a, StringComparer.OrdinalIgnoreCase);
        var apps = new List<SoftwareApp>();
        int added = 0, updated = 0;

        // Sorting keeps the entry order and any numbered id suffixes the same between runs over
        // the same files.
        foreach (var full in Directory.EnumerateFiles(root, "*.*",
                     new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3 })
                 .Where(p => p.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                          || p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                 .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // Forward slashes make the stored path independent of the separator; a path rejected
            // by IsSafeRelativePath is skipped and, if it was catalogued, counted as removed.
            string rel = Path.GetRelativePath(root, full).Replace('\\', '/');
            if (!SoftwareRules.IsSafeRelativePath(rel)) continue;

            var fi = new FileInfo(full);
            bool isMsi = full.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);

            if (byFile.TryGetValue(rel, out var app))
            {
                var stamp = fi.LastWriteTimeUtc;
                // When size and write time both match, the entry is reused as is and the file is
                // not hashed.
                if (app.Size == fi.Length && app.LastWriteUtc == stamp) { apps.Add(app); continue; }

                string hash = HashOf(full);
                // A new timestamp with an unchanged hash keeps the approval; only size and time
                // are updated below.
                if (!app.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    updated++;
                    app.Approved = false;
                    app.Sha256 = hash;
                    // keepCustom keeps a name and detection rule that were already set.
                    Refresh(app, full, isMsi, keepCustom: true);
                }
                app.Size = fi.Length;
                app.LastWriteUtc = stamp;
            }
            else
            {
                app = new SoftwareApp
                {
                    File = rel,
                    Kind = isMsi ? "msi" : "exe",
                    Sha256 = HashOf(full),
                    Size = fi.Length,
                    LastWriteUtc = fi.LastWriteTimeUtc,
                    Approved = false
                };
                Refresh(app, full, isMsi, keepCustom: false);
                // Example: the name "Foo Tool 2.1" is lowercased to "foo tool 2.1" and becomes
                // "foo-tool-2-1"; entries that already exist never receive a new id.
                app.Id = UniqueId(apps, NonId().Replace(app.Name.ToLowerInvariant(), "-").Trim('-'), existing.Apps);
                added++;
            }
            apps.Add(app);
        }

        // An old entry counts as removed when no entry in the new list has its path, and it is not
        // carried into the new catalog.
        int removed = existing.Apps.Count(a => apps.All(n => !n.File.Equals(a.File, StringComparison.OrdinalIgnoreCase)));
        // Of the old catalog object, only Name is kept.
        var catalog = new SoftwareCatalog { Name = existing.Name, Apps = apps };
        return new Result(catalog, added, updated, removed);
    }

    public static string HashOf(string path)
    {
        using var fs = File.OpenRead(path);
        // Gives 64 lowercase hex characters; Build compares hashes ignoring case either way.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    public static string Serialize(SoftwareCatalog catalog)
        => JsonSerializer.Serialize(catalog, SoftwareRules.Json);

    public static void Write(string root, SoftwareCatalog catalog)
    {
        string path = Path.Combine(root, "catalog.json");
        string tmp = path + ".tmp";
        // Serialize runs before the temp file is opened, so if it throws, neither file is touched;
        // the move then replaces catalog.json in one step instead of leaving it half-written.
        File.WriteAllText(tmp, Serialize(catalog));
        File.Move(tmp, path, overwrite: true);
    }

    private static string UniqueId(List<SoftwareApp> apps, string id, IEnumerable<SoftwareApp> existing)
    {
        // For example, if the name leaves no valid id and two entries are already in the list, the
        // fallback is "programm-3".
        if (!SoftwareRules.IsValidId(id)) id = "programm-" + (apps.Count + 1);
        var candidate = id;
        // Entries already in this scan and those of the existing catalog are checked, so an entry
        // keeps its id and a later new one with the same name gets "-2", "-3".
        for (int n = 2; apps.Concat(existing).Any(a => a.Id == candidate); n++) candidate = $"{id}-{n}";
        return candidate;
    }

    /// <summary>Version, Name und ein passender Installer-Aufruf aus der Datei selbst.</summary>
    private static void Refresh(SoftwareApp app, string path, bool isMsi, bool keepCustom)
    {
        MsiInfo? msi = isMsi ? ReadMsi(path) : null;
        var vi = FileVersionInfo.GetVersionInfo(path);

        // With keepCustom, a non-blank name stays; otherwise the MSI ProductName comes first, then
        // the version resource, then the file name.
        if (!keepCustom || string.IsNullOrWhiteSpace(app.Name))
            app.Name = FirstNonEmpty(msi?.Name, vi.ProductName,
                Path.GetFileNameWithoutExtension(path))!;
        // Version is always recomputed and falls back to "0" when none of the three sources has
        // text.
        app.Version = FirstNonEmpty(msi?.Version, vi.ProductVersion, vi.FileVersion) ?? "0";
        // Publisher is only filled in when it is null, so a value that is already set survives a
        // refresh.
        app.Publisher ??= FirstNonEmpty(msi?.Manufacturer, vi.CompanyName);

        if (isMsi)
        {
            app.InstallerType = "msi";
            app.SilentArgs = string.IsNullOrWhiteSpace(app.SilentArgs) ? "/qn /norestart" : app.SilentArgs;
            // The product-code rule replaces any rule on new entries, but on refreshed entries
            // only when none is set.
            if (msi?.ProductCode is { } code && (!keepCustom || app.Detect is null))
                app.Detect = new DetectRule { Type = "msi", ProductCode = code };
        }
        else if (string.IsNullOrWhiteSpace(app.SilentArgs))
        {
            var (kind, args) = InstallerHeuristics.Guess(path);
            app.InstallerType = kind;
            // The type is stored even when Guess returns no arguments; ArgsGuessed marks arguments
            // that came from the heuristic.
            if (args is not null) { app.SilentArgs = args; app.ArgsGuessed = true; }
        }
        // Any entry still lacking a rule is detected through the registry by its display name.
        app.Detect ??= new DetectRule { Type = "registry", DisplayName = app.Name };
    }

    private static string? FirstNonEmpty(params string?[] s)
        => s.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim();

    private sealed record MsiInfo(string? Name, string? Version, string? Manufacturer, string? ProductCode);

    /// <summary>Liest Produktdaten aus einer MSI. Ohne Windows-Installer oder bei einer
    /// unlesbaren Datei liefert es stillschweigend nichts.</summary>
    private static MsiInfo? ReadMsi(string path)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WindowsInstaller.Installer") ??
                       throw new COMException();
            dynamic installer = Activator.CreateInstance(type)!;
            // Open mode 0 opens the package read-only.
            dynamic db = installer.OpenDatabase(path, 0);

            string? Get(string name)
            {
                // Only the four fixed property names used below are ever put into this query.
                dynamic view = db.OpenView("SELECT `Value` FROM `Property` WHERE `Property`='" + name + "'");
                view.Execute();
                dynamic rec = view.Fetch();
                // Fetch gives null when the property row is absent; StringData(1) reads the single
                // Value column.
                return rec is null ? null : (string?)rec.StringData(1);
            }
            return new MsiInfo(Get("ProductName"), Get("ProductVersion"),
                               Get("Manufacturer"), Get("ProductCode"));
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or NotSupportedException)
        {
            return null;
        }
    }
}
