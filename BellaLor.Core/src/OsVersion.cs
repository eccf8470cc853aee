/*
 * The static constructor runs once and asks ntdll's RtlGetVersion for the version. If that call
 * returns nonzero, it uses Environment.OSVersion instead. Every string property is then built from
 * those stored numbers and the runtime's reported architecture. A ProductType of 1 counts as a
 * workstation, and any other value counts as a server.
 */
using System.Runtime.Versioning;
using System.Runtime.InteropServices;

namespace BellaLor.Core;

/// <summary>The OS details , exact major/minor/build, server flag, and architecture , for diagnostics.</summary>
[SupportedOSPlatform("windows")]
public static class OsVersion
{
    /// <summary>
    /// IsServer compares ProductType with this value, and the fallback path assigns it, so a
    /// version that RtlGetVersion could not read is reported as a workstation.
    /// </summary>
    private const byte VER_NT_WORKSTATION = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RTL_OSVERSIONINFOEXW
    {
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public ushort wSuiteMask;
        public byte wProductType;
        public byte wReserved;
    }

    [DllImport("ntdll.dll")]
    private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEXW versionInfo);

    static OsVersion()
    {
        // The call expects dwOSVersionInfoSize to already hold the marshaled size of the struct,
        // so it is set before the call.
        var info = new RTL_OSVERSIONINFOEXW
        {
            dwOSVersionInfoSize = (uint)Marshal.SizeOf<RTL_OSVERSIONINFOEXW>()
        };

        // A return of zero means the struct was filled. On the fallback path SuiteMask stays 0.
        if (RtlGetVersion(ref info) == 0)
        {
            Major = (int)info.dwMajorVersion;
            Minor = (int)info.dwMinorVersion;
            Build = (int)info.dwBuildNumber;
            ProductType = info.wProductType;
            SuiteMask = info.wSuiteMask;
        }
        else
        {
            var version = Environment.OSVersion.Version;
            Major = version.Major;
            Minor = version.Minor;
            Build = version.Build;
            ProductType = VER_NT_WORKSTATION;
        }
    }

    public static int Major { get; }
    public static int Minor { get; }
    public static int Build { get; }
    public static int ProductType { get; }
    public static int SuiteMask { get; }

    public static bool IsServer => ProductType != VER_NT_WORKSTATION;
    /// <summary>
    /// For example, 10.0.22631 on a server gives "10.0.22631S".
    /// </summary>
    public static string VersionWithServerSuffix => $"{Major}.{Minor}.{Build}" + (IsServer ? "S" : "");
    public static string FullVersionWithArch => $"{Major}.{Minor}.{Build}-{Architecture}";
    /// <summary>
    /// The order is major, minor, product type, suite mask and build, so 10.0.19045 on a
    /// workstation with suite mask 0 gives "10.0.1.0.19045".
    /// </summary>
    public static string ConfigurationVersion => $"{Major}.{Minor}.{ProductType}.{SuiteMask}.{Build}";
    public static string ShortVersion => $"{Major}.{Minor}";

    /// <summary>
    /// Windows 10 and 11 both report major 10, so build 22000 splits them: 10.0.19045 gives
    /// "Windows 10". An unlisted major such as 5.1 gives "Windows 5.1".
    /// </summary>
    public static string ProductName => Major switch
    {
        6 => IsServer ? "Windows Server" : "Windows 8 or earlier",
        >= 10 when Build >= 22000 => IsServer ? "Windows Server" : "Windows 11",
        >= 10 => IsServer ? "Windows Server" : "Windows 10",
        _ => $"Windows {Major}.{Minor}"
    };

    public static string LegacyArchitecture => Environment.Is64BitOperatingSystem ? "64" : "32";

    public static string Architecture => RuntimeInformation.OSArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => "x64",
        System.Runtime.InteropServices.Architecture.X86 => "x86",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        _ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
    };
}
