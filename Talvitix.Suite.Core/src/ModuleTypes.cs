using System.Text.Json.Serialization;

namespace Talvitix.Suite.Core;

/// <summary>Startregel eines Moduls.</summary>
public sealed class ModuleEntry
{
    public string       Exe  { get; set; } = "";
    public List<string> Args { get; set; } = new();
}

/// <summary>Abhängigkeit eines Moduls von einem anderen.</summary>
public sealed class ModuleDependency
{
    public string Id         { get; set; } = "";
    /// <summary>
    /// Defaults to "0.0.0", so a missing minimum accepts any version.
    /// </summary>
    public string MinVersion { get; set; } = "0.0.0";
}
