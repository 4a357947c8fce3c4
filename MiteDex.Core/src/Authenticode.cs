/*
 * Reports whether a file carries an Authenticode signature and whether Windows accepts it. Check
 * first reads the signer certificate to fill Subject and Thumbprint, then calls VerifyTrust.
 * VerifyTrust marshals a file-info block into unmanaged memory, passes it to WinVerifyTrust, and
 * frees it afterwards. SamePublisher compares two subject strings after Normalize reduces them to
 * their CN and O parts.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace MiteDex.Core;

/// <summary>
/// Authenticode signature verification of files via WinVerifyTrust. Check()
/// usage (no UI, no revocation check: offline-friendly and quick). Windows-
/// only at runtime; on other platforms always Signed=false.
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// Signed means a signer certificate could be read. Valid is true only when WinVerifyTrust also
    /// returned zero, so Signed=true with Valid=false can occur.
    /// </summary>
    public sealed record Result(bool Signed, bool Valid, string? Subject, string? Thumbprint);

    private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdRevocationCheckChainExcludeRoot = 0x80;

    public static Result Check(string file)
    {
        // A missing file and a non-Windows host give the same all-false, null result.
        if (!OperatingSystem.IsWindows() || !File.Exists(file))
            return new Result(false, false, null, null);

        // Certificate attributes (no full chain validation: don't pay the
        // CryptoAPI CRL/AIA network timeout on the UI thread).
        X509Certificate2? cert = null;
        try
        {
            cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
        }
        catch
        {
            // Any failure to read a certificate, for example on an unsigned file, is reported as
            // Signed=false instead of being thrown.
            return new Result(false, false, null, null);
        }

        bool valid = VerifyTrust(file);
        return new Result(true, valid, cert.Subject, cert.Thumbprint);
    }

    /// <summary>Signed by the same publisher: comparison of CN and O.</summary>
    public static bool SamePublisher(string? a, string? b)
    {
        // A null on either side, such as an unsigned file's Subject, never counts as a match.
        if (a is null || b is null) return false;
        return Normalize(a) == Normalize(b);
    }

    private static string Normalize(string subject)
    {
        // Subject "CN=..., O=..., C=..." -> CN + O in fixed order.
        var parts = subject.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
                     || p.StartsWith("O=", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.ToUpperInvariant())
            .OrderBy(p => p);
        // For example, "CN=Foo, O=Bar Inc, C=US" splits into three trimmed parts and keeps only CN
        // and O. These are upper-cased and sorted, giving "CN=FOO,O=BAR INC", so letter case and
        // the order of parts in the input do not affect the comparison.
        return string.Join(",", parts);
    }

    // ---------------------------------------------------------------------

    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;               // WINTRUST_FILE_INFO*
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;  // WINTRUST_SIGNATURE_SETTINGS* (null: no counter-signature)
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    private static bool VerifyTrust(string file)
    {
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = file };
        nint fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // Copies the struct into the unmanaged block and marshals the path string to native
            // Unicode memory, which DestroyStructure releases in finally.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);

            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPtr,
                dwProvFlags = WtdRevocationCheckChainExcludeRoot,
            };

            // Zero is the only return code treated as trusted. Any non-zero status yields false.
            int rc = WinVerifyTrust((nint)(-1), ActionGenericVerifyV2, ref data);
            return rc == 0; // ERROR_SUCCESS
        }
        catch
        {
            // Interop exceptions also map to false, so Check gets no exception from this call.
            return false;
        }
        finally
        {
            // DestroyStructure must run before FreeHGlobal, because it frees the path string
            // referenced from inside the block.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }
}
