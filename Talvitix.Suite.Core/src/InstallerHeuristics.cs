namespace Talvitix.Suite.Core;

/// <summary>
/// Erkennung der Installer-Bauart einer heruntergeladenen Datei — die stille Installation
/// verlangt die exakt passenden Schalter (Inno, NSIS, WiX/Burn, InstallShield).
/// Erkannt wird an Signaturen, die jeder dieser Bootstrapper in sein Programm schreibt.
/// </summary>
public static class InstallerHeuristics
{
    private static readonly (string Kind, string SilentArgs, string[] Signatures)[] Known =
    [
        ("inno", "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
            ["Inno Setup Setup Data", "InnoSetupLdrWindow"]),
        ("nsis", "/S", ["Nullsoft Install System"]),
        ("wix", "/quiet /norestart", [".wixburn", "WixBundleManufacturer", "Burn v"]),
        ("installshield", "/s /v\"/qn /norestart\"", ["InstallShield"]),
    ];

    /// <summary>Schätzt aus den ersten und letzten MB der Datei die Bauart — sonst (null, null).</summary>
    public static (string? Kind, string? SilentArgs) Guess(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Kopf-Fenster (erster Bootstrapper, manchmal am Anfang) ...
            var head = new byte[(int)Math.Min(fs.Length, 6L * 1024 * 1024)];
            fs.ReadExactly(head);
            // ... und End-Fenster (Inno hängt den Installer ans Ende, manchmal weit hinten).
            var tail = Array.Empty<byte>();
            // Files no larger than the head window are fully read already, so the tail stays
            // empty.
            if (fs.Length > head.Length)
            {
                // Tail window is at most 2 MB and never overlaps the head: for a 7 MB file it
                // covers only the last 1 MB.
                tail = new byte[(int)Math.Min(fs.Length - head.Length, 2L * 1024 * 1024)];
                fs.Position = fs.Length - tail.Length;
                fs.ReadExactly(tail);
            }
            // The first match in list order wins, so an earlier kind takes precedence if a file
            // holds signatures of several installers.
            foreach (var (kind, silent, signatures) in Known)
                foreach (string sig in signatures)
                {
                    byte[] needle = System.Text.Encoding.ASCII.GetBytes(sig);
                    // A signature split across the head/tail boundary or lying in the unread
                    // middle is not found.
                    if (head.AsSpan().IndexOf(needle) >= 0 || tail.AsSpan().IndexOf(needle) >= 0)
                        return (kind, silent);
                }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return (null, null);
    }
}
