namespace Talvitix.Suite.Core;

/// <summary>
/// Zentrale Pfadlogik der Suite.
/// Pro Benutzer wird nie unter Programme installiert – das setzt Administratorrechte voraus.
/// </summary>
public sealed class SuitePaths
{
    public string Root { get; }

    public ControllerRole Role { get; }

    public string ModulesDir => Path.Combine(Root, "modules");
    public string TempDir => Path.Combine(Root, "tmp");
    public string StateFile => Path.Combine(Root, "state.json");
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string LicenseFile => Path.Combine(Root, "license.txt");
    /// <summary>Beim EDV-Controller am Gerät zwischengespeicherte Symbole aus den Software-Katalogen.</summary>
    public string IconsDir => Path.Combine(Root, "icons");

    public string MachineRoot { get; }
    public string PendingProfile => Path.Combine(MachineRoot, "pending.inzprofile");
    public string PendingMeta => Path.Combine(MachineRoot, "pending.json");

    /// <param name="root">Der Suite-Ordner dieses Benutzers. Vorgabe: Umgebungsvariable oder das eigene Profil.</param>
    /// <param name="role">Über wen die Rolle prüft. Vorgabe: der aktuelle Benutzer.</param>
    /// <param name="machineRoot">
    /// Geräteweiter Ordner für einen ausstehenden Auftrag des EDV-Controllers.
    /// Vorgabe: Umgebungsvariable oder der gemeinsame Anwendungsdatenordner.
    /// </param>
    public SuitePaths(string? root = null, ControllerRole? role = null, string? machineRoot = null)
    {
        Role = role ?? new ControllerRole();
        // The explicit argument wins over the environment variable, which wins over the per-user
        // default.
        Root = root
            ?? Environment.GetEnvironmentVariable("TALVITIX_SUITE_ROOT")
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TALVITIX", "Suite");
        // The machine-wide folder is not created here, unlike Root; callers that write there must
        // create it themselves.
        MachineRoot = machineRoot
            ?? Environment.GetEnvironmentVariable("TALVITIX_SUITE_MACHINE_ROOT")
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TALVITIX", "Suite");
        Directory.CreateDirectory(Root);
    }

    public string ModuleVersionDir(string id, string version) => Path.Combine(ModulesDir, id, version);
}
