/*
 * Serves a line-based JSON request and response protocol over a per-user named pipe, answering
 * modules that present a token issued by Register. Start launches a single accept loop that
 * creates a new server instance for each client and hands it to HandleAsync on its own task.
 * HandleAsync reads length-capped lines, passes each one to the synchronous Process, and writes
 * one reply line. Process maps the token to a module id, then dispatches on cmd to workspace or
 * settings lookups scoped to that module. Dispose cancels the loop and every session and forgets
 * all tokens.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>
/// Broker des Controllers: Module fragen ueber eine Named Pipe des aktuellen Benutzers mit ihrem
/// Token die fuer sie freigegebenen Ressourcen und Einstellungen ab. Unbekannte Befehle erhalten
/// eine Fehlerantwort; jeder Zugriff landet im Ereignisprotokoll.
/// </summary>
public sealed class SuiteBroker : IDisposable
{
    /// <summary>
    /// The protocol version reported in the hello reply.
    /// </summary>
    public const int Protocol = 1;
    /// <summary>
    /// Counted in characters, not bytes.
    /// </summary>
    private const int MaxLine = 64 * 1024;

    private readonly SuitePaths _paths;
    private readonly WorkspaceStore _workspace;
    private readonly ModuleSettingsStore? _settings;
    /// <summary>
    /// Non-null while the broker is running; reads and writes happen under _lock.
    /// </summary>
    private CancellationTokenSource? _cts;

    public string PipeName { get; }

    /// <summary>Token -> Modul-Id.</summary>
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly object _lock = new();
    private readonly object _auditLock = new();

    public SuiteBroker(SuitePaths paths, WorkspaceStore workspace, string? pipeName = null, ModuleSettingsStore? settings = null)
    {
        _paths = paths;
        _workspace = workspace;
        _settings = settings;
        // By default the name is the first 16 lowercase hex characters of the SHA-256 of the
        // Windows user SID. On other systems, or when there is no SID, the user name is hashed
        // instead.
        PipeName = pipeName ?? "talvitix-suite-" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes((OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : null) ?? Environment.UserName)))[..16].ToLowerInvariant();
    }

    public string Register(string moduleId)
    {
        // 32 random bytes give 44 Base64 characters with one '=' of padding; trimming it and
        // switching to the URL-safe alphabet leaves a 43-character token.
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Each call adds a new token, so one module can hold several valid tokens at once.
        _tokens[token] = moduleId;
        return token;
    }

    public void Unregister(string token) => _tokens.TryRemove(token, out _);

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while running does nothing; after Dispose sets _cts to null, Start
            // can launch a new loop.
            if (_cts is not null) return;
            _cts = new CancellationTokenSource();
            // The token is taken here: Dispose may null _cts before the task runs.
            var token = _cts.Token;
            Task.Run(() => AcceptLoopAsync(token));
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Every client gets its own server instance; the maximum instance count lets
                // several sessions run at once, and CurrentUserOnly limits clients to the same
                // user account.
                pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);
                var connected = pipe;
                // Clearing pipe passes ownership to the handler, so the catch blocks below cannot
                // dispose a stream that HandleAsync is still using.
                pipe = null;
                // The task is not awaited, so the loop returns at once to waiting for the next
                // client.
                _ = Task.Run(() => HandleAsync(connected, ct), ct);
            }
            catch (OperationCanceledException) { pipe?.Dispose(); break; }
            catch (IOException)
            {
                pipe?.Dispose();
                // The 200 ms pause stops a tight loop on repeated pipe errors; the ContinueWith
                // swallows cancellation, so the while condition ends the loop instead.
                await Task.Delay(200, ct).ContinueWith(_ => { }); // kurz warten, Abbruch dabei nicht werfen
            }
        }
    }

    private async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        using (pipe)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The limit applies to the whole connection, not to each request; once it expires,
                // the cancellation is caught below and the using block closes the pipe.
                cts.CancelAfter(TimeSpan.FromMinutes(5)); // 5-Minuten-Sitzungstimeout
                // leaveOpen ties the pipe's lifetime to the using block rather than to the reader
                // and writer.
                var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };

                while (pipe.IsConnected && !cts.IsCancellationRequested)
                {
                    string? line = await ReadLineLimitedAsync(reader, cts.Token);
                    if (line is null) return;
                    // close is true for an invalid token or malformed JSON, so the session ends
                    // after that error reply.
                    var (response, close) = Process(line);
                    await writer.WriteLineAsync(response.AsMemory(), cts.Token);
                    if (close) return;
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    /// <summary>Harte Zeilenobergrenze gegen Speicherueberlauf durch ueberlange Anfragen.</summary>
    private static async Task<string?> ReadLineLimitedAsync(StreamReader r, CancellationToken ct)
    {
        var sb = new StringBuilder();
        char[] b = new char[1];
        // Reading one character at a time lets the cap be checked before the buffer grows any
        // further.
        while (await r.ReadAsync(b.AsMemory(), ct) > 0)
        {
            if (b[0] == '\n') return sb.ToString().TrimEnd('\r');
            // Register never issues an empty token, so Process rejects this request and closes the
            // connection, and the rest of the oversized line is never read.
            if (sb.Length >= MaxLine) return "{\"cmd\":\"\",\"token\":\"\"}"; // wird als ungueltiges Token abgewiesen
            sb.Append(b[0]);
        }
        // At end of stream, a final line without a newline is still returned; null means nothing
        // was read.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // Synchron - so bleibt der Broker ohne Pipe testbar.
    internal (string Response, bool CloseConnection) Process(string line)
    {
        try
        {
            // Malformed JSON raises JsonException, which the catch at the end turns into an error
            // reply that also closes the connection.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            string? cmd = Str(root, "cmd");
            string? token = Str(root, "token");

            // The module is logged as "?" because no module is known for a missing, non-string or
            // unregistered token.
            if (token is null || !_tokens.TryGetValue(token, out string? moduleId))
            {
                Audit("?", cmd ?? "?", "abgelehnt: Token ungültig");
                return (Err("Token ungültig oder abgelaufen."), CloseConnection: true);
            }

            switch (cmd)
            {
                case "hello":
                    // hello and unknown commands are the only requests that write no audit entry.
                    return (Json(new { ok = true, module = moduleId, protocol = Protocol }), false);

                case "workspace.list":
                    {
                        string? kind = Str(root, "kind");
                        // A null kind returns every resource for the module; otherwise the kind
                        // must match, ignoring case.
                        var found = _workspace.ResourcesFor(moduleId).Where(r => kind is null || r.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)).ToList();
                        Audit(moduleId, cmd, found.Count == 0 ? "keine" : string.Join(", ", found.Select(r => r.Name)));
                        return (Json(new { ok = true, resources = found }), false);
                    }

                case "workspace.get":
                    {
                        string? id = Str(root, "id");
                        string? name = Str(root, "name");
                        // The id must match exactly, while the name is compared ignoring case in
                        // the current culture; the first resource matching either one wins.
                        SharedResource? resource = _workspace.ResourcesFor(moduleId).FirstOrDefault(r =>
                            (id is not null && r.Id == id)
                            || (name is not null && r.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)));
                        Audit(moduleId, cmd, resource?.Name ?? "nicht bereitgestellt (" + (id ?? name) + ")");
                        return (resource is null
                            ? Err("Verbindung nicht gefunden oder nicht für dieses Modul bereitgestellt.")
                            : Json(new { ok = true, resource }), false);
                    }

                case "settings.get":
                    {
                        // Without a settings store, every module gets settings: null.
                        string? json = _settings?.Get(moduleId);
                        Audit(moduleId, cmd, json is null ? "keine Einstellungen" : "Einstellungen abgerufen");
                        return (json is null
                            ? Json(new { ok = true, settings = (object?)null })
                            : $"{{\"ok\":true,\"settings\":{json.ReplaceLineEndings("")}}}", false);
                    }
                default:
                    return (Err("Unbekannter Befehl."), false);
            }
        }
        catch (JsonException) { return (Err("Ungültige Anfrage."), true); }
    }

    private void Audit(string module, string cmd, string detail)
    {
        try
        {
            // DateTimeOffset.Now records local time together with its UTC offset.
            string entry = JsonSerializer.Serialize(new { at = DateTimeOffset.Now, module, cmd, detail }, JsonOptions);
            // The lock stops appends from concurrent session tasks from interleaving.
            lock (_auditLock)
                File.AppendAllText(Path.Combine(_paths.Root, "audit.log"), entry + Environment.NewLine);
        }
        catch (IOException) { /* Protokollfehler darf einen Zugriff nicht verhindern */ }
    }

    public void Dispose()
    {
        // Cancelling stops the accept loop and, through the linked sources, every open session.
        lock (_lock) { _cts?.Cancel(); _cts = null; }
        // Once cleared, any further request on a still-open connection fails the token check.
        _tokens.Clear();
    }

    /// <summary>
    /// Returns null for a non-object root, a missing property or a non-string value, so {"id":5}
    /// gives a null id.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static string Json(object o) => JsonSerializer.Serialize(o, JsonOptions);
    /// <summary>
    /// Every error reply has the form {"ok":false,"error":message}.
    /// </summary>
    private static string Err(string m) => Json(new { ok = false, error = m });
}
