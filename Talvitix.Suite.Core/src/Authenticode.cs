/*
 * Checks a file's Authenticode signature through WinVerifyTrust and turns the outcome into a
 * SignatureInfo. Check copies the file-info struct to unmanaged memory and points a WintrustData
 * at it. It then calls WinVerifyTrust with no UI and no revocation checks, and sorts the return
 * code into Valid, Unsigned or Invalid. For Valid and Invalid results, Signer reads the signing
 * certificate separately to name the publisher.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Talvitix.Suite.Core;

/// <summary>
/// Signer is null for Unsigned files and whenever the certificate could not be read.
/// </summary>
public sealed record SignatureInfo(SignatureStatus Status, string? Signer);

/// <summary>Authenticode-Prüfung über die Windows-eigene WinVerifyTrust API.</summary>
public static class Authenticode
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // Trust-Fehlerwerte: Datei ist nicht signiert -> "nicht signiert", kein harter Fehler
    private const int TrustENoSignature = unchecked((int)0x800B0100);
    /// <summary>
    /// Check treats this code, the next one and the no-signature code as Unsigned rather than
    /// Invalid.
    /// </summary>
    private const int TrustEProviderUnknown = unchecked((int)0x800B0001);
    private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);

    /// <summary>
    /// Unicode matches the LPWStr path, which is marshalled as a wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        /// <summary>
        /// hFile and pgKnownSubject stay zero, so the file is named only by pcwszFilePath.
        /// </summary>
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Passed by reference to native code, so field order and types must keep the native
    /// WINTRUST_DATA layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;            // WTD_UI_NONE = 2
        public uint fdwRevocationChecks;   // WTD_REVOKE_NONE = 0
        public uint dwUnionChoice;         // WTD_CHOICE_FILE = 1
        public IntPtr pFile;
        public uint dwStateAction;         // WTD_STATEACTION_IGNORE = 0
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// The trust result comes back as the return value, so no last-error capture is needed.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WintrustData data);

    public static SignatureInfo Check(string path)
    {
        var fi = new WintrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = path
        };
        // WintrustData holds only a pointer to the file info, so the struct is copied to unmanaged
        // memory. The finally block releases that memory, and the path string copied with it, on
        // every path.
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fi, pFile, false);
            var wd = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = 2,
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,
                pFile = pFile,
                dwStateAction = 0,
                dwProvFlags = 0x00000010 /*WTD_REVOCATION_CHECK_NONE*/
            };
            // A zero window handle together with dwUIChoice 2 keeps the check free of dialogs.
            var r = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref wd);

            // A return of 0 gives Valid. TrustENoSignature gives Unsigned. Any other nonzero code
            // gives Invalid.
            var status = r == 0 ? SignatureStatus.Valid
                : (r == TrustEProviderUnknown || r == TrustESubjectFormUnknown
                    || r == TrustENoSignature)
                ? SignatureStatus.Unsigned
                : SignatureStatus.Invalid;
            // Invalid files still get a signer lookup, so a broken signature can report whose
            // certificate it carries.
            return new SignatureInfo(status, status == SignatureStatus.Unsigned ? null : Signer(path));
        }
        finally
        {
            // DestroyStructure reads the string pointer stored in the block, so it has to run
            // before FreeHGlobal.
            Marshal.DestroyStructure<WintrustFileInfo>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    private static string? Signer(string path)
    {
        try
        {
            // CreateFromSignedFile throws CryptographicException when the file has no embedded
            // signature; that exception is caught below.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // For example, the subject "CN=Tool, O=Example Ltd, C=DE" yields "O=Example Ltd". The
            // range then strips the prefix, leaving "Example Ltd".
            var o = cert.Subject.Split(',').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("O=", StringComparison.OrdinalIgnoreCase));
            var org = o?[2..].Trim('"');
            // With no usable O= component, the certificate's simple name is returned instead.
            return string.IsNullOrWhiteSpace(org) ? cert.GetNameInfo(X509NameType.SimpleName, false)
                : org;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
