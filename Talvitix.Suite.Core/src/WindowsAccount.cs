using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Principal;

namespace Talvitix.Suite.Core;

/// <summary>Erhöhte Rechte des laufenden Prozesses.</summary>
public static class Elevation
{
    /// <summary>Ob der Prozess mit erhöhten Rechten (als Administrator) läuft; außerhalb von Windows nie.</summary>
    public static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }
}

/// <summary>
/// Das Windows-Konto eines Profils: Abgleich mit dem angemeldeten Konto, Auflösung zur SID und
/// die Zugriffsrechte der bereitgestellten Profildateien.
/// </summary>
public static class WindowsAccount
{
    /// <summary>Ob das angemeldete Konto Mitglied der lokalen Administratoren ist, auch ohne erhöhte Rechte.</summary>
    public static bool IsLocalAdmin()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var id = WindowsIdentity.GetCurrent();
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
        // Under UAC the unelevated token keeps Administrators only as a deny-only group; that
        // still counts as membership.
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)
            || id.Claims.Any(c => c.Type == ClaimTypes.DenyOnlySid && c.Value == admins);
    }

    /// <summary>
    /// Ob das Konto im Profil das angemeldete Windows-Konto ist (oder <paramref name="account"/>,
    /// als „DOMÄNE\Name“ oder nur „Name“).
    /// </summary>
    public static bool Matches(ProfileUser? user, string? account = null)
    {
        if (user is null || string.IsNullOrWhiteSpace(user.WindowsName)) return false;
        var current = account is null;
        account ??= CurrentAccount();
        var slash = account.IndexOf('\\');
        var domain = slash < 0 ? null : account[..slash];
        var name = account[(slash + 1)..];
        if (!string.Equals(name, user.WindowsName.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        // Without a domain part (off Windows) the name alone decides.
        if (domain is null) return true;
        if (user.AccountKind != "domain")
            return string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        // The logon name carries the NetBIOS domain, the profile usually the DNS name. When the
        // NetBIOS name is not the first label of the DNS name, the SIDs are compared instead.
        var dns = user.Domain?.Trim() ?? "";
        return string.Equals(domain, dns, StringComparison.OrdinalIgnoreCase)
            || dns.StartsWith(domain + ".", StringComparison.OrdinalIgnoreCase)
            || (current && OperatingSystem.IsWindows() && Resolve(user) is { } sid && sid == CurrentSid());
    }

    /// <summary>SID des Kontos im Profil, oder null, wenn es (noch) nicht existiert oder sich nicht auflösen lässt.</summary>
    [SupportedOSPlatform("windows")]
    public static string? Resolve(ProfileUser user)
    {
        var domain = user.AccountKind == "domain" ? user.Domain?.Trim() ?? "" : Environment.MachineName;
        try
        {
            return new NTAccount(domain, user.WindowsName.Trim()).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (Exception e) when (e is IdentityNotMappedException or Win32Exception) { return null; }
    }

    /// <summary>Löscht eine Datei, auch wenn <see cref="Restrict"/> ihre Rechte eingeschränkt hat.</summary>
    public static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (UnauthorizedAccessException) when (OperatingSystem.IsWindows())
        {
            // The owner may always rewrite the access rules: give the current account full
            // control (inheritance back on) and delete again.
            using var id = WindowsIdentity.GetCurrent();
            var fs = new FileSecurity();
            fs.AddAccessRule(new FileSystemAccessRule(id.User!, FileSystemRights.FullControl, AccessControlType.Allow));
            new FileInfo(path).SetAccessControl(fs);
            File.Delete(path);
        }
    }

    /// <summary>
    /// Schränkt die Rechte einer bereitgestellten Datei ein: ohne Vererbung, Vollzugriff für SYSTEM und
    /// Administratoren (die bereitstellen und neu bereitstellen), Lesen für das Zielkonto und, solange
    /// es sich nicht auflösen lässt, Lesen für alle angemeldeten Benutzer.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Restrict(string path, string? sid, bool allowAuthenticatedUsers)
    {
        var fs = new FileSecurity();
        fs.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        fs.AddAccessRule(Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl));
        fs.AddAccessRule(Allow(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl));
        // The target account only reads the files at its first start; removing them is the admin's job.
        if (sid is not null)
            fs.AddAccessRule(Allow(new SecurityIdentifier(sid), FileSystemRights.Read));
        if (allowAuthenticatedUsers)
            fs.AddAccessRule(Allow(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.Read));
        new FileInfo(path).SetAccessControl(fs);

        static FileSystemAccessRule Allow(SecurityIdentifier who, FileSystemRights rights) =>
            new(who, rights, AccessControlType.Allow);
    }

    static string CurrentAccount()
    {
        if (!OperatingSystem.IsWindows()) return Environment.UserName;
        using var id = WindowsIdentity.GetCurrent();
        return id.Name;
    }

    [SupportedOSPlatform("windows")]
    static string? CurrentSid()
    {
        using var id = WindowsIdentity.GetCurrent();
        return id.User?.Value;
    }
}
