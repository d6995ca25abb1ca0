namespace Talvitix.Suite.Core;

/// <summary>
/// Geprüfte Installationsabsicht.
/// </summary>
/// <param name="CatalogTrust">
/// Wie die Katalog-Metadaten authentifiziert sind. <see cref="Signature"/>
/// beschreibt nur die Programmdatei selbst; dieses Feld sagt, wem man die
/// Entscheidung dazu glaubt.
/// </param>
public sealed record InstallPlan(SoftwareApp App, SoftwareStore Store,
    CatalogTrust CatalogTrust, string WorkDir, string MainFile,
    string Executable, string Arguments, SignatureInfo Signature);
