// Stand-in for the BMS server (not part of these sources): a small in-memory replacement with only the
// endpoints that Talvitix.Bms.BmsClient and Core's BmsLinkStore, BmsServices (+ .Software, .WebAuthn)
// and BmsAssignmentServer call. HTTPS on 127.0.0.1 with a self-signed certificate made at start;
// devices enroll with one-time codes (EnrollmentCode, only the secret's hash is kept) and sign every
// request (RequestSigning: bad signature, stale time or reused nonce → 401). The first enrolled device
// is the administrator (api/v1/admin/…); a device enrolled with a code made for a profile id belongs to
// that profile (its connections, policy, sign-in rule). Sessions return a ticket path only (the
// remote-desktop gateway behind it is not rebuilt); WebAuthn completions are recorded without checks.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Talvitix.Bms;
using ConnectionInfo = Talvitix.Bms.ConnectionInfo;

namespace BmsServer;

/// <summary>A started stand-in: its address, certificate pin and a maker of fresh enrollment codes.</summary>
public sealed class RunningServer(WebApplication app, string url, string fingerprint, Func<string?, string> newCode) : IAsyncDisposable
{
    public string Url => url;
    public string Fingerprint => fingerprint;

    /// <summary>A fresh one-time code; with a profile id, the device enrolled by it belongs to that profile.</summary>
    public string NewCode(string? profileId = null) => newCode(profileId);

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() { await app.StopAsync(); await app.DisposeAsync(); }
}

