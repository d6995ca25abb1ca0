using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Talvitix.Bms;
using Talvitix.Suite.Core;

namespace Talvitix.Tests;

/// <summary>A temporary suite root with a fixed role and a test signing key trusted only here.</summary>
public sealed class TestEnv : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("talvitix-test-").FullName;
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string KeyId => SignatureVerifier.KeyIdOf(Key.ExportSubjectPublicKeyInfo());
    public SignatureVerifier Verifier => new([new TrustedKey { KeyId = KeyId, PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) }]);

    public SuitePaths Paths(RoleKind role = RoleKind.Admin) =>
        new(Path.Combine(Root, "suite"), new ControllerRole(role), Path.Combine(Root, "machine"));

    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>A module service as App.CreateService builds it, with the licence enforced.</summary>
    public ModuleService Modules(RoleKind role = RoleKind.Admin)
    {
        var svc = new ModuleService(Paths(role), Verifier, new HttpClient(), new Version(1, 0, 0));
        svc.EnforceLicense();
        return svc;
    }

    public string License(DateTimeOffset? expires = null, params string[] features) =>
        LicenseToken.Create(new LicensePayload
        {
            Id = "LIC-1", Customer = "Testkunde", Features = features.Length > 0 ? [.. features] : ["*"],
            Issued = DateTimeOffset.UtcNow.AddDays(-30), Expires = expires,
        }, Key, KeyId);

    public SignatureFile Sign(byte[] data) => new()
    {
        KeyId = KeyId,
        Signature = Convert.ToBase64String(Key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)),
    };

    /// <summary>Writes a module package ({id}-{version}.zip) into the feed folder and returns its feed entry.</summary>
    public static FeedModule Package(string feed, string id, string version, Action<ZipArchive>? extra = null,
        string entry = "run.sh", string script = "#!/bin/sh\nenv > \"$TALVITIX_SUITE_DATA/env.txt\"\n")
    {
        var file = Path.Combine(feed, $"{id}-{version}.zip");
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            Add(zip, "module.json", JsonSerializer.Serialize(new ModuleManifest
            {
                Id = id, Version = version, Name = id.ToUpperInvariant(),
                Entry = new ModuleEntry { Exe = entry }, LicenseFeature = "pro",
            }, Json.Options));
            Add(zip, "run.sh", script).ExternalAttributes = Convert.ToInt32("755", 8) << 16;
            extra?.Invoke(zip);
        }
        var bytes = File.ReadAllBytes(file);
        return new FeedModule { Id = id, Version = version, Name = id, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
    }

    public static ZipArchiveEntry Add(ZipArchive zip, string name, string text)
    {
        var e = zip.CreateEntry(name);
        using var w = new StreamWriter(e.Open());
        w.Write(text);
        return e;
    }

    /// <summary>Writes feed.json and its signature into the folder.</summary>
    public void Feed(string folder, long serial, params FeedModule[] modules)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Feed { Serial = serial, Modules = [.. modules] }, Json.Options);
        File.WriteAllBytes(Path.Combine(folder, "feed.json"), bytes);
        File.WriteAllBytes(Path.Combine(folder, "feed.json.sig"), JsonSerializer.SerializeToUtf8Bytes(Sign(bytes), Json.Options));
    }

    public void Dispose()
    {
        Key.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
