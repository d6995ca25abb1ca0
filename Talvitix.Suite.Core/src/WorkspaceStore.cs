using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talvitix.Suite.Core;

/// <summary>
/// Der geteilte Ressourcen-Pool. Hier pflegen Sie einmal, wie der Controller Datenbanken,
/// SIEM, Dateiablagen, Verzeichnisdienst und Weitere bzw. externe Anwendungen erreicht -
/// danach teilen Sie jedes Zugangsziel den Modulen zu, die es verwenden.
/// </summary>
public sealed class WorkspaceResource
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");   // eindeutig, stabil
    public string Name { get; set; }        // Anzeigename
    public string Type { get; set; }        // siehe ResourceCatalog
    public string Host { get; set; }
    public int Port { get; set; }
    public string Path { get; set; }        // z. B. Basis-DN, Freigabe, Basisverzeichnis
    public string Username { get; set; }
    public string Url { get; set; }         // für WebDAV o. ä.
    public bool UseTls { get; set; }
    public string Notes { get; set; }
    public bool Enabled { get; set; } = true;
    public List<string> Modules { get; set; } = new();   // Modul-IDs, die dieses Ziel verwenden (ODER  "*" für alle)

    /// <summary>Geheimwert (Passwort, API-Key), per DPAPI an das Benutzerkonto gebunden.</summary>
    public string SecretProtected { get; set; }   // nie im Klartext speichern

    /// <summary>
    /// Derived from the catalog on each read, so an unknown Type yields the Kind of the first
    /// catalog entry.
    /// </summary>
    public ResourceKind Kind => ResourceCatalog.Get(Type).Kind;

    /// <summary>Ob ein Modul auf diese Umgebung zugreifen darf (in der Zuweisung eingetragen).</summary>
    public bool SharedWith(string moduleId)
        => Enabled && (Modules.Contains("*") || Modules.Contains(moduleId, StringComparer.OrdinalIgnoreCase));

    /// <summary>Zieladresse in einer für die Anzeige verständlichen Form.</summary>
    public string Target
    {
        // Prefers the URL only for types that use one, then host with port, then the path; a port
        // of 0 is left out, e.g. "db1" and 5432 give "db1:5432".
        get
        {
            var t = ResourceCatalog.Get(Type);
            if (!string.IsNullOrWhiteSpace(Url) && t.Url) return Url;
            if (!string.IsNullOrWhiteSpace(Host))
                return Port > 0 ? $"{Host}:{Port}" : Host;
            return Path ?? "";
        }
    }
}

public sealed class WorkspaceStore
{
    SuitePaths paths;
    public WorkspaceStore(SuitePaths paths) { this.paths = paths; }

    string WorkspaceFile => Path.Combine(paths.Root, "workspace.json");

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public IReadOnlyList<WorkspaceResource> Load()
    {
        try
        {
            return Stored();
        }
        catch (JsonException) { return new List<WorkspaceResource>(); }
    }

    // Save and Delete read without Load's fallback (an empty list for a damaged file): a damaged
    // file throws instead of being overwritten with only the one entry.
    List<WorkspaceResource> Stored() => File.Exists(WorkspaceFile)
        ? JsonSerializer.Deserialize<List<WorkspaceResource>>(File.ReadAllText(WorkspaceFile), JsonOptions) ?? new()
        : new();

    /// <summary>
    /// Speichert eine Arbeitsumgebung. <paramref name="secret"/> null lässt den vorhandenen
    /// Wert unverändert, ein leerer String entfernt ihn.
    /// </summary>
    public void Save(WorkspaceResource r, string secret)
    {
        // The admin check comes before any read or write, so a refused call leaves the file
        // untouched.
        paths.Role.RequireAdmin("Die Arbeitsumgebung zu ändern");
        var all = Stored();
        var existing = all.FirstOrDefault(x => x.Id == r.Id);
        // Null keeps the stored secret of the same Id, an empty string clears it; a new Id with
        // null gets no secret.
        if (secret != null)
            r.SecretProtected = secret.Length == 0 ? null : Protect(secret, r.Id);
        else
            r.SecretProtected = existing?.SecretProtected;

        // Replacing by Id keeps Ids unique; the new entry is added last, and Write sorts by name
        // anyway.
        all.RemoveAll(x => x.Id == r.Id);
        all.Add(r);
        Write(all);
    }

    /// <summary>
    /// Deleting an unknown Id still rewrites the file with the same entries.
    /// </summary>
    public void Delete(string id) { paths.Role.RequireAdmin("Die Arbeitsumgebung zu ändern"); Write(Stored().Where(r => r.Id != id).ToList()); }

    /// <summary>Geheimwert einer Umgebung - null wenn keiner hinterlegt ist oder nicht entschlüsselt werden kann.</summary>
    public string GetSecret(WorkspaceResource r)
    {
        // A null or empty protected value yields null without calling DPAPI.
        if (string.IsNullOrEmpty(r.SecretProtected)) return null;
        try
        {
            // The Id is the entropy, so a secret only decrypts under the same Id and the same
            // Windows account; changing the Id loses the secret.
            var b = ProtectedData.Unprotect(Convert.FromBase64String(r.SecretProtected),
                                            Encoding.UTF8.GetBytes(r.Id), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(b);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    static string Protect(string secret, string id) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret),
                               Encoding.UTF8.GetBytes(id), DataProtectionScope.CurrentUser));

    void Write(List<WorkspaceResource> all)
    {
        // Writes to a temporary file and moves it over the target, so readers see either the old
        // or the complete new file.
        var tmp = WorkspaceFile + ".tmp";
        // Entries are stored sorted by name, ignoring case in the current culture.
        File.WriteAllText(tmp, JsonSerializer.Serialize(all.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList(), JsonOptions));
        File.Move(tmp, WorkspaceFile, overwrite: true);
    }

    /// <summary>Nur die Umgebungen, die einem Modul freigegeben (oder für alle Module freigegeben) sind.</summary>
    public IReadOnlyList<SharedResource> ResourcesFor(string moduleId) =>
        Load().Where(r => r.SharedWith(moduleId))
              .Select(r => new SharedResource(r.Id, r.Name, r.Kind.ToString().ToLowerInvariant(), r.Type,
                                              r.Host, r.Port, r.Path, r.Username, GetSecret(r), r.Url, r.UseTls))
              .ToList();
}

/// <summary>Eine Arbeitsumgebung, wie sie ein Modul über die Schnittstelle bekommt.</summary>
public sealed record SharedResource(string Id, string Name, string Kind, string Type,
                                    string Host, int Port, string Path, string Username,
                                    string Secret, string Url, bool Tls);

public sealed record TestResult(bool Ok, string Message);
