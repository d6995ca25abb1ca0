/*
 * Decides whether a catalog app is installed, at which version, and whether an update is due.
 * Snapshot reads once every Uninstall entry that has a DisplayName, from the 64- and 32-bit HKLM
 * views and from HKCU. Detect picks a strategy from the app's rule: MSI product code, file,
 * registry value, or by default a display-name match. It checks that strategy against the snapshot
 * or the live registry and disk. State compares the detected version with the catalog version.
 * Callers checking many apps should build one snapshot and pass it to each Detect call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Talvitix.Suite.Core;

/// <summary>
/// Erkennt installierte Software: Uninstall-Eintrag (HKLM/HKCU), Datei,
/// Registry-Pfadwert oder Anzeigename.
/// </summary>
public static class InstallDetector
{
    /// <summary>
    /// Both HKLM views are read because 32-bit installers register under the 32-bit view. This
    /// order also sets the list order, so 64-bit entries win FirstOrDefault lookups in Detect.
    /// </summary>
    private static readonly (RegistryHive Hive, RegistryView View)[] Roots =
    {
        (RegistryHive.LocalMachine, RegistryView.Registry64),
        (RegistryHive.LocalMachine, RegistryView.Registry32),
        (RegistryHive.CurrentUser, RegistryView.Default)
    };

    private const string UninstallPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// A root that cannot be read is skipped, so the list can be partial, or empty off Windows.
    /// </summary>
    public static IReadOnlyList<UninstallEntry> Snapshot()
    {
        var list = new List<UninstallEntry>();
        // The try sits inside the loop, so a failure ends only the current root and keeps any
        // entries already added from it.
        foreach (var (hive, view) in Roots)
        {
            try
            {
                using var hk = RegistryKey.OpenBaseKey(hive, view);
                using var u = hk.OpenSubKey(UninstallPath);
                if (u is null) continue;
                foreach (var name in u.GetSubKeyNames())
                {
                    // A subkey removed after enumeration comes back null, and the pattern below
                    // skips it.
                    using var k = u.OpenSubKey(name);
                    if (k?.GetValue("DisplayName") is not string dn || string.IsNullOrWhiteSpace(dn))
                        continue;
                    // KeyName keeps the subkey name, which the msi case matches against the
                    // product code.
                    list.Add(new UninstallEntry(dn,
                        k.GetValue("DisplayVersion") as string,
                        name));
                }
            }
            catch (System.Security.SecurityException) { /* Root gesperrt; weiter */ }
            catch (UnauthorizedAccessException) { /* Root gesperrt; weiter */ }
            catch (IOException) { /* Root gesperrt; weiter */ }
            catch (PlatformNotSupportedException) { /* keine Registry (nicht Windows); weiter */ }
        }
        return list;
    }

    /// <param name="snapshot">Eine <see cref="Snapshot"/> pro Erkennungslauf.</param>
    public static DetectResult Detect(SoftwareApp app,
        IReadOnlyList<UninstallEntry>? snapshot = null)
    {
        snapshot ??= Snapshot();
        // An app without a rule falls back to a display-name match on its own Name. The "registry"
        // type has no case of its own and lands in default.
        var rule = app.Detect ?? new DetectRule { Type = "registry", DisplayName = app.Name };

        try
        {
            switch (rule.Type)
            {
                case "msi":
                {
                    // A null ProductCode never equals a key name, so that case reports not
                    // installed.
                    var hit = snapshot.FirstOrDefault(x =>
                        x.KeyName.Equals(rule.ProductCode, StringComparison.OrdinalIgnoreCase));
                    return hit is not null
                        ? new DetectResult(true, hit.Version, "MSI " + hit.KeyName)
                        : new DetectResult(false, null, null);
                }
                case "file":
                {
                    // A missing Path expands to "", which File.Exists rejects.
                    var p = Environment.ExpandEnvironmentVariables(rule.Path ?? "");
                    if (!File.Exists(p)) return new DetectResult(false, null, null);
                    // ProductVersion may be null, and State then counts the app as Installed.
                    return new DetectResult(true,
                        FileVersionInfo.GetVersionInfo(p).ProductVersion, p);
                }
                case "registryValue":
                {
                    // For example, "HKCU\Software\Foo" gives CurrentUser and "Software\Foo". Any
                    // other root gives LocalMachine.
                    var (hive, sub) = SplitKey(rule.Key ?? "");
                    // HKLM tries the 64-bit view first, then the 32-bit view. The first view
                    // holding an accepted value wins.
                    foreach (var view in hive == RegistryHive.CurrentUser
                        ? new[] { RegistryView.Default }
                        : new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    {
                        using var hk = RegistryKey.OpenBaseKey(hive, view);
                        using var k = hk.OpenSubKey(sub);
                        // ToString lets numeric values such as DWORDs take part in the Contains
                        // filter.
                        if (k?.GetValue(rule.Value ?? "")?.ToString() is not { } val) continue;
                        if (rule.Contains is not null &&
                            !val.Contains(rule.Contains,
                                StringComparison.OrdinalIgnoreCase)) continue;
                        var ver = rule.VersionValue is null
                            ? null : k.GetValue(rule.VersionValue)?.ToString();
                        // Evidence joins the rule's key and value name, not the view in which they
                        // were found.
                        return new DetectResult(true, ver, rule.Key + @"\" + rule.Value);
                    }
                    return new DetectResult(false, null, null);
                }
                default:
                {
                    // An exact match comes first, then a substring match. For example, "Foo"
                    // matches "Foo Tools (x64)" only when no entry is named exactly "Foo".
                    var wanted = rule.DisplayName ?? app.Name;
                    var e = snapshot.FirstOrDefault(x =>
                            x.DisplayName.Equals(wanted, StringComparison.CurrentCultureIgnoreCase))
                        ?? snapshot.FirstOrDefault(x =>
                            x.DisplayName.Contains(wanted, StringComparison.CurrentCultureIgnoreCase));
                    return e is null ? new DetectResult(false, null, null)
                        : new DetectResult(true, e.Version, e.DisplayName);
                }
            }
        }
        catch (System.Security.SecurityException) { return new DetectResult(false, null, null); }
        catch (UnauthorizedAccessException) { return new DetectResult(false, null, null); }
        catch (IOException) { return new DetectResult(false, null, null); }
        catch (ArgumentException) { return new DetectResult(false, null, null); }
    }

    /// <summary>
    /// For example, "1.1.9" against "1.2" splits into [1,1,9] and [1,2]. The second segments
    /// compare 1 &lt; 2, so the result is UpdateAvailable. "1.2" against "1.2.0" compares equal and
    /// gives Installed.
    /// </summary>
    public static SoftwareState State(SoftwareApp app, DetectResult d) =>
        d.Installed
            ? (d.Version is null || VersionCompare.Compare(d.Version, app.Version) >= 0
                ? SoftwareState.Installed : SoftwareState.UpdateAvailable)
            : SoftwareState.NotInstalled;

    private static (RegistryHive, string) SplitKey(string key)
    {
        var i = key.IndexOf('\\');
        var root = i < 0 ? key : key[..i];
        var sub = i < 0 ? "" : key[(i + 1)..];
        // Only "HKCU" or "HKEY_CURRENT_USER", in any case, selects CurrentUser. A key with no
        // backslash becomes the root alone, with "" as the subkey.
        var hive = root.ToUpperInvariant() is "HKCU" or "HKEY_CURRENT_USER"
            ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        return (hive, sub);
    }
}
