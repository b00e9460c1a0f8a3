/*
 * Returns the signer's display name for a file whose Authenticode signature passes the Windows
 * trust check, and null otherwise. ValidSigner guards the platform and the path, then calls
 * Verify. Verify marshals a file-info block into unmanaged memory, calls WinVerifyTrust once to
 * verify and once to close its state, and frees the block. Only a zero result leads to SignerName,
 * which reads the certificate from the signature.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Teltaren.Core.Protection;

/// <summary>
/// Riconosce i file firmati da un editore attendibile (via firma Authenticode).
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// Restituisce il nome dell'editore (es. "Microsoft Windows") se il file è firmato e la firma
    /// è valida e attendibile, altrimenti <c>null</c>.
    /// </summary>
    public static string? ValidSigner(string path)
    {
        // Off Windows, or for a missing path, the answer is null and the native API is never
        // touched.
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return null;
        try
        {
            // The certificate is read only after Verify succeeds, so an unsigned or untrusted file
            // never reaches SignerName.
            return Verify(path) ? SignerName(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ExternalException)
        {
            // Only the listed exception types become null; any other exception propagates to the
            // caller.
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? SignerName(string path)
    {
        // X509Certificate.CreateFromSignedFile legge il certificato dalla firma Authenticode
        using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        // When SimpleName comes back empty or whitespace, the full distinguished Subject string is
        // returned instead.
        var name = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        return string.IsNullOrWhiteSpace(name) ? cert.Subject : name;
    }

    #region WinVerifyTrust

    /// <summary>
    /// Sequential layout keeps the field order identical to the native structure, so these fields
    /// must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool Verify(string path)
    {
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        // WINTRUST_DATA.pFile is a raw pointer, so the file-info struct needs its own unmanaged
        // block that stays alive across both native calls.
        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(info, infoPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,              // WTD_UI_NONE
                fdwRevocationChecks = 0,     // nessun controllo di revoca (è offline)
                dwUnionChoice = 1,           // WTD_CHOICE_FILE
                pFile = infoPtr,
                dwStateAction = 1,           // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x1000,        // WTD_CACHE_ONLY_URL_RETRIEVAL: niente rete
            };
            var actionId = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            // Zero means the signature is present and trusted; any nonzero value is a failure or
            // trust error code.
            var result = WinVerifyTrust(nint.Zero, ref actionId, ref data);

            // va sempre chiusa la sessione di verifica
            data.dwStateAction = 2;      // WTD_STATEACTION_CLOSE
            // The same data, passed by ref, carries the state handle filled in by the first call,
            // and this close action releases it. Its return value is ignored.
            WinVerifyTrust(nint.Zero, ref actionId, ref data);
            return result == 0;
        }
        finally
        {
            // This must run before FreeHGlobal, while the block still holds the string pointer.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(infoPtr);   // la copia del percorso fatta da StructureToPtr
            Marshal.FreeHGlobal(infoPtr);
        }
    }
    #endregion
}
