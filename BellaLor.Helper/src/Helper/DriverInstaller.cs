using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.InteropServices;
using BellaLor.Core;
using BellaLor.Elevation;
using BellaLor.Parser;
using ArchiveResult = BellaLor.Parser.ArchiveResult;

namespace BellaLor.Helper;

/// <summary>Install mode: puts a downloaded driver package on the device it was fetched for.</summary>
static class DriverInstaller
{
    // Force the package even when Windows ranks the present driver higher, and never show UI from the
    // hidden elevated process: a prompt fails the call instead.
    const uint INSTALLFLAG_FORCE = 0x00000001;
    const uint INSTALLFLAG_NONINTERACTIVE = 0x00000004;

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr hwndParent, string hardwareId, string fullInfPath,
        uint installFlags, [MarshalAs(UnmanagedType.Bool)] out bool rebootRequired);

    /// <summary>
    /// Unpacks <paramref name="archivePath"/> to a temporary folder, picks the INF that binds
    /// <paramref name="hwid"/> on this machine, installs it for the devices with that ID and reads back the
    /// version they run afterwards.
    /// </summary>
    public static BrokerResponse Install(string archivePath, string hwid, string userSid)
    {
        if (archivePath.Length == 0 || hwid.Length == 0 || !File.Exists(archivePath))
            return new BrokerResponse { Status = BrokerStatus.BadRequest, Message = "no package or hardware ID to install", Detail = archivePath };

        var archive = ArchiveReader.Read(archivePath);
        if (!archive.Ok)
            return new BrokerResponse { Status = BrokerStatus.Failed, Message = "the package could not be read",
                Detail = $"{archive.Failure}: {archive.FailureDetail}" };

        var os = Environment.OSVersion.Version;
        var inf = ChooseInf(archive, hwid, MachineArchitecture(), os.Major * 10_000_000_000 + os.Minor * 100_000_000L + os.Build);
        if (inf is null)
            return new BrokerResponse { Status = BrokerStatus.Failed, Message = "no driver in the package fits this device",
                Detail = $"no INF in {Path.GetFileName(archivePath)} binds {hwid} on this Windows" };

        var folder = Path.Combine(Path.GetTempPath(), "BellaLor.Install." + Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(archivePath, folder);
            var infPath = Path.Combine(folder, inf.InfName);

            if (!UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, hwid, infPath, INSTALLFLAG_FORCE | INSTALLFLAG_NONINTERACTIVE, out var reboot))
            {
                var error = Marshal.GetLastWin32Error();
                return new BrokerResponse { Status = BrokerStatus.Failed, ErrorCode = error, InfName = inf.InfName,
                    Message = "Windows did not install the driver", Detail = new Win32Exception(error).Message,
                    FoundVersion = FoundVersion(hwid) };
            }

            return new BrokerResponse { Status = BrokerStatus.Ok, ErrorCode = 0, InfName = inf.InfName,
                Message = "installed", Detail = $"{inf.InfName} {inf.DriverVersion} for {hwid}",
                RebootRequired = reboot, FoundVersion = FoundVersion(hwid) };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new BrokerResponse { Status = BrokerStatus.Failed, ErrorCode = e.HResult, InfName = inf.InfName,
                Message = "the package could not be unpacked", Detail = e.Message };
        }
        finally
        {
            // Windows has copied the package into its driver store by now; the unpacked copy is ours.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The INF that binds <paramref name="hwid"/> for <paramref name="architecture"/> on an OS at or above the
    /// floors its models sections name (<paramref name="osFloor"/> in <see cref="InfPackage.ParseDecoration"/>'s
    /// scale), leaving out rows whose files the package lacks: a hardware-ID match before a compatible-ID one,
    /// then the newest driver version, then the most specific OS floor. Null when none fits.
    /// </summary>
    internal static InfPackage? ChooseInf(ArchiveResult archive, string hwid, InfArchitecture architecture, long osFloor)
    {
        var id = hwid.Trim().ToUpperInvariant();
        return archive.Completeness
            .Where(row => string.Equals(row.Hwid, id, StringComparison.OrdinalIgnoreCase)
                && (row.Architecture == architecture || row.Architecture == InfArchitecture.Any)
                && row.MinOsBuild <= osFloor
                && row.State != Completeness.BrokenDescriptor)
            .Select(row => (Row: row, Package: archive.Packages.First(p => p.InfName == row.InfName)))
            .OrderBy(match => match.Row.Kind)
            .ThenByDescending(match => match.Package.VersionKey)
            .ThenByDescending(match => match.Row.MinOsBuild)
            .Select(match => match.Package)
            .FirstOrDefault();
    }

    static InfArchitecture MachineArchitecture() => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X86 => InfArchitecture.X86,
        Architecture.X64 => InfArchitecture.X64,
        Architecture.Arm => InfArchitecture.Arm,
        Architecture.Arm64 => InfArchitecture.Arm64,
        _ => InfArchitecture.Any,
    };

    /// <summary>The driver version the first present device with <paramref name="hwid"/> among its IDs runs now,
    /// as its driver key records it; null when no such device could be read.</summary>
    static string? FoundVersion(string hwid)
    {
        try
        {
            return new DeviceScanner().Scan()
                .FirstOrDefault(d => d.HardwareIds.Concat(d.CompatibleIds).Contains(hwid, StringComparer.OrdinalIgnoreCase))
                ?.DriverVersion;
        }
        catch (InvalidOperationException)
        {
            // The device list could not be opened; the install's own answer still stands.
            return null;
        }
    }
}
