namespace Talvitix.Bms;

using System.Collections.Generic;

/// <summary>Modulauswahl eines Berechtigungsprofils.</summary>
public sealed record ProfileModules(string ProfileId, string Name, List<ModuleItem> Items);

/// <summary>Speicherung der Modulauswahl eines Berechtigungsprofils.</summary>
public sealed record ProfileModulesSave(string Name, List<ModuleItem> Items);
