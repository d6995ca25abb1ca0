namespace Talvitix.Suite.Core;

/// <summary>Installation, Start oder Rollback eines Moduls schlug fehl.</summary>
public sealed class InstallException(string message) : Exception(message);

/// <summary>Ein Profil ist ungültig oder lässt sich nicht erstellen, öffnen oder anwenden.</summary>
public sealed class ProfileException(string message) : Exception(message);

/// <summary>Die Funktion ist ohne gültige Lizenz gesperrt (LicenseGate).</summary>
public sealed class LicenseRequiredException(string message) : Exception(message);
