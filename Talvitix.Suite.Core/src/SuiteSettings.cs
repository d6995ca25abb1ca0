using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talvitix.Suite.Core;

/// <summary>settings.json.</summary>
public sealed class SuiteSettings
{
    /// <summary>
    /// Empty by default, meaning no feed location is set.
    /// </summary>
    public string FeedLocation { get; set; } = "";
    /// <summary>Nur ausnahmsweise: Zertifikatsprüfung beim FTPS-Abruf abschalten.</summary>
    public bool   FtpAllowUntrustedCertificate { get; set; }
}
