using System.Runtime.InteropServices;

namespace BellaLor.Core;

/// <summary>The SetupAPI and Configuration Manager calls the device scan and the driver archiving make.</summary>
internal static class NativeMethods
{
    // SetupDiGetClassDevs flags.
    internal const int DIGCF_PRESENT = 0x00000002;
    internal const int DIGCF_ALLCLASSES = 0x00000004;

    // SetupDiGetDeviceRegistryProperty properties.
    internal const uint SPDRP_DEVICEDESC = 0x00000000;
    internal const uint SPDRP_HARDWAREID = 0x00000001;
    internal const uint SPDRP_COMPATIBLEIDS = 0x00000002;
    internal const uint SPDRP_CLASS = 0x00000007;
    internal const uint SPDRP_DRIVER = 0x00000009;
    internal const uint SPDRP_CONFIGFLAGS = 0x0000000A;
    internal const uint SPDRP_MFG = 0x0000000B;
    internal const uint SPDRP_FRIENDLYNAME = 0x0000000C;

    /// <summary>One device of a device information set; <c>cbSize</c> must be set to the struct's size before use.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string? enumerator, IntPtr hwndParent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiGetDeviceInstanceIdW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
        [Out] char[]? deviceInstanceId, uint deviceInstanceIdSize, out uint requiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
        uint property, out uint propertyRegDataType, [Out] byte[]? propertyBuffer, uint propertyBufferSize, out uint requiredSize);

    /// <summary>The description of a setup class, as Device Manager heads its group with it.</summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupDiGetClassDescriptionW(ref Guid classGuid, [Out] char[] classDescription,
        uint classDescriptionSize, out uint requiredSize);

    /// <summary>The full path of an installed INF's copy in the driver store.</summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupGetInfDriverStoreLocationW(string fileName, IntPtr alternatePlatformInfo, string? localeName,
        [Out] char[] returnBuffer, uint returnBufferSize, out uint requiredSize);

    /// <summary>The devnode's status bits and problem code; returns a CONFIGRET, 0 (CR_SUCCESS) on success.</summary>
    [DllImport("cfgmgr32.dll")]
    internal static extern int CM_Get_DevNode_Status(out uint status, out uint problemNumber, uint devInst, int flags);
}
