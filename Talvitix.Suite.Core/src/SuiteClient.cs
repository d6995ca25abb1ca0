using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>
/// Zugang der Module zum Controller per Named Pipe; Pipe-Name und Token kommen aus der Umgebung.
/// Speichert nichts; jede Anfrage landet im Ereignisprotokoll des Controllers.
/// </summary>
public sealed class SuiteClient
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly string _pipe;
    private readonly string _token;

    private SuiteClient(string pipe, string token) { _pipe = pipe; _token = token; }

    /// <summary>
    /// Returns null when either variable is unset or empty; the module then runs without the
    /// controller.
    /// </summary>
    public static SuiteClient? FromEnvironment()
    {
        string? pipe = Environment.GetEnvironmentVariable("TALVITIX_SUITE_PIPE");
        string? token = Environment.GetEnvironmentVariable("TALVITIX_SUITE_TOKEN");
        if (String.IsNullOrEmpty(pipe) || String.IsNullOrEmpty(token))
            return null; // gestartet ohne Controller Suite - das Modul verwendet seine eigenen Primitive wie bisher
        return new SuiteClient(pipe, token);
    }

    public static SuiteClient Create(string pipe, string token) => new SuiteClient(pipe, token);

    /// <summary>Sendet eine Anfrage als eine JSON-Zeile und liest die Antwort; Fehlerantworten werfen.</summary>
    private async Task<JsonElement> CallAsync(object request, CancellationToken ct)
    {
        // Every call opens a new connection and sends a single request, so no session state is
        // kept.
        await using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000, ct);
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var reader = new StreamReader(pipe, new UTF8Encoding(false));
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions).AsMemory(), ct);

        // Clone keeps the root usable after the JsonDocument is disposed at the end of this
        // statement.
        var resp = JsonDocument.Parse(await reader.ReadLineAsync(ct) ?? throw new IOException("Keine Antwort vom Controller.")).RootElement.Clone();
        // An ok:false response throws with the controller's error text, e.g. for an invalid token
        // or an unknown resource.
        if (!resp.GetProperty("ok").GetBoolean())
            throw new InvalidOperationException(resp.GetProperty("error").GetString());
        return resp;
    }

    /// <summary>
    /// Ressourcen, die dieses Modul verwenden darf; der Controller filtert dabei.
    /// </summary>
    public async Task<IReadOnlyList<SharedResource>> GetResourcesAsync(string? kind = null, CancellationToken ct = default) =>
        JsonSerializer.Deserialize<List<SharedResource>>((await CallAsync(new { cmd = "workspace.list", token = _token, kind }, ct)).GetProperty("resources"), JsonOptions)
        ?? new List<SharedResource>();

    /// <summary>Einstellungen des Controllers fuer dieses Modul; null, wenn keine hinterlegt sind.</summary>
    public async Task<JsonElement?> GetSettingsAsync(CancellationToken ct = default)
    {
        JsonElement resp = await CallAsync(new { cmd = "settings.get", token = _token }, ct);
        JsonElement s = resp.GetProperty("settings");
        // Clone detaches the element from the call's document; a JSON null becomes a C# null.
        return s.ValueKind == JsonValueKind.Null ? null as JsonElement? : s.Clone();
    }

    /// <summary>Eine einzelne Ressource nach Id oder Name.</summary>
    public async Task<SharedResource?> GetResourceAsync(string idOrName, CancellationToken ct = default) =>
        JsonSerializer.Deserialize<SharedResource>((await CallAsync(new { cmd = "workspace.get", token = _token, id = idOrName, name = idOrName }, ct)).GetProperty("resource"), JsonOptions);
}
