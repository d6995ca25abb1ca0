/*
 * Decides whether the controller runs in the admin or the user role, and guards admin-only actions
 * with RequireAdmin, which throws AccessDeniedException. A role can be fixed when the object is
 * built. Otherwise Kind reads the Role value under the HKLM key, in the 64-bit registry view,
 * afresh on every access. Write and WriteWindowsBased store the texts "user", "admin" or "windows"
 * that Read later interprets. With "windows", the choice is left to WindowsAccount.IsLocalAdmin.
 */
using System.Security;
using Microsoft.Win32;

namespace Talvitix.Suite.Core;

public sealed class AccessDeniedException : Exception
{
    public AccessDeniedException(string message) : base(message) { }
}

/// <summary>
/// Rolle eines Controllers: Admin kann alles, Benutzer nur den Nutzungsweg.
/// </summary>
public sealed class ControllerRole
{
    /// <summary>Registry-Schlüssel der Rollenvorgabe (HKLM, 64-Bit-Ansicht).</summary>
    public const string KeyPath = @"SOFTWARE\TALVITIX\Suite";
    public const string ValueName = "Role";

    /// <summary>
    /// When set, this overrides the registry entirely. When null, Kind reads the registry each
    /// time, so a changed value takes effect without building a new object.
    /// </summary>
    readonly RoleKind? _fixed;

    public ControllerRole(RoleKind? fixedKind = null) => _fixed = fixedKind;

    public RoleKind Kind => _fixed ?? Read();

    public bool IsAdmin => Kind == RoleKind.Admin;

    public void RequireAdmin(string what)
    {
        if (!IsAdmin) throw new AccessDeniedException(what + " ist nur im Admin-Controller möglich.");
    }

    /// <summary>
    /// Ob die Rolle aus der Windows-Gruppenzugehörigkeit des Benutzers abgeleitet wird.
    /// </summary>
    public static bool IsWindowsBased()
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                     .OpenSubKey(KeyPath);
            return string.Equals(k?.GetValue(ValueName) as string, "windows",
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException
                                      or IOException)
        { return false; }
    }

    /// <summary>
    /// Matching ignores case. "windows" asks WindowsAccount.IsLocalAdmin, and "user" gives User.
    /// Any other text, a missing value or a missing key gives Admin, and so do the caught access
    /// and I/O errors.
    /// </summary>
    static RoleKind Read()
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                     .OpenSubKey(KeyPath);
            var v = k?.GetValue(ValueName) as string;
            if (string.Equals(v, "windows", StringComparison.OrdinalIgnoreCase))
                return WindowsAccount.IsLocalAdmin() ? RoleKind.Admin : RoleKind.User;
            return string.Equals(v, "user", StringComparison.OrdinalIgnoreCase)
                ? RoleKind.User : RoleKind.Admin;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException
                                      or IOException)
        { return RoleKind.Admin; }
    }

    /// <summary>
    /// Any kind other than User is stored as "admin", and the key is created when it is absent.
    /// </summary>
    public static void Write(RoleKind kind)
    {
        using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                 .CreateSubKey(KeyPath, writable: true)!;
        k.SetValue(ValueName, kind == RoleKind.User ? "user" : "admin");
    }

    public static void WriteWindowsBased()
    {
        using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                 .CreateSubKey(KeyPath, writable: true)!;
        k.SetValue(ValueName, "windows");
    }

    public static string Label(RoleKind k) => k == RoleKind.Admin ? "Admin-Controller" : "Benutzer-Controller";
}
