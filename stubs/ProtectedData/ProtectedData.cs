// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used where the build does
// not run on Windows. Same type and method names as the calls in Core; AES-GCM with a random 256-bit
// key kept per user (CurrentUser: ~/.talvitix-dpapi/user.key) or per machine (LocalMachine: a key
// file under TALVITIX_DPAPI_MACHINE_DIR or /var/lib/talvitix-dpapi). The optional entropy is bound in
// as associated data; a wrong entropy or key fails with CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(result, 0);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Die Daten sind ungültig.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        // AesGcm throws AuthenticationTagMismatchException (a CryptographicException) on a wrong key or entropy.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        var dir = scope == DataProtectionScope.CurrentUser
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".talvitix-dpapi")
            : Environment.GetEnvironmentVariable("TALVITIX_DPAPI_MACHINE_DIR") ?? "/var/lib/talvitix-dpapi";
        var file = Path.Combine(dir, scope == DataProtectionScope.CurrentUser ? "user.key" : "machine.key");
        lock (typeof(ProtectedData))
        {
            if (File.Exists(file)) return File.ReadAllBytes(file);
            Directory.CreateDirectory(dir);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write))
                fs.Write(key);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
    }
}
