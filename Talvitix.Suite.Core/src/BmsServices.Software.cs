using System.Text.Json;
using Talvitix.Bms;

namespace Talvitix.Suite.Core;

/// <summary>Hausgemachte Software im BMS-Dateibaum unter <c>software/</c> — dieselbe Katalogform wie eine <c>feed.json</c>.</summary>
public sealed partial class BmsServices
{
    public const string SoftwarePrefix = "software";
    public const string SoftwareLocation = "bms://" + SoftwarePrefix;

    public async Task<bool> HasSoftwareCatalogAsync(CancellationToken ct = default)
    {
        // The stream is opened only to test for existence. Only a 404 counts as absent, and other
        // errors propagate.
        try { await using var s = await OpenStoreAsync($"{SoftwarePrefix}/catalog.json", ct); return true; }
        catch (BmsException e) when (e.Status == 404) { return false; }
    }

    /// <summary>Nicht erlaubte Zeichen zu <c>_</c>; höchstens die letzten 100 Zeichen bleiben.</summary>
    public static string SafeStoreName(string fileName)
    {
        var safe = new string(Path.GetFileName(fileName)
            .Select(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '.' or '-' or '_' or '(' or ')' ? ch : '_')
            .ToArray()).TrimStart('.');
        return safe.Length is 0 ? "installer"
            : safe.Length <= 100 ? safe : safe[^100..];
    }

    /// <summary>
    /// Installer hochladen; der Katalog liegt danach fertig zur Auswahl im Bereitstellungs-Dialog.
    /// Reihenfolge zählt: Datei zuerst, Katalog zuletzt — ein Kunde, der dazwischen abruft, sieht den
    /// vorigen Katalog mit einer schon vorhandenen Datei, nie umgekehrt.
    /// </summary>
    public async Task<SoftwareApp> PublishInstallerAsync(string localFile, Func<SoftwareApp, SoftwareApp?> adjust,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (Path.GetExtension(localFile).ToLowerInvariant() is not (".exe" or ".msi"))
            throw new BmsException("Unterstützt werden .exe- und .msi-Installer.");
        // Only the name part is kept, so a path like "..\a?b.exe" is stored as "a_b.exe". Leading
        // dots are trimmed. Keeping the last 100 characters preserves the extension. A name left
        // empty becomes "installer".
        var fileName = SafeStoreName(localFile);            // erst hier: der BMS-Dateiname ist Teil des Pfads
        var rel = $"files/{fileName}";

        // Erkennung: aus Datei und Ablagepfad.
        var staging = Path.Combine(Path.GetTempPath(), "talvitix-pub-" + Guid.NewGuid().ToString("N"));
        // The staging folder mirrors the store layout under files/, so the builder sees the same
        // relative path the app will have in the store.
        Directory.CreateDirectory(Path.Combine(staging, "files"));
        try
        {
            var staged = Path.Combine(staging, "files", fileName);
            File.Copy(localFile, staged);
            var app = CatalogBuilder.Build(staging).Catalog.Apps.SingleOrDefault()
                ?? throw new BmsException("Der Installer konnte nicht eingelesen werden.");
            // Returning null from adjust cancels before anything is uploaded. Approved is set
            // afterwards, so adjust cannot leave the app unapproved.
            app = adjust(app) ?? throw new BmsException("Abgebrochen.");
            app.Approved = true;

            // Dateien über der Upload-Grenze des BMS werden vor dem Upload abgelehnt.
            var limitMb = await StoreLimitAsync(ct);
            var size = new FileInfo(localFile).Length;
            if (size > (long)limitMb * 1024 * 1024)
                throw new BmsException($"Die Datei ist {size / 1_048_576.0:0.#} MB groß, die Upload-Grenze des BMS beträgt {limitMb} MB. Ein Admin kann die Grenze erhöhen (BMS-Link oder Web-Verwaltung).", 413);

            // Vorhandenen Katalog laden (Version, Freigaben, Gruppen anderer Apps bleiben) — oder neu anlegen.
            SoftwareCatalog cat;
            try
            {
                await using var s = await OpenStoreAsync($"{SoftwarePrefix}/catalog.json", ct);
                // The existing catalog is read up to 2 MiB (2,097,152 bytes). A JSON null starts a
                // fresh catalog.
                var bytes = await FeedClient.ReadLimited(s, SoftwareRules.MaxCatalogBytes, ct);
                cat = JsonSerializer.Deserialize<SoftwareCatalog>(bytes, SoftwareRules.Json) ?? new SoftwareCatalog();
            }
            catch (BmsException e) when (e.Status == 404)
            {
                cat = new SoftwareCatalog { Name = store.Load().ServerName };
            }
            // An app with the same Id is replaced rather than duplicated, and it ends up last in
            // the list.
            cat.Apps.RemoveAll(a => a.Id == app.Id);
            cat.Apps.Add(app);
            // Validation happens before any upload, so a rejected catalog leaves the store
            // untouched.
            SoftwareRules.Validate(cat);          // ein kaputter Katalog liegt nicht offen im Dateibaum

            using var c = Open();
            await c.UploadAsync($"{SoftwarePrefix}/{rel}", staged, progress, ct);
            var catFile = Path.Combine(staging, "catalog.json");
            await File.WriteAllTextAsync(catFile, CatalogBuilder.Serialize(cat), ct);
            await c.UploadAsync($"{SoftwarePrefix}/catalog.json", catFile, null, ct);
            return app;
        }
        finally { try { Directory.Delete(staging, true); } catch (IOException) { } }
    }
}
