/*
 * Keeps the list of software stores in softwarestores.json under the suite root, and loads a
 * store's catalog. Load returns an empty list when the file is missing or unparsable. Save and
 * Delete first require the admin role, while EnsureBmsSource does not; all three rewrite the whole
 * list through Write. LoadCatalogAsync reads catalog.json with a size cap and verifies
 * catalog.json.sig when the store has a public key. It then parses and validates the catalog and
 * returns it with its trust level.
 */
using System.Net.Http;
using System.Text.Json;

namespace Talvitix.Suite.Core;

public sealed class SoftwareStoreService
{
    readonly SuitePaths _paths;
    readonly HttpClient _http;

    public SoftwareStoreService(SuitePaths paths, HttpClient http) { _paths = paths; _http = http; }

    string StoresFile => Path.Combine(_paths.Root, "softwarestores.json");

    public IReadOnlyList<SoftwareStore> Load()
    {
        try
        {
            // A file holding JSON null also yields an empty list. Save and Delete start from Load,
            // so in that case they write a list built only from the current change.
            return File.Exists(StoresFile)
                ? JsonSerializer.Deserialize<List<SoftwareStore>>(File.ReadAllText(StoresFile), SoftwareRules.Json) ?? new()
                : new();
        }
        catch (JsonException) { return new List<SoftwareStore>(); }
    }

    public void Save(SoftwareStore s)
    {
        _paths.Role.RequireAdmin("Softwarequellen zu verwalten");
        // Replaces any store with the same Id, then sorts the list by name, ignoring case in the
        // current culture.
        var all = Load().Where(x => x.Id != s.Id).Append(s).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        Write(all);
    }

    public void Delete(string id)
    {
        _paths.Role.RequireAdmin("Softwarequellen zu verwalten");
        Write(Load().Where(s => s.Id != id).ToList());
    }

    /// <summary>
    /// Nimmt die Software des gekoppelten BMS als Quelle auf, falls sie fehlt; true, wenn sie neu ist.
    /// Kein Admin-Vorbehalt: die Quelle folgt aus der Kopplung, nicht aus einer Wahl des Nutzers.
    /// </summary>
    public bool EnsureBmsSource()
    {
        var all = Load().ToList();
        // The location is matched by exact, case-sensitive text. Any existing entry counts,
        // whatever its name or Enabled flag.
        if (all.Any(s => s.Location == BmsServices.SoftwareLocation)) return false;
        Write(all.Append(new SoftwareStore { Name = "BMS Software", Location = BmsServices.SoftwareLocation })
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList());
        return true;
    }

    void Write(List<SoftwareStore> all)
    {
        // Writing to a .tmp file and then moving it over the target replaces the stores file in
        // one step, rather than writing it in place.
        var tmp = StoresFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, SoftwareRules.Json));
        File.Move(tmp, StoresFile, overwrite: true);
    }

    public async Task<LoadedCatalog> LoadCatalogAsync(SoftwareStore store, CancellationToken ct = default)
    {
        byte[] bytes;
        try
        {
            await using var s = await RemoteSource.OpenReadAsync(_http, store.Location, "catalog.json", ct);
            // Reading stops at MaxCatalogBytes (2 MB). Read failures surface as a
            // SoftwareException that names the store.
            bytes = await FeedClient.ReadLimited(s, SoftwareRules.MaxCatalogBytes, ct);
        }
        catch (Exception ex) when (ex is IOException or FeedException or HttpRequestException
                                       or UnauthorizedAccessException or System.Net.WebException)
        { throw new SoftwareException($"Katalog nicht lesbar ({store.Name}): {ex.Message}"); }

        var trust = CatalogTrust.Unsigned;
        // Once a key is set, there is no fallback to unsigned. Any caught failure rejects the
        // catalog, including a missing signature file or a bad Base64 key.
        if (!string.IsNullOrWhiteSpace(store.PublicKey))
        {
            try
            {
                await using var sig = await RemoteSource.OpenReadAsync(_http, store.Location, "catalog.json.sig", ct);
                var sigBytes = await FeedClient.ReadLimited(sig, 64 * 1024, ct);
                var sf = JsonSerializer.Deserialize<SignatureFile>(sigBytes, Json.Options)
                         ?? throw new SoftwareException("Signaturdatei leer.");
                var pub = Convert.FromBase64String(store.PublicKey);
                // The verifier trusts only this one key, with its id derived from the key itself.
                // It checks the raw bytes before they are parsed.
                new SignatureVerifier(new[] { new TrustedKey { KeyId = SignatureVerifier.KeyIdOf(pub), PublicKey = store.PublicKey } })
                    .Verify(bytes, sf);
                trust = CatalogTrust.Signed;
            }
            catch (Exception ex) when (ex is SignatureException or IOException or FeedException or JsonException
                                            or FormatException or HttpRequestException)
            { throw new SoftwareException($"Die Quelle „{store.Name}“ verlangt einen signierten Katalog: {ex.Message}"); }
        }

        SoftwareCatalog c;
        try { c = JsonSerializer.Deserialize<SoftwareCatalog>(bytes, SoftwareRules.Json) ?? throw new SoftwareException("Katalog leer."); }
        catch (JsonException) { throw new SoftwareException($"Katalog von „{store.Name}“ ist kein gültiges JSON."); }
        SoftwareRules.Validate(c);
        return new LoadedCatalog(store, c, trust);
    }
}

public sealed record LoadedCatalog(SoftwareStore Store, SoftwareCatalog Catalog, CatalogTrust Trust);
