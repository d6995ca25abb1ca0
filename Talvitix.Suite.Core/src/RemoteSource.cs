using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Security;

namespace Talvitix.Suite.Core;

/// <summary>
/// Zugriff auf Quellen (Feeds/Stores) per https://, ftp:// oder lokalem Pfad.
/// </summary>
/// <remarks>
/// Gemeinsam von FeedService (AppSource-Feeds) und SoftwareStoreService
/// (Software-Stores) genutzt. Ausgelagert, damit sich beide Stellen nicht
/// gegenseitig referenzieren müssen.
///
/// FTP läuft stets verschlüsselt über FTPS.
/// </remarks>
public static class RemoteSource
{
    /// <summary>
    /// Lässt bei FTPS auch Serverzertifikate zu, die die TLS-Prüfung nicht
    /// bestehen (z. B. selbst signierte).
    /// </summary>
    public static bool FtpAllowUntrustedCertificate { get; set; }

    // FTPS-Hosts, für die nicht bestandene Zertifikatsprüfungen zugelassen werden.
    static readonly ConcurrentDictionary<string, byte> FtpUntrustedHosts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Öffnet eine Datei im Dateibaum des gekoppelten BMS (bms://-Quellen); setzt die App.</summary>
    public static Func<string, CancellationToken, Task<Stream>>? BmsOpener { get; set; }

    /// <summary>Prüft, ob die Quelle eine http(s)://-Adresse ist.</summary>
    public static bool IsHttp(string location)
        => Uri.TryCreate(location, UriKind.Absolute, out var u)
           && (u.Scheme == "http" || u.Scheme == "https");

    /// <summary>Prüft, ob die Quelle ein ftp://-Pfad ist.</summary>
    public static bool IsFtp(string location)
        => Uri.TryCreate(location, UriKind.Absolute, out var u) && u.Scheme == "ftp";

    /// <summary>
    /// Öffnet eine Datei unter der Quelle: FTP-RETR, HTTP-GET (https) oder Dateisystem.
    /// </summary>
    /// <remarks>
    /// Liefert einen Stream zurück, damit der Aufrufer die Grenze für die Größe selbst
    /// durchsetzt (FeedClient.ReadLimited).
    /// </remarks>
    public static async Task<Stream> OpenReadAsync(
        HttpClient http, string location, string relative, CancellationToken ct)
    {
        // HTTP sources must use https; plain http is recognised here only so it can be rejected
        // with a clear message.
        if (IsHttp(location))
        {
            var u = new Uri(location);
            if (u.Scheme != "https") throw new FeedException("Nur https ist für HTTP-Quellen erlaubt.");
            // The trailing slash makes the location act as a directory, so "catalog.json" resolves
            // beneath it instead of replacing the last segment. ResponseHeadersRead returns before
            // the body is buffered, leaving the size limit to the caller.
            var r = await http.GetAsync(new Uri(new Uri(location.TrimEnd('/') + "/"), relative),
                        HttpCompletionOption.ResponseHeadersRead, ct);
            // An error status releases the response, and with it the connection, before it throws.
            if (!r.IsSuccessStatusCode) r.Dispose();
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadAsStreamAsync(ct);
        }
        if (IsFtp(location)) return await OpenFtpAsync(location, relative, ct);
        if (location.StartsWith("bms://", StringComparison.OrdinalIgnoreCase))
        {
            // As with FTP, the path is handed on as text, so ".." is refused.
            if (relative.Contains("..")) throw new FeedException("Ungültiger Pfad.");
            var opener = BmsOpener ?? throw new FeedException("Keine Verbindung zum BMS eingerichtet.");
            // A BMS failure is handed on as the other remote sources' failures are.
            try { return await opener(location["bms://".Length..].Trim('/') + "/" + relative.TrimStart('/'), ct); }
            catch (Talvitix.Bms.BmsException e) { throw new FeedException(e.Message); }
        }

        // The combined path is normalised and must still start with the normalised location and a
        // separator; otherwise the relative part led outside the source (also into a sibling
        // folder whose name begins with the source's name).
        var full = Path.GetFullPath(Path.Combine(location, relative));
        if (!full.StartsWith(Path.GetFullPath(location + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new FeedException("Ungültiger Pfad.");
        return File.OpenRead(full);
    }

    static async Task<Stream> OpenFtpAsync(string location, string relative, CancellationToken ct)
    {
        // Any ".." in the relative part is refused, because the FTP target URI is built directly
        // from it.
        if (relative.Contains("..")) throw new FeedException("Ungültiger Pfad.");
        var u = new Uri(location);
        var target = new Uri(new Uri(u.GetLeftPart(UriPartial.Authority) + u.AbsolutePath.TrimEnd('/') + "/"), relative);

        var req = (FtpWebRequest)WebRequest.Create(target);
        req.Method = WebRequestMethods.Ftp.DownloadFile;
        req.EnableSsl = true;                 // FTPS
        req.UsePassive = true;

        // Credentials come from the user info in the URL and are percent-decoded. Splitting into
        // at most two parts keeps any ':' inside the password; a user with no ':' gets an empty
        // password.
        if (!string.IsNullOrEmpty(u.UserInfo))
        {
            var parts = u.UserInfo.Split(':', 2);
            req.Credentials = new NetworkCredential(
                Uri.UnescapeDataString(parts[0]),
                parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "");
        }
        // The host is recorded before the callback is installed. The callback then accepts a
        // failing certificate only for a recorded host, and only while the flag is still on.
        if (FtpAllowUntrustedCertificate)
        {
            FtpUntrustedHosts.TryAdd(target.Host, 0);
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, _, _, errors) => errors == SslPolicyErrors.None
                    || (FtpAllowUntrustedCertificate && IsFtpUntrustedHost(sender));
        }

        try
        {
            // WaitAsync lets cancellation end the wait. A WebException becomes a FeedException, so
            // callers only need to catch one type.
            var resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(ct);
            return resp.GetResponseStream();
        }
        catch (WebException ex)
        {
            throw new FeedException("FTP-Fehler: " + ex.Message);
        }
    }

    /// <summary>
    /// The sender may be the TLS stream or the FTP request. Any other sender counts as not listed.
    /// </summary>
    static bool IsFtpUntrustedHost(object sender) => sender switch
    {
        SslStream s => !string.IsNullOrEmpty(s.TargetHostName) && FtpUntrustedHosts.ContainsKey(s.TargetHostName),
        FtpWebRequest r => FtpUntrustedHosts.ContainsKey(r.RequestUri.Host),
        _ => false,
    };
}
