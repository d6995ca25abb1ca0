/*
 * Stores a paired BMS connection as indented camelCase JSON under the suite root, with the private
 * key encrypted by DPAPI for the current Windows user. PairAsync enrolls with a code and stores
 * the identity through SaveIdentity. LoadIdentity decrypts the key to rebuild a BmsIdentity, and
 * CheckAsync uses it to call the server, then records the success time. Each save rewrites the
 * whole file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talvitix.Bms;

namespace Talvitix.Suite.Core;

/// <summary>Gekoppelte BMS-Verbindung (bms-link.json). Sensible Teile (privater Schlüssel)
/// werden per DPAPI an den Windows-Benutzer gebunden verschlüsselt. Name der Datei und
/// Felder bleiben JSON-lesbar.</summary>
public sealed class BmsLinkSettings
{
    public string Url { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ServerId { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string ProtectedKey { get; set; } = "";
    public DateTime? Paired { get; set; }
    public DateTime? LastOk { get; set; }

    /// <summary>
    /// Only the client id and the protected key are checked, so a file with a URL but no key still
    /// counts as unpaired.
    /// </summary>
    public bool IsPaired => ClientId.Length > 0 && ProtectedKey.Length > 0;
}

public sealed class BmsLinkStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    /// <summary>
    /// Protect and Unprotect must use the same entropy; if it changes, stored keys stop decrypting
    /// and LoadIdentity returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TALVITIX.BmsLink.v1");
    private readonly SuitePaths _paths;

    public BmsLinkStore(SuitePaths paths)
    {
        _paths = paths;
    }

    private string LinkFile => Path.Combine(_paths.Root, "bms-link.json");

    public BmsLinkSettings Load()
    {
        try
        {
            // A missing file, a JSON null literal or malformed JSON all yield empty settings; IO
            // errors still propagate.
            return File.Exists(LinkFile) ? JsonSerializer.Deserialize<BmsLinkSettings>(File.ReadAllText(LinkFile), JsonOptions) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public void Save(BmsLinkSettings s)
    {
        Directory.CreateDirectory(_paths.Root);
        File.WriteAllText(LinkFile, JsonSerializer.Serialize(s, JsonOptions));
    }

    public void Clear()
    {
        if (File.Exists(LinkFile))
        {
            File.Delete(LinkFile);
        }
    }

    public BmsLinkSettings SaveIdentity(BmsIdentity id)
    {
        var s = new BmsLinkSettings
        {
            Url = id.Url,
            Fingerprint = id.Fingerprint,
            ClientId = id.ClientId,
            ServerId = id.ServerId,
            ServerName = id.ServerName,
            Paired = DateTime.Now,
            ProtectedKey = Convert.ToBase64String(ProtectedData.Protect(
                Convert.FromBase64String(id.PrivateKeyPkcs8), Entropy, DataProtectionScope.CurrentUser)),
        };
        Save(s);
        return s;
    }

    public BmsIdentity? LoadIdentity()
    {
        var s = Load();
        if (!s.IsPaired)
        {
            return null;
        }

        try
        {
            var key = Convert.ToBase64String(ProtectedData.Unprotect(
                Convert.FromBase64String(s.ProtectedKey), Entropy, DataProtectionScope.CurrentUser));
            return new BmsIdentity(s.Url, s.Fingerprint, s.ClientId, s.ServerId, s.ServerName, key);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    public async Task<BmsLinkSettings> PairAsync(string code, CancellationToken ct = default)
    {
        var device = $"{Environment.MachineName} ({Environment.UserName})";
        var id = await BmsClient.EnrollAsync(code, device, ct);
        return SaveIdentity(id);
    }

    public async Task<MeResponse> CheckAsync(CancellationToken ct = default)
    {
        var id = LoadIdentity() ?? throw new BmsException("Nicht gekoppelt.", 0);
        using var client = new BmsClient(id);
        var me = await client.MeAsync(ct);
        // Reloads the file so that only LastOk changes and the other stored fields are written
        // back as read.
        var s = Load();
        s.LastOk = DateTime.Now;
        Save(s);
        return me;
    }
}
