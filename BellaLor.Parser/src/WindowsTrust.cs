using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BellaLor.Parser;

/// <summary>
/// Authenticode verification of a catalog through <c>wintrust.dll</c>'s WinVerifyTrust.
///
/// Windows-only: callers check the platform first; elsewhere a catalog keeps its default
/// trust result of -1.
/// </summary>
public static class WindowsTrust
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy provider.
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    // CRYPT_SUBJTYPE_CATALOG_IMAGE: the SIP that reads a catalog's signature.
    static readonly Guid CatalogSubject = new("DE351A43-8E59-11D0-8C47-00C04FC295EE");

    const uint WTD_UI_NONE = 2;
    const uint WTD_REVOKE_NONE = 0;
    const uint WTD_CHOICE_BLOB = 3;
    const uint WTD_STATEACTION_VERIFY = 1;
    const uint WTD_STATEACTION_CLOSE = 2;

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

    // Layouts and names mirror WINAPI `WINTRUST_DATA` and `WINTRUST_BLOB_INFO`.
#pragma warning disable CA1051, IDE1006
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_BLOB_INFO
    {
        public uint cbStruct;
        public Guid gSubject;
        public string? pcwszDisplayName;
        public uint cbMemObject;
        public IntPtr pbMemObject;
        public uint cbMemSignedMsg;
        public IntPtr pbMemSignedMsg;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pBlob;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
#pragma warning restore CA1051, IDE1006

    /// <summary>
    /// WinVerifyTrust's result for a catalog handed over in memory: 0 when it verified,
    /// otherwise the HRESULT it failed with.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int VerifyBytes(byte[] catBytes)
    {
        var content = GCHandle.Alloc(catBytes, GCHandleType.Pinned);
        var blob = IntPtr.Zero;
        try
        {
            var info = new WINTRUST_BLOB_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_BLOB_INFO>(),
                gSubject = CatalogSubject,
                pcwszDisplayName = "catalog",
                cbMemObject = (uint)catBytes.Length,
                pbMemObject = content.AddrOfPinnedObject(),
            };
            blob = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_BLOB_INFO>());
            Marshal.StructureToPtr(info, blob, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_BLOB,
                pBlob = blob,
                dwStateAction = WTD_STATEACTION_VERIFY,
            };
            // INVALID_HANDLE_VALUE: no window, no UI.
            int result = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);

            // The verify call leaves provider state behind; closing releases it.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
            return result;
        }
        finally
        {
            if (blob != IntPtr.Zero)
            {
                Marshal.DestroyStructure<WINTRUST_BLOB_INFO>(blob);
                Marshal.FreeHGlobal(blob);
            }
            content.Free();
        }
    }

    /// <summary>A short name for a trust result, for reports; the hex code when it is not a known one.</summary>
    public static string Describe(int result) => unchecked((uint)result) switch
    {
        0 => "trusted",
        // The default result: WinVerifyTrust did not run (off Windows).
        0xFFFFFFFF => "not verified",
        0x800B0100 => "no signature",            // TRUST_E_NOSIGNATURE
        0x800B0101 => "expired",                 // CERT_E_EXPIRED
        0x800B0109 => "untrusted root",          // CERT_E_UNTRUSTEDROOT
        0x800B010A => "chain incomplete",        // CERT_E_CHAINING
        0x800B010C => "revoked",                 // CERT_E_REVOKED
        0x800B0111 => "explicitly distrusted",   // TRUST_E_EXPLICIT_DISTRUST
        0x800B0003 => "unknown subject form",    // TRUST_E_SUBJECT_FORM_UNKNOWN
        0x80096010 => "bad digest",              // TRUST_E_BAD_DIGEST
        _ => $"0x{result:X8}",
    };
}
