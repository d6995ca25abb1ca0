/*
 * Checks whether a workspace resource is reachable and returns the outcome as a TestResult with a
 * German message. The resource type picks the check: a file-existence test for sqlite, a directory
 * test for smb, name resolution for syslog-udp, an HTTP GET where the catalog marks the type as
 * URL-based, and otherwise a TCP connect. Timeouts, cancellation, and socket, HTTP, IO and access
 * errors are caught and turned into failed results.
 */
namespace Talvitix.Suite.Core;

public static class ResourceTester
{
    /// <summary>
    /// Bounds the share test, the TCP connect and the HttpClient; the sqlite and DNS checks have no
    /// such limit.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);

    public static async Task<TestResult> TestAsync(WorkspaceResource r, HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        ResourceType def = ResourceCatalog.Get(r.Type);
        Uri? uri = null;
        try
        {
            if (r.Type == "sqlite")
            {
                return File.Exists(r.Path ?? "")
                    ? new TestResult(true, "Datei gefunden.")
                    : new TestResult(false, "Datei nicht gefunden.");
            }
            if (r.Type == "smb")
            {
                string p = r.Path ?? "";
                if (string.IsNullOrWhiteSpace(p)) return new TestResult(false, "Kein Pfad angegeben.");
                // Directory.Exists can block on a network path, so it runs on the thread pool;
                // WaitAsync throws TimeoutException after six seconds, but the background test
                // keeps running.
                bool ok = await Task.Run(() => Directory.Exists(p), ct).WaitAsync(Timeout, ct);
                return ok ? new TestResult(true, "Freigabe erreichbar.") : new TestResult(false, "Freigabe nicht erreichbar oder kein Zugriff.");
            }
            if (r.Type == "syslog-udp")
            {
                // UDP-Senke ist zustandslos – Erreichbarkeit nur als Name-Auflösung prüfbar.
                if (string.IsNullOrWhiteSpace(r.Host)) return new TestResult(false, "Kein Server angegeben.");
                var addrs = await System.Net.Dns.GetHostAddressesAsync(r.Host, ct);
                return addrs.Length > 0 ? new TestResult(true, $"Name aufgelöst ({addrs[0]}). UDP-Empfang kann nicht geprüft werden.") : new TestResult(false, "Name nicht aufgelöst.");
            }
            // If the type is not URL-based, or the built address is not absolute http/https (for
            // example an empty string), control falls through to the TCP check.
            bool isUrl = def.Url && Uri.TryCreate(UrlOf(r, def), UriKind.Absolute, out uri)
                         && (uri.Scheme == "http" || uri.Scheme == "https");
            if (isUrl)
            {
                using var http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = Timeout };
                using var rsp = await http.GetAsync(uri!, HttpCompletionOption.ResponseHeadersRead, ct);
                // Any status code counts as reachable, even 500, because only the arrival of the
                // headers is checked.
                return new TestResult(true, $"Server antwortet (HTTP {(int)rsp.StatusCode}).");
            }
            // Sonst: Host:Port TCP-Erreichbarkeit.
            if (string.IsNullOrWhiteSpace(r.Host)) return new TestResult(false, "Kein Server angegeben.");
            if (r.Port <= 0) return new TestResult(false, "Kein Port angegeben.");
            using var tcp = new System.Net.Sockets.TcpClient();
            // ConnectAsync returns a ValueTask, so AsTask is needed before WaitAsync can apply the
            // timeout.
            await tcp.ConnectAsync(r.Host, r.Port, ct).AsTask().WaitAsync(Timeout, ct);
            return new TestResult(true, $"{r.Host}:{r.Port} erreichbar.");
        }
        // HttpClient reports its own timeout as a cancellation with a TimeoutException inside.
        catch (Exception e) when (e is TimeoutException or TaskCanceledException { InnerException: TimeoutException })
        {
            // This handler must come before the OperationCanceledException handler, because
            // TaskCanceledException derives from it; otherwise timeouts would be reported as
            // "Abgebrochen".
            return new TestResult(false, "Zeitüberschreitung: keine Antwort.");
        }
        catch (OperationCanceledException)
        {
            return new TestResult(false, "Abgebrochen.");
        }
        catch (System.Net.Sockets.SocketException e)
        {
            return new TestResult(false, "Nicht erreichbar: " + e.Message);
        }
        catch (HttpRequestException e)
        {
            // The inner exception usually holds the concrete cause, so it is preferred over the
            // outer message.
            return new TestResult(false, "Nicht erreichbar: " + (e.InnerException?.Message ?? e.Message));
        }
        catch (IOException e)
        {
            return new TestResult(false, e.Message);
        }
        catch (UnauthorizedAccessException)
        {
            return new TestResult(false, "Kein Zugriff.");
        }
    }

    // Basis-URL aus der Ressource zusammensetzen.
    private static string UrlOf(WorkspaceResource r, ResourceType t)
    {
        // An explicit Url wins over host and port.
        if (!string.IsNullOrWhiteSpace(r.Url)) return r.Url!;
        string scheme = r.UseTls ? "https" : "http";
        if (!string.IsNullOrWhiteSpace(r.Host))
            return $"{scheme}://{r.Host}{(r.Port > 0 ? ":" + r.Port : "")}/";
        return "";
    }
}
