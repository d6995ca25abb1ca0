/*
 * Downloads the update feed and its detached signature file through RemoteSource, caps the size of
 * both, verifies the signature over the raw feed bytes, and only then parses and checks the feed.
 * LoadAsync calls ReadAsync once per file. ReadAsync opens the stream and hands it to ReadLimited,
 * which enforces the byte cap. Problems surface as FeedException, or as SignatureException from
 * the verifier. The caller passes the last serial it saw, so an older feed is refused.
 */
using System.Net.Http;
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>
/// Lädt den Update-Feed (feed.json + feed.json.sig) aus einer Quelle und verifiziert
/// die Signatur. Eine noch so kleine Abweichung am Feed schlägt fehl – der signierte
/// Text wird genau so geprüft wie er vom Signer erzeugt wurde.
/// </summary>
public sealed class FeedClient(SignatureVerifier verifier, HttpClient http)
{
    /// <summary>
    /// 2L &lt;&lt; 20 is 2,097,152 bytes (2 MiB).
    /// </summary>
    public const long MaxFeedBytes = 2L << 20;

    public async Task<Feed> LoadAsync(string location, long lastSerial, CancellationToken ct = default)
    {
        // Erst die Größe begrenzt lesen – nichts wird geparst, bevor die Signatur steht
        byte[] feedBytes = await ReadAsync(location, "feed.json", MaxFeedBytes, ct);
        byte[] sig = await ReadAsync(location, "feed.json.sig", 65536, ct); // Größe deckeln

        SignatureFile sigFile;
        try { sigFile = JsonSerializer.Deserialize<SignatureFile>(sig, Json.Options) ?? throw new FeedException("Signaturdatei leer."); }
        catch (JsonException) { throw new FeedException("Signaturdatei ist kein gültiges JSON."); }

        // The exact downloaded bytes are verified before any parsing, so re-serialising or
        // normalising the feed text would make verification fail.
        verifier.Verify(feedBytes, sigFile); // wirft SignatureException

        Feed feed;
        try { feed = JsonSerializer.Deserialize<Feed>(feedBytes, Json.Options) ?? throw new FeedException("Feed leer."); }
        catch (JsonException) { throw new FeedException("Feed ist kein gültiges JSON."); }

        if (feed.Schema != 1) throw new FeedException($"Feed-Schema {feed.Schema} wird nicht unterstützt.");
        // A feed with the same serial as the last one is still accepted; only a strictly smaller
        // serial is refused.
        if (feed.Serial < lastSerial)
            throw new FeedException("Feed ist älter als der zuletzt gesehene (Rollback-Schutz).");

        foreach (FeedModule m in feed.Modules)
        {
            if (!Ids.IsValidModuleId(m.Id)) throw new FeedException("Ungültige Modul-ID im Feed: '" + m.Id + "'.");
            if (!Version.TryParse(m.Version, out _)) throw new FeedException("Ungültige Version für " + m.Id + ".");
            // Package sizes must lie between 1 and 524,288,000 bytes (500 MiB).
            if (m.Size is <= 0 or > 524_288_000L) throw new FeedException("Ungültige Paketgröße für " + m.Id + ".");
            // Only the length of the hash text is checked here.
            if (m.Sha256.Length != 64) throw new FeedException("Ungültiger Hash für " + m.Id + ".");
            // A missing IconSha256 also rejects the icon, because null?.Length compares unequal to
            // 64.
            if (m.Icon is not null && (m.Icon.Contains("..") || Path.IsPathRooted(m.Icon) || m.IconSha256?.Length != 64 || !m.Icon.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
                throw new FeedException("Ungültiges Icon für " + m.Id + ".");
        }

        return feed;
    }

    public async Task<byte[]> ReadAsync(string location, string relative, long max, CancellationToken ct)
    {
        await using Stream s = await RemoteSource.OpenReadAsync(http, location, relative, ct);
        return await ReadLimited(s, max, ct);
    }

    public static async Task<byte[]> ReadLimited(Stream s, long max, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        byte[] buf = new byte[80 * 1024];
        int n;
        while ((n = await s.ReadAsync(buf, ct)) > 0)
        {
            ms.Write(buf, 0, n);
            // The check runs after each chunk, so exactly max bytes passes and max + 1 fails;
            // memory can briefly hold up to one buffer (81,920 bytes) beyond max.
            if (ms.Length > max) throw new FeedException("Datei überschreitet die erlaubte Größe.");
        }
        return ms.ToArray();
    }
}
