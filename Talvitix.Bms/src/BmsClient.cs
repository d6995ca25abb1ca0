/*
 * Wraps HTTP access to a server whose TLS certificate is pinned to a fingerprint instead of being
 * checked by the usual rules, and signs requests with a device ECDSA key. EnrollAsync opens an
 * unsigned pinned connection, registers a freshly made public key using the secret from the
 * enrollment code, and returns an identity that holds the private key. Later instances are built
 * from that identity. Every signed call goes through SendAsync, which adds client, time, nonce and
 * signature headers. Wrap turns transport failures into BmsException, and Check does the same for
 * non-success statuses.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Talvitix.Bms;

/// <summary>
/// Status is the HTTP status when Check throws. It stays 0 for unreachable servers, pin mismatches,
/// timeouts and unparseable answers. Code holds the server's "error" field, if it has one.
/// </summary>
public sealed class BmsException(string message, int status = 0) : Exception(message)
{
    public int Status { get; } = status;
    public string? Code { get; init; }
}

/// <summary>
/// Client für den Server einer laufenden Anwendung: Verbindung mit strenger Zertifikat-Prüfung
/// (Pin auf den Fingerabdruck aus dem Verbindungscode) und Anmeldung per Geräteschlüssel
/// (ECDSA P-256, signierte Anfragen).
/// </summary>
public sealed class BmsClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly BmsIdentity? _id;
    /// <summary>
    /// Null on the anonymous instances made by EnrollAsync and HealthAsync, so SendAsync refuses to
    /// run on them.
    /// </summary>
    private readonly ECDsa? _key;

    private BmsClient(string url, string fingerprint, BmsIdentity? id)
    {
        // The callback ignores the policy-errors argument, so acceptance rests only on the
        // certificate fingerprint matching the pin. The expected value is lowercased before a
        // byte-wise comparison. FixedTimeEquals returns false when the lengths differ.
        var handler = new SocketsHttpHandler
        {
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert is not null &&
                    CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(Pin.Fingerprint(cert)),
                        Encoding.ASCII.GetBytes(fingerprint.ToLowerInvariant())),
            },
            ConnectTimeout = TimeSpan.FromSeconds(8),
        };
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(url.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
        _id = id;
        if (id is not null)
        {
            _key = ECDsa.Create();
            // The key's curve comes from the stored PKCS#8 data, not from the Create call.
            _key.ImportPkcs8PrivateKey(Convert.FromBase64String(id.PrivateKeyPkcs8), out _);
        }
    }

    public BmsClient(BmsIdentity id) : this(id.Url, id.Fingerprint, id) { }

    /// <summary>Kopplung per Verbindungscode: Schlüsselpaar erzeugen, Anmeldung mit Code.</summary>
    public static async Task<BmsIdentity> EnrollAsync(string code, string clientName, CancellationToken ct = default)
    {
        var c = EnrollmentCode.Parse(code);
        // Only the SubjectPublicKeyInfo goes to the server. The private key leaves this method
        // solely as the Base64 PKCS#8 string inside the returned identity, and the key object is
        // disposed in finally.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            using var anon = new BmsClient(c.Url, c.Fingerprint, null);
            var req = new EnrollRequest(c.Secret, clientName, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
            // Calls _http directly rather than SendAsync, because there is no identity yet. The
            // request is unsigned and is authorized only by the code's secret.
            using var resp = await Wrap(() => anon._http.PostAsJsonAsync("api/v1/enroll", req, Json.Options, ct));
            await Check(resp, ct);
            var body = await resp.Content.ReadFromJsonAsync<EnrollResponse>(Json.Options, ct)
                       ?? throw new BmsException("Ungültige Antwort des Servers.");
            return new BmsIdentity(c.Url, c.Fingerprint, body.ClientId, body.ServerId, body.ServerName,
                Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
        }
        finally { key.Dispose(); }
    }

    /// <summary>Prüft Pin und Server ohne gespeicherte Kopplung.</summary>
    public static async Task<HealthResponse> HealthAsync(string url, string fingerprint, CancellationToken ct = default)
    {
        // Creates an anonymous pinned connection, so a bad pin or an unreachable server shows up
        // here before any enrollment.
        using var c = new BmsClient(url, fingerprint, null);
        using var resp = await Wrap(() => c._http.GetAsync("api/v1/health", ct));
        await Check(resp, ct);
        return await resp.Content.ReadFromJsonAsync<HealthResponse>(Json.Options, ct)
               ?? throw new BmsException("Ungültige Antwort des Servers.");
    }

    public async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, path, null, ct);
        return await resp.Content.ReadFromJsonAsync<T>(Json.Options, ct)
               ?? throw new BmsException("Ungültige Antwort des Servers.");
    }

    public async Task PostAsync(string path, object body, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Post, path, JsonSerializer.SerializeToUtf8Bytes(body, Json.Options), ct);
    }

    /// <summary>Beliebige Anfrage mit Verbindungs-Signierung; liefert je nach Antwort ein Objekt oder null.</summary>
    public async Task<T?> RequestAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        using var resp = await SendAsync(method, path, body is null ? null : JsonSerializer.SerializeToUtf8Bytes(body, Json.Options), ct);
        // A declared length of zero yields default without parsing. An unknown length (null) is
        // still parsed as JSON.
        return resp.Content.Headers.ContentLength == 0 ? default : await resp.Content.ReadFromJsonAsync<T>(Json.Options, ct);
    }

    public async Task RequestAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        using var _ = await SendAsync(method, path, body is null ? null : JsonSerializer.SerializeToUtf8Bytes(body, Json.Options), ct);
    }

    /// <summary>Fortschrittsfähiger Upload einer Datei in den gemeinsamen Store.</summary>
    public async Task UploadAsync(string storePath, string localFile, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The file is read twice: first to compute the size and SHA-256 announced when the upload
        // starts, then to send chunks of the server-chosen ChunkSize.
        var size = new FileInfo(localFile).Length;
        string sha;
        await using (var hashStream = File.OpenRead(localFile))
            sha = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, ct)).ToLowerInvariant();
        var start = await RequestAsync<UploadStarted>(HttpMethod.Post, "api/v1/admin/store/uploads", new UploadStart(storePath, size, sha), ct)
                    ?? throw new BmsException("Ungültige Antwort des Servers.");
        await using var fs = File.OpenRead(localFile);
        var buf = new byte[start.ChunkSize];
        var done = 0L;
        // Each read becomes one PUT with an increasing index. For a 10 MiB file with a 4 MiB
        // ChunkSize, full reads give indexes 0, 1, 2 of 4, 4 and 2 MiB, with progress 0.4, 0.8 and
        // 1.0. A short read makes a smaller chunk.
        for (var index = 0; ; index++)
        {
            var n = await fs.ReadAsync(buf, ct);
            if (n <= 0) break;
            // ToArray copies the bytes because buf is overwritten by the next read, while the copy
            // is both signed and sent. The response is disposed at once.
            using (await SendAsync(HttpMethod.Put, $"api/v1/admin/store/uploads/{start.UploadId}/{index}", buf.AsSpan(0, n).ToArray(), ct))
            {
                done += n;
                progress?.Report(size == 0 ? 1 : (double)done / size);
            }
        }
        // Runs after the last chunk; an empty file sends no chunks and goes straight to
        // completion.
        await RequestAsync(HttpMethod.Post, $"api/v1/admin/store/uploads/{start.UploadId}/complete", null, ct);
        progress?.Report(1);
    }

    public Task<MeResponse> MeAsync(CancellationToken ct = default) => GetAsync<MeResponse>("api/v1/me", ct);

    /// <summary>Meldet dem Server ausgeführte Aktionen.</summary>
    public Task SendEventsAsync(IEnumerable<EventDto> events, CancellationToken ct = default) =>
        PostAsync("api/v1/events", new EventBatch(events.ToList()), ct);

    /// <summary>Lädt eine Datei aus dem gemeinsamen Store (relativer Pfad).</summary>
    public async Task<byte[]> DownloadAsync(string storePath, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, "api/v1/store/" + storePath.TrimStart('/'), null, ct);
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>Öffnet eine Datei aus dem gemeinsamen Store als Datenstrom, ohne sie ganz zu laden.</summary>
    public async Task<Stream> OpenDownloadAsync(string storePath, CancellationToken ct = default)
    {
        // ResponseHeadersRead lets the body stream instead of being buffered. The response is not
        // disposed here, since the returned stream reads from it.
        var resp = await SendAsync(HttpMethod.Get, "api/v1/store/" + storePath.TrimStart('/'), null, ct,
            HttpCompletionOption.ResponseHeadersRead);
        return await resp.Content.ReadAsStreamAsync(ct);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, byte[]? body, CancellationToken ct,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        if (_id is null || _key is null) throw new InvalidOperationException("Nicht gekoppelt.");
        // The signed path always has exactly one leading slash: "api/v1/me" and "//api/v1/me" both
        // sign "/api/v1/me".
        var rel = path.TrimStart('/');
        var absolutePath = "/" + rel;
        // A missing body is signed as zero bytes, so GET requests still have a defined canonical
        // form.
        body ??= [];
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The Unix-seconds timestamp and the 16-byte random nonce make each signature unique per
        // request.
        var nonce = Json.B64Url(RandomNumberGenerator.GetBytes(16));
        using var req = new HttpRequestMessage(method, rel);
        req.Headers.Add(RequestSigning.ClientHeader, _id.ClientId);
        req.Headers.Add(RequestSigning.TimeHeader, ts.ToString());
        req.Headers.Add(RequestSigning.NonceHeader, nonce);
        req.Headers.Add(RequestSigning.SignatureHeader,
            RequestSigning.Sign(_key, RequestSigning.Canonical(method.Method, absolutePath, ts, nonce, body)));
        // Content is attached only for a non-empty body, so a POST without a body sends no
        // Content-Type.
        if (body.Length > 0)
            req.Content = new ByteArrayContent(body) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
        var resp = await Wrap(() => _http.SendAsync(req, completion, ct));
        // On success the caller owns and disposes the response. On failure it is disposed here,
        // because no one else gets it.
        try
        {
            await Check(resp, ct);
        }
        catch
        {
            resp.Dispose();
            throw;
        }
        return resp;
    }

    private static async Task<HttpResponseMessage> Wrap(Func<Task<HttpResponseMessage>> f)
    {
        try { return await f(); }
        catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
        {
            throw new BmsException("Das Zertifikat des Servers passt nicht zum Verbindungscode. Verbindung abgebrochen.");
        }
        catch (HttpRequestException ex) { throw new BmsException("Server nicht erreichbar: " + ex.Message); }
        // Only the client's own timeout is a server failure; a cancellation by the caller stays one.
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException) { throw new BmsException("Zeitüberschreitung: der Server antwortet nicht."); }
    }

    /// <summary>
    /// The message is chosen by status, but a server "message" string replaces it. For example, a
    /// 401 with {"error":"revoked"} gives the unauthorized text, Code "revoked" and Status 401.
    /// </summary>
    private static async Task Check(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        var msg = resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Nicht berechtigt (Code ungültig, abgelaufen, schon benutzt oder Gerät gesperrt).",
            HttpStatusCode.TooManyRequests => "Zu viele Fehlversuche. Bitte später erneut versuchen.",
            _ => $"Der Server meldet Fehler {(int)resp.StatusCode}.",
        };
        string? code = null;
        var body = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            // A body that is not JSON, or not an object, leaves code and detail null instead of
            // failing.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e))
                code = e.GetString();
        }
        catch (JsonException) { }
        string? detail = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("message", out var e))
                detail = e.GetString();
        }
        catch (JsonException) { }
        throw new BmsException(detail ?? msg, (int)resp.StatusCode) { Code = code };
    }

    public void Dispose()
    {
        _http.Dispose();
        _key?.Dispose();
    }
}
