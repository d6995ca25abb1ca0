namespace Talvitix.Suite.Core;

/// <summary>
/// Einstellungen je Modul als JSON (module-settings/&lt;id&gt;.json im Ablagebaum); der Broker reicht
/// sie auf "settings.get" an das Modul weiter.
/// </summary>
public sealed class ModuleSettingsStore(SuitePaths paths)
{
    private string Dir => Path.Combine(paths.Root, "module-settings");

    private string SettingsFile(string id) => Ids.IsValidModuleId(id)
        ? Path.Combine(Dir, id + ".json")
        : throw new ArgumentException($"Ungültige Modul-ID: '{id}'.");

    public IReadOnlyList<string> ModuleIds() => Directory.Exists(Dir)
        ? Directory.GetFiles(Dir, "*.json").Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .Where(Ids.IsValidModuleId).Order().ToList()
        : new List<string>();

    /// <summary>Das gespeicherte JSON oder null, falls keines.</summary>
    public string? Get(string id) => File.Exists(SettingsFile(id)) ? File.ReadAllText(SettingsFile(id)) : null;

    public void Save(string id, string json)
    {
        var file = SettingsFile(id);
        Directory.CreateDirectory(Dir);
        // Same temp-then-move swap as the other stores, so a crash leaves the old file intact.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, file, overwrite: true);
    }
}
