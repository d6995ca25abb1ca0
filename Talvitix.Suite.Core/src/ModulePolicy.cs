using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>
/// Lokal gespeicherte Modulzuweisung (policy.json). Fehlt sie, ist nichts geregelt.
/// </summary>
public sealed class ModulePolicy(SuitePaths paths)
{
    /// <summary>Gespeicherte Zuweisung. Nur bei einem Plus-Profil vorhanden.</summary>
    public sealed record Stored(
        string ProfileUid, string CustomerNo, string CustomerName,
        DateTimeOffset FetchedAt, List<ModuleAssignment> Items);

    private string PolicyFile => Path.Combine(paths.Root, "policy.json");

    /// <summary>Schlüssel einer Eigen-App: "app:" + AppId.</summary>
    public static string AppKey(string appId) => "app:" + appId;

    public Stored? Load()
    {
        // A corrupt file counts as absent, which makes the policy inactive and every module
        // allowed; other IO errors still throw.
        try { return File.Exists(PolicyFile) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(PolicyFile), ProfileCodec.Json) : null; }
        catch (JsonException) { return null; }
    }

    public void Save(Stored s)
    {
        // Writing to a temp file and then moving it over keeps readers from ever seeing a
        // half-written policy.
        string tmp = PolicyFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, ProfileCodec.Json));
        File.Move(tmp, PolicyFile, overwrite: true);
    }

    /// <summary>
    /// Vorhanden = Plus-Profil geladen → die Listen sind maßgeblich. Abwesend = nichts geregelt.
    /// Das trennt "kein Manifest" sauber von einem "leeren Manifest".
    /// </summary>
    public bool Active => Load() is not null;

    /// <summary>
    /// Zuweisung eines Schlüssels. NotAssigned, wenn das Modul im Manifest fehlt.
    /// </summary>
    public ModuleMode ModeOf(string key)
    {
        var s = Load();
        // Without a stored policy, every key counts as optional, never as not assigned.
        if (s is null) return ModuleMode.Optional;                       // kein Plus-Profil → nicht geregelt
        // Only the first item with a matching key counts; FromProfile produces unique keys.
        var item = s.Items.FirstOrDefault(i => i.Key == key);
        if (item is null) return ModuleMode.NotAssigned;                  // aus Manifest gefallen
        // Any mode other than "required" maps to Optional.
        return item.Mode == "required" ? ModuleMode.Required : ModuleMode.Optional;
    }

    /// <summary>True, solange nichts verboten ist. Optionale Module stehen zunächst offen.</summary>
    public bool Allowed(string key) => !Active || ModeOf(key) != ModuleMode.NotAssigned;

    /// <summary>
    /// Returns an empty list when no policy is stored.
    /// </summary>
    public IReadOnlyList<string> RequiredKeys()
        => Load()?.Items.Where(i => i.Mode == "required").Select(i => i.Key).ToList() ?? new();

    /// <summary>Zerlegt ein Profil in Zuweisungen.</summary>
    public static List<ModuleAssignment> FromProfile(ProfileData d)
        => d.Modules.Select(m => new ModuleAssignment(m.Id, "required"))
            .Concat(d.CustomApps.Select(a => new ModuleAssignment(AppKey(a.AppId), "required")))
            .Concat(d.OptionalModules.Select(m => new ModuleAssignment(m, "optional")))
            .Concat(d.OptionalApps.Select(a => new ModuleAssignment(AppKey(a.AppId), "optional")))
            .GroupBy(i => i.Key)
            .Select(g => g.OrderByDescending(i => i.Mode == "required").First())   // required schlägt optional
            .ToList();
}
