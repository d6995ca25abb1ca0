/*
 * Stores two objects as JSON files at paths taken from SuitePaths, using typed load and save
 * wrappers over two generic helpers. Loading returns a fresh default instance when the file is
 * missing, contains JSON null, or cannot be parsed, so callers never get null. Saving writes a
 * temporary sibling file first and then moves it over the target.
 */
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>Liest und schreibt state.json und settings.json.</summary>
public sealed class JsonStore
{
    private readonly SuitePaths _paths;
    public JsonStore(SuitePaths paths) => _paths = paths;

    public InstallState LoadState() => Load<InstallState>(_paths.StateFile);
    public void SaveState(InstallState s) => Save(_paths.StateFile, s);
    public SuiteSettings LoadSettings() => Load<SuiteSettings>(_paths.SettingsFile);
    public void SaveSettings(SuiteSettings s) => Save(_paths.SettingsFile, s);

    /// <summary>
    /// Only JsonException is caught, so I/O errors such as a locked or unreadable file still reach
    /// the caller.
    /// </summary>
    private static T Load<T>(string file) where T : new()
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json.Options) ?? new T()
                : new T();
        }
        catch (JsonException) { return new T(); }
    }

    private static void Save<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json.Options));
        File.Move(tmp, file, overwrite: true);   // atomar
    }
}
