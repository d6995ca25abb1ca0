using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>
/// Von Talvitix-Modulen deklarierte, vom Nutzer setzbare Laufzeit-Einstellungen.
/// Sie liegen in appsettings.json im Ablagebaum.
/// </summary>
public static class AppSettingsStore
{
    private static string SettingsFile(SuitePaths p) => Path.Combine(p.Root, "appsettings.json");

    public static void Save(SuitePaths p, Dictionary<string, Dictionary<string, string>> all)
    {
        // Same temp-then-move swap as the policy file, so a crash leaves the old file intact.
        string tmp = SettingsFile(p) + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, ProfileCodec.Json));
        File.Move(tmp, SettingsFile(p), overwrite: true);
    }

    /// <summary>Liefert die gespeicherten Einstellungen einer Modul-ID (null, falls keine).</summary>
    public static IReadOnlyDictionary<string, string>? Get(SuitePaths p, string appId)
    {
        try
        {
            // The file is reread on every call; a malformed file yields null like a missing one.
            var all = File.Exists(SettingsFile(p))
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(SettingsFile(p)), ProfileCodec.Json)
                : null;
            // An unknown module ID returns null, not an empty dictionary.
            return all is not null && all.TryGetValue(appId, out var m) ? m : null;
        }
        catch (JsonException) { return null; }
    }
}
