using System.Net.Http;
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>
/// Eine Softwarequelle, die der Benutzer dem Controller manuell und mit einem
/// frei wählbaren Namen zugefügt hat.
/// </summary>
/// <remarks>
/// Softwarestores transportieren Programme, keine Programmquellen. Sie nutzen
/// dieselben Orte wie Appsources (https://, ftp://, Dateisystempfad).
/// </remarks>
public sealed class SoftwareStore
{
    /// <summary>Stabiler Schlüssel; wird vom Controller vergeben, nicht ausgesucht.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Anzeigename, frei wählbar.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Adresse des Stores: Dateisystempfad, http(s):// oder ftp:// — dieselben
    /// Wege wie bei Appsources.
    /// <para/>
    /// Zeigt auf das Verzeichnis, das catalog.json enthält.
    /// </summary>
    public string Location { get; set; } = "";
    /// <summary>
    /// Öffentlicher Schlüssel (Base64) — optional.
    /// <para/>
    /// Ist er nicht hinterlegt, gilt der Katalog als unsigniert. Ist er
    /// hinterlegt, muss catalog.json.sig den Katalog gegen diesen Schlüssel
    /// bestätigen, sonst wird der Katalog abgewiesen.
    /// </summary>
    public string? PublicKey { get; set; }
    /// <summary>Ob der Store verwendet wird.</summary>
    public bool Enabled { get; set; } = true;
}