public static class BmsStandIn
{
    /// <summary>Starts the stand-in on 127.0.0.1 (port 0: a free port).</summary>
    public static async Task<RunningServer> StartAsync(int port = 0, string serverName = "BMS Stand-in")
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + serverName, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Re-imported from PFX so that the TLS stack can use the key on Windows too.
        var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);

        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
        var app = b.Build();
        var state = new State(serverName);
        state.Map(app);
        await app.StartAsync();
        var url = app.Urls.First();
        var fp = Pin.Fingerprint(cert);
        return new RunningServer(app, url, fp, p => state.NewCode(url, fp, p));
    }

    private sealed class Client
    {
        public required string Id, Name, PublicKey;
        public string? Profile;
        public bool Admin;
        public DateTime? Confirmed;
    }

    private sealed record Conn(ConnectionSpec Spec, Assignment Assignment);

    private sealed record Upload(UploadStart Start, MemoryStream Data)
    {
        public int Next;
    }

    private sealed class State(string serverName)
    {
        private const int ChunkSize = 1 << 20;
        private readonly string serverId = "bms-" + Hex(6);
        private readonly SemaphoreSlim one = new(1, 1);
        private readonly Dictionary<string, string?> codes = [];            // secret hash → profile id
        private readonly Dictionary<string, Client> clients = [];
        private readonly Dictionary<string, DateTimeOffset> nonces = [];
        private readonly Dictionary<string, BmsProfile> profiles = [];
        private readonly SortedSet<string> groups = [];
        private readonly Dictionary<string, Conn> conns = [];
        private readonly Dictionary<string, ProfileModules> modules = [];
        private readonly Dictionary<string, (byte[] Data, StoreFile Info)> files = [];
        private readonly Dictionary<string, Upload> uploads = [];
        private readonly List<StoredEvent> events = [];
        private readonly List<(string Client, WebAuthnCredentialInfo Info)> creds = [];
        private int maxUploadMb = 100;

        public string NewCode(string url, string fingerprint, string? profile)
        {
            var c = EnrollmentCode.Create(url, fingerprint);
            one.Wait();
            try { codes[EnrollmentCode.HashSecret(c.Secret)] = profile; }
            finally { one.Release(); }
            return c.Encode();
        }

        public void Map(WebApplication app)
        {
            var api = app.MapGroup("/api/v1").AddEndpointFilter(Guard);

            api.MapPost("/enroll", (HttpContext x) =>
            {
                var r = Body<EnrollRequest>(x);
                if (!codes.Remove(EnrollmentCode.HashSecret(r.Secret ?? ""), out var profile))
                    return Err(401, "invalid-code", "Der Verbindungscode ist ungültig oder schon benutzt.");
                var c = new Client { Id = "c-" + Hex(8), Name = r.ClientName, PublicKey = r.PublicKey, Profile = profile, Admin = clients.Count == 0 };
                clients[c.Id] = c;
                return Ok(new EnrollResponse(c.Id, serverId, serverName));
            });
            api.MapGet("/health", () => Ok(new HealthResponse(serverId, serverName)));
            api.MapGet("/me", (HttpContext x) =>
            {
                var c = Me(x);
                return Ok(new MeResponse(c.Id, c.Name, c.Profile));
            });
            api.MapPost("/events", (HttpContext x) =>
            {
                foreach (var e in Body<EventBatch>(x).Events)
                    events.Add(new StoredEvent(events.Count + 1, e.Time ?? DateTime.UtcNow, Me(x).Id, e.Level, e.Source, e.Message, e.Data));
                return Results.Ok();
            });
            api.MapGet("/policy", (HttpContext x) => Me(x).Profile is { } p && modules.TryGetValue(p, out var m)
                ? Ok(m) : Err(404, "not-found", "Für dieses Gerät ist keine Modulliste hinterlegt."));

            // ---- Profile, Gruppen, Modullisten (Administrator)
            api.MapPut("/admin/profiles/{id}", (string id, HttpContext x) =>
            {
                profiles[id] = Body<BmsProfile>(x) with { Id = id };
                return Results.Ok();
            });
            api.MapGet("/admin/profiles", () => Ok(profiles.Values.OrderBy(p => p.Name).ToList()));
            // Groups are the ones added by name plus those the profiles name.
            api.MapGet("/admin/groups", () => Ok(groups.Union(profiles.Values.SelectMany(p => p.Groups)).Order().ToList()));
            api.MapPut("/admin/groups/{name}", (string name) => { groups.Add(name); return Results.Ok(); });
            api.MapGet("/admin/profile-modules", () => Ok(modules.Values.OrderBy(m => m.Name).ToList()));
            api.MapGet("/admin/profile-modules/{id}", (string id) => modules.TryGetValue(id, out var m)
                ? Ok(m) : Err(404, "not-found", "Für dieses Profil ist keine Modulliste hinterlegt."));
            api.MapPut("/admin/profile-modules/{id}", (string id, HttpContext x) =>
            {
                var r = Body<ProfileModulesSave>(x);
                modules[id] = new ProfileModules(id, r.Name, r.Items);
                return Results.Ok();
            });

            // ---- Verbindungen
            api.MapGet("/admin/connections", () => Ok(conns.OrderBy(k => k.Value.Spec.Name)
                .Select(k => new { Connection = Info(k.Key, k.Value.Spec), k.Value.Assignment }).ToList()));
            api.MapPost("/admin/connections", (HttpContext x) =>
            {
                var spec = Body<ConnectionSpec>(x);
                if (Invalid(spec)) return Err(400, "invalid", "Name, Rechner und Benutzername sind nötig.");
                var id = Hex(6);
                conns[id] = new Conn(spec, new Assignment([], []));
                return Ok(new { Id = id });
            });
            api.MapPut("/admin/connections/{id}", (string id, HttpContext x) =>
            {
                var spec = Body<ConnectionSpec>(x);
                if (!conns.TryGetValue(id, out var old)) return NoConnection();
                if (Invalid(spec)) return Err(400, "invalid", "Name, Rechner und Benutzername sind nötig.");
                // Sent empty (null), password, key and domain stay as they were.
                conns[id] = old with
                {
                    Spec = spec with
                    {
                        Password = spec.Password ?? old.Spec.Password,
                        PrivateKey = spec.PrivateKey ?? old.Spec.PrivateKey,
                        Domain = spec.Domain ?? old.Spec.Domain,
                    },
                };
                return Results.Ok();
            });
            api.MapDelete("/admin/connections/{id}", (string id) => conns.Remove(id) ? Results.Ok() : NoConnection());
            api.MapPut("/admin/connections/{id}/assignment", (string id, HttpContext x) =>
            {
                if (!conns.TryGetValue(id, out var old)) return NoConnection();
                conns[id] = old with { Assignment = Body<Assignment>(x) };
                return Results.Ok();
            });
            api.MapGet("/connections", (HttpContext x) => Ok(conns.Where(k => Assigned(Me(x), k.Value)).OrderBy(k => k.Value.Spec.Name)
                .Select(k => new MyConnection(k.Key, k.Value.Spec.Name, k.Value.Spec.Host, k.Value.Spec.Protocol)).ToList()));
            api.MapPost("/sessions", (HttpContext x) =>
            {
                var c = Me(x);
                var r = Body<SessionRequest>(x);
                if (c.Profile is null)
                    return Err(403, "no-profile", "Dieses Gerät ist keinem Profil zugeordnet.");
                if (!conns.TryGetValue(r.ConnectionId ?? "", out var k) || !Assigned(c, k))
                    return Err(403, "not-assigned", "Diese Verbindung ist dem Gerät nicht zugewiesen.");
                if (Policy(c).Required && !Fresh(c))
                    return Err(403, "auth-required", "Das Profil verlangt eine frische Bestätigung der Anmeldung.");
                return Ok(new SessionTicket("/session/" + Hex(16), DateTime.UtcNow.AddMinutes(1)));
            });

            // ---- Anmelde-Merkmale (WebAuthn ohne Prüfung der Antworten)
            api.MapGet("/auth/status", (HttpContext x) =>
            {
                var c = Me(x);
                return Ok(new AuthStatus(Fresh(c), c.Confirmed, Policy(c), creds.Count(k => k.Client == c.Id)));
            });
            api.MapGet("/webauthn/credentials", (HttpContext x) => Ok(creds.Where(k => k.Client == Me(x).Id).Select(k => k.Info).ToList()));
            api.MapDelete("/webauthn/credentials/{id}", (string id, HttpContext x) =>
                creds.RemoveAll(k => k.Client == Me(x).Id && k.Info.Id == id) > 0
                    ? Results.Ok() : Err(404, "not-found", "Unbekanntes Sicherheitsmerkmal."));
            api.MapPost("/webauthn/register/options", (HttpContext x) => Ok(new WebAuthnOptions(JsonSerializer.Serialize(new
            {
                challenge = Json.B64Url(RandomNumberGenerator.GetBytes(32)),
                rp = new { id = x.Request.Host.Host, name = serverName },
                user = new { id = Json.B64Url(System.Text.Encoding.UTF8.GetBytes(Me(x).Id)), name = Me(x).Name, displayName = Me(x).Name },
                pubKeyCredParams = new[] { new { type = "public-key", alg = -7 }, new { type = "public-key", alg = -257 } },
                timeout = 60000,
                attestation = "none",
            }))));
            api.MapPost("/webauthn/register/complete", (HttpContext x) =>
            {
                var r = Body<WebAuthnRegisterComplete>(x);
                // The credential id is taken from the registration response so assertions can name it.
                if ((JsonNode.Parse(r.ResponseJson ?? "") as JsonObject)?["id"]?.GetValue<string>() is not { Length: > 0 } id)
                    return Err(400, "bad-request", "Die Registrierung ist unvollständig.");
                var info = new WebAuthnCredentialInfo(id, r.Name, r.Attachment ?? "cross-platform", DateTime.UtcNow);
                creds.Add((Me(x).Id, info));
                return Ok(info);
            });
            api.MapPost("/webauthn/assert/options", (HttpContext x) =>
            {
                var mine = creds.Where(k => k.Client == Me(x).Id).Select(k => new { type = "public-key", id = k.Info.Id }).ToList();
                if (mine.Count == 0) return Err(400, "no-credential", "Für dieses Gerät ist noch kein Sicherheitsmerkmal eingerichtet.");
                return Ok(new WebAuthnOptions(JsonSerializer.Serialize(new
                {
                    challenge = Json.B64Url(RandomNumberGenerator.GetBytes(32)),
                    rpId = x.Request.Host.Host,
                    allowCredentials = mine,
                    timeout = 60000,
                    userVerification = "preferred",
                })));
            });
            api.MapPost("/webauthn/assert/complete", (HttpContext x) =>
            {
                if (string.IsNullOrEmpty(Body<WebAuthnAssertComplete>(x).ResponseJson))
                    return Err(400, "bad-request", "Die Bestätigung ist unvollständig.");
                Me(x).Confirmed = DateTime.UtcNow;
                return Results.Ok();
            });

            // ---- Dateibaum
            api.MapGet("/admin/store/settings", () => Ok(new StoreSettings(maxUploadMb)));
            api.MapPut("/admin/store/settings", (HttpContext x) => { maxUploadMb = Body<StoreSettings>(x).MaxUploadMb; return Results.Ok(); });
            api.MapGet("/admin/store/files", () => Ok(files.Values.Select(f => f.Info).OrderBy(f => f.Path).ToList()));
            api.MapDelete("/admin/store/files/{**path}", (string path) => files.Remove(path) ? Results.Ok() : NoFile());
            api.MapPost("/admin/store/uploads", (HttpContext x) =>
            {
                var r = Body<UploadStart>(x);
                if (r.Path is null || r.Path.Contains('\\') || r.Path.Split('/').Any(s => s is "" or "." or ".."))
                    return Err(400, "bad-path", "Ungültiger Pfad im Dateibaum.");
                if (r.Size > (long)maxUploadMb * 1024 * 1024)
                    return Err(413, "too-large", $"Die Datei übersteigt die Upload-Grenze von {maxUploadMb} MB.");
                var id = Hex(8);
                uploads[id] = new Upload(r, new MemoryStream());
                return Ok(new UploadStarted(id, ChunkSize));
            });
            api.MapPut("/admin/store/uploads/{id}/{index:int}", (string id, int index, HttpContext x) =>
            {
                if (!uploads.TryGetValue(id, out var u)) return Err(404, "not-found", "Unbekannter Upload.");
                var chunk = (byte[])x.Items["body"]!;
                if (index != u.Next || chunk.Length > ChunkSize || u.Data.Length + chunk.Length > u.Start.Size)
                    return Err(400, "bad-chunk", "Ungültiges Teilstück.");
                u.Data.Write(chunk);
                u.Next++;
                return Results.Ok();
            });
            api.MapPost("/admin/store/uploads/{id}/complete", (string id) =>
            {
                if (!uploads.Remove(id, out var u)) return Err(404, "not-found", "Unbekannter Upload.");
                var data = u.Data.ToArray();
                var sha = Convert.ToHexStringLower(SHA256.HashData(data));
                if (data.Length != u.Start.Size || sha != u.Start.Sha256?.ToLowerInvariant())
                    return Err(400, "checksum", "Größe oder Prüfsumme der Datei stimmt nicht.");
                files[u.Start.Path] = (data, new StoreFile(u.Start.Path, data.Length, sha, DateTime.UtcNow));
                return Results.Ok();
            });
            api.MapGet("/store/{**path}", (string path) => files.TryGetValue(path, out var f)
                ? Results.Bytes(f.Data, "application/octet-stream") : NoFile());
        }

        /// <summary>
        /// Reads the body, then runs authentication and the handler one request at a time; the
        /// result (e.g. a download) is written after the lock is released.
        /// </summary>
        private async ValueTask<object?> Guard(EndpointFilterInvocationContext f, EndpointFilterDelegate next)
        {
            var x = f.HttpContext;
            using var ms = new MemoryStream();
            await x.Request.Body.CopyToAsync(ms);
            var body = ms.ToArray();
            x.Items["body"] = body;
            await one.WaitAsync();
            try
            {
                var path = x.Request.Path.Value!;
                if (path is not ("/api/v1/enroll" or "/api/v1/health"))
                {
                    if (Authenticate(x, body) is not { } c)
                        return Err(401, "unauthorized", "Anfrage abgelehnt: Gerät unbekannt, Zeit, Nonce oder Signatur ungültig.");
                    if (path.StartsWith("/api/v1/admin/") && !c.Admin)
                        return Err(403, "forbidden", "Nur für den Administrator des BMS.");
                    x.Items["client"] = c;
                }
                return await next(f);
            }
            catch (JsonException) { return Err(400, "bad-request", "Ungültige Anfrage."); }
            finally { one.Release(); }
        }

        private Client? Authenticate(HttpContext x, byte[] body)
        {
            var h = x.Request.Headers;
            if (!clients.TryGetValue(h[RequestSigning.ClientHeader].ToString(), out var c)
                || !long.TryParse(h[RequestSigning.TimeHeader], out var time)) return null;
            var now = DateTimeOffset.UtcNow;
            if (Math.Abs(now.ToUnixTimeSeconds() - time) > RequestSigning.MaxSkew.TotalSeconds) return null;
            foreach (var old in nonces.Where(n => n.Value < now - 2 * RequestSigning.MaxSkew).Select(n => n.Key).ToList())
                nonces.Remove(old);
            var nonce = h[RequestSigning.NonceHeader].ToString();
            var sig = h[RequestSigning.SignatureHeader].ToString();
            // The client signs the path as it wrote it: escaped parts (ids, group names) as sent,
            // others (store paths) as they read decoded.
            string[] forms = [x.Features.Get<IHttpRequestFeature>()!.RawTarget, x.Request.Path.Value + x.Request.QueryString];
            if (nonce.Length == 0 || !forms.Any(p => RequestSigning.Verify(c.PublicKey, RequestSigning.Canonical(x.Request.Method, p, time, nonce, body), sig)))
                return null;
            return nonces.TryAdd(c.Id + " " + nonce, now) ? c : null;
        }

        private static Client Me(HttpContext x) => (Client)x.Items["client"]!;

        private static T Body<T>(HttpContext x) => JsonSerializer.Deserialize<T>((byte[])x.Items["body"]!, Json.Options) ?? throw new JsonException();

        private AuthPolicy Policy(Client c) => c.Profile is { } p && profiles.TryGetValue(p, out var bp) ? bp.Auth : new AuthPolicy();

        /// <summary>A confirmation holds for 5 minutes.</summary>
        private static bool Fresh(Client c) => c.Confirmed > DateTime.UtcNow.AddMinutes(-5);

        /// <summary>Assigned through the device's profile or one of that profile's groups.</summary>
        private bool Assigned(Client c, Conn k) => c.Profile is { } p
            && (k.Assignment.Profiles.Contains(p) || profiles.TryGetValue(p, out var bp) && bp.Groups.Intersect(k.Assignment.Groups).Any());

        private static bool Invalid(ConnectionSpec s) =>
            string.IsNullOrWhiteSpace(s.Name) || string.IsNullOrWhiteSpace(s.Host) || string.IsNullOrWhiteSpace(s.Username);

        private static ConnectionInfo Info(string id, ConnectionSpec s) => new(id, s.Name, s.Host, s.Port, s.Domain, s.Username,
            s.Security, s.IgnoreCert, s.Record, s.DisableCopy, s.DisablePaste, s.EnableDrive, s.Protocol, s.PrivateKey is not null);

        private static IResult Ok(object o) => Results.Json(o, Json.Options);

        private static IResult Err(int status, string code, string message) =>
            Results.Json(new { error = code, message }, Json.Options, statusCode: status);

        private static IResult NoConnection() => Err(404, "not-found", "Unbekannte Verbindung.");

        private static IResult NoFile() => Err(404, "not-found", "Datei nicht gefunden.");

        private static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    }
}
