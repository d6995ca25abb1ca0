/*
 * Joins the local machine to a domain and reads its current join state through netapi32.
 * CurrentDomain returns the domain name only when the machine is joined to a domain. Join calls
 * NetJoinDomain with the join and account-creation flags and maps the return code to a German
 * message, plus a reboot flag that is set only on success.
 */
using System.Runtime.InteropServices;

namespace Talvitix.Suite.Core;

/// <summary>
/// In Join, RebootNeeded is true only when Ok is true.
/// </summary>
public sealed record JoinResult(bool Ok, string Message, bool RebootNeeded);

/// <summary>
/// Tritt der Domaene ueber die Windows-Funktion NetJoinDomain bei.
/// </summary>
public sealed class NetApiDomainJoiner : IDomainJoiner
{
    private const int NetSetupDomainName = 3;
    private const int NetSetupWorkgroupName = 2;
    private const uint JoinDomain = 1;
    private const uint AcctCreate = 2;
    private const uint Win9xUpgrade = 16;

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out IntPtr name, out int status);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetJoinDomain(string? server, string domain, string? ou,
        string account, string password, uint options);

    public string? CurrentDomain()
    {
        // On a nonzero return code the method returns null before the buffer is used; status tells
        // a domain apart from other join states.
        int rc = NetGetJoinInformation(null, out IntPtr name, out int status);
        if (rc != 0) return null;
        // The finally block frees the returned name buffer whether or not the status is the domain
        // state.
        try { return status == NetSetupDomainName ? Marshal.PtrToStringUni(name) : null; }
        finally { NetApiBufferFree(name); }
    }

    public JoinResult Join(string domain, string? ouPath, string user, string password)
    {
        // A blank OU is passed as null rather than as an empty string; the options combine
        // JoinDomain and AcctCreate, giving 3.
        int rc = NetJoinDomain(null, domain, string.IsNullOrWhiteSpace(ouPath) ? null : ouPath,
                               user, password, JoinDomain | AcctCreate);

        // Known codes get a specific message, and any other code is reported with its number.
        return rc switch
        {
            0 => new JoinResult(true, $"Rechner ist der Domäne {domain} beigetreten. Ein Neustart ist nötig.", true),
            5 => new JoinResult(false, "Zugriff verweigert: Das Beitrittskonto hat kein Recht zum Beitritt, " +
                                       "oder das Setup läuft nicht mit Administratorrechten.", false),
            1326 => new JoinResult(false, "Benutzername oder Passwort des Beitrittskontos sind falsch.", false),
            1311 or 1355 => new JoinResult(false, $"Die Domäne {domain} wurde nicht gefunden oder ist nicht " +
                                                  "erreichbar (DNS/Netzwerk prüfen).", false),
            2224 => new JoinResult(false, "Das Computerkonto existiert bereits in der Domäne.", false),
            1219 => new JoinResult(false, "Es besteht bereits eine Verbindung zur Domäne mit anderen Zugangsdaten.", false),
            _ => new JoinResult(false, $"Domänenbeitritt fehlgeschlagen (Windows-Fehler {rc}).", false)
        };
    }
}
