using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>installed.json.</summary>
public sealed class InstallState
{
    /// <summary>
    /// Zero until a feed serial has been stored.
    /// </summary>
    public long LastFeedSerial { get; set; }
    public List<InstalledModule> Modules { get; set; } = new();
}
