/*
 * Checks a downloaded installer in two stages before it may run. The native WinVerifyTrust call
 * validates the Authenticode signature and chain, and the signing certificate's subject is then
 * searched for a common name or organization equal to the expected name. IsSignedBy is the entry
 * point, and VerifyTrust owns the unmanaged copy of the file-info struct for the length of the
 * native call. Every false result sets reason to a short cause, and a true result leaves it empty.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace VelteLio.Application.Services.Updates;

/// <summary>
/// Checks that a downloaded installer was signed by the expected publisher before it is executed.
/// </summary>
/// <remarks>
/// <c>WinVerifyTrust</c> checks the Authenticode signature and its chain in-process;
/// an unsigned setup is refused too. The signer's common name or organization must
/// then match the expected publisher.
/// </remarks>
public static class UpdateInstallerSignature
{
    public const string ExpectedSignerName = "Musterfirma Werkzeuge AG";

    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // WINTRUST_DATA.dwUIChoice / fdwRevocationChecks / dwUnionChoice / dwStateAction, and
    // the flag that limits URL retrieval to the local cache.
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionIgnore = 0;
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;

    public static bool IsSignedBy(string path, string expectedSignerName, out string reason)
    {
        if (!File.Exists(path))
        {
            reason = "file not found";
            return false;
        }

        int status = VerifyTrust(path);
        // Any nonzero status means the signature or its chain failed, and the name check is never
        // reached. The status is shown as eight hex digits, so -1 becomes
        // "WinVerifyTrust=0xFFFFFFFF".
        if (status != 0)
        {
            reason = $"WinVerifyTrust=0x{status:X8}";
            return false;
        }

        try
        {
            using X509Certificate2 signer = new(X509Certificate.CreateFromSignedFile(path));
            // Either the CN or the O attribute may match. The comparison is ordinal, so case and
            // spacing must match exactly.
            bool signedByExpected = signer.SubjectName.EnumerateRelativeDistinguishedNames()
                .Where(rdn => rdn.GetSingleElementType().Value is "2.5.4.3" or "2.5.4.10") // CN or O
                .Select(rdn => rdn.GetSingleElementValue())
                .Any(name => string.Equals(name, expectedSignerName, StringComparison.Ordinal));

            if (!signedByExpected)
            {
                reason = $"signed by '{signer.Subject}'";
                return false;
            }
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            reason = exception.Message;
            return false;
        }

        reason = string.Empty;
        return true;
    }

    private static int VerifyTrust(string path)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
        };

        // WinTrustData holds the file info only as a pointer, so the struct is copied into
        // unmanaged memory that must outlive the WinVerifyTrust call.
        IntPtr fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            var trustData = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPointer,
                dwStateAction = WtdStateActionIgnore,
                dwProvFlags = WtdCacheOnlyUrlRetrieval,
            };

            Guid action = WinTrustActionGenericVerifyV2;
            // With no window handle and WtdUiNone, the check shows no dialog. A return value of 0
            // means the file is trusted.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
        }
        finally
        {
            // DestroyStructure releases the marshalled path string inside the block, and
            // FreeHGlobal then frees the block itself.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    /// <summary>
    /// The layout is sequential, so the field order and types must mirror the native
    /// WINTRUST_FILE_INFO exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// The fields must keep the native WINTRUST_DATA order. cbStruct tells the API how large the
    /// caller's struct is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
