namespace Talvitix.Suite.Core;

/// <summary>Zustand eines Moduls auf der Arbeitsstation.</summary>
public enum ModuleStatus
{
    /// <summary>
    /// Values are numbered implicitly from zero, so inserting or reordering members shifts any
    /// stored numeric value.
    /// </summary>
    NotInstalled,      // nicht vorhanden → Installieren
    Installed,         // vorhanden → Starten
    UpdateAvailable,   // neue Version → Update
    Running,           // läuft gerade
}

public enum ModuleMode { NotAssigned, Optional, Required }
public enum SoftwareState { NotInstalled, Installed, UpdateAvailable }

public enum CatalogTrust { Unsigned, Signed }
public enum SignatureStatus { Unsigned, Valid, Invalid }
public enum StepStatus { Ok, Skipped, Warning, Failed }
public enum ApplyScope { All, MachineOnly, UserOnly }

/// <summary>Ressourcenart.</summary>
public enum ResourceKind { Database, Siem, FileShare, Directory, Mail, Api }
public enum RoleKind { Admin, User }
