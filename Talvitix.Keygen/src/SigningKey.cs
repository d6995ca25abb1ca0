namespace Talvitix.Keygen;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Lädt den Signaturschlüssel in allen Betriebsarten. Er muss zu dem Schlüssel passen, von dem der
/// Controller den öffentlichen Teil kennt – die Gegenprobe in <see cref="LicenseIssuer"/> fängt Abweichungen.
/// </summary>
public static class SigningKey
{
    /// <summary>Ablage der verschlüsselten Stücke für den unbeaufsichtigten Betrieb.</summary>
    public static string KeyDir => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".talvitix", "signing");

    /// <summary>Gibt es Stücke, die <b>dieses</b> Windows-Konto entschlüsseln kann?</summary>
    public static bool UnattendedAvailable => Directory.Exists(KeyDir) && Directory.GetFiles(KeyDir, "*.pw").Length > 0;

    /// <summary>
    /// Unbeaufsichtigtes Laden für den Dienst. Entschlüsselt das Stück mit DPAPI – das geht genau in dem
    /// Konto, das es anlegen ließ, in anderen nicht.
    /// </summary>
    public static ECDsa LoadUnattended()
    {
        // With several .pw files only the first one the directory listing returns is used; that
        // order is not fixed.
        var pw = Directory.Exists(KeyDir) ? Directory.GetFiles(KeyDir, "*.pw").FirstOrDefault() : null;
        if (pw is null)
        {
            throw new KeygenException("Kein Signaturschlüssel für unbeaufsichtigtes Signieren gefunden (Signer keygen --unattended).");
        }
        // For a file name like "a.pw", the key file expected beside it is "a.key.pem".
        var file = System.IO.Path.ChangeExtension(pw, null) + ".key.pem";
        string pass;
        try
        {
            // CurrentUser scope means only the Windows account that protected the file can
            // unprotect it; a service under another account fails here.
            pass = Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(pw), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new KeygenException("Das Passwort des Signaturschlüssels lässt sich in diesem Windows-Konto nicht entschlüsseln.");
        }
        return LoadFile(file, pass);
    }

    /// <summary>Datei + Passwort (verschlüsselter PKCS#8-PEM).</summary>
    public static ECDsa LoadFile(string pemFile, string password)
    {
        // The ECDsa instance is disposed on every failure path; on success the caller owns it and
        // must dispose it.
        var ecdsa = ECDsa.Create();
        try
        {
            // A wrong password and a malformed PEM give the same message, so the cause is not
            // revealed.
            ecdsa.ImportFromEncryptedPem(File.ReadAllText(pemFile), password);
            return ecdsa;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            ecdsa.Dispose();
            throw new KeygenException("Schlüsseldatei oder Passwort falsch.");
        }
        catch (IOException e)
        {
            ecdsa.Dispose();
            throw new KeygenException(e.Message);
        }
    }
}
