using System.Runtime.Versioning;
using BellaLor.Protocol;

namespace BellaLor.Core.Extraction;

/// <summary>
/// Where a device's driver package lies in the driver store, and the name its archive gets.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DriverExtractor
{
    /// <summary>
    /// The archive's name, which is the name an extracted driver's folder gets: <see cref="ArchiveIdentity.ExtractionName"/>
    /// over the device's fields, its device id and DevType in the case the registry stores them (<see cref="DeviceIdCase"/>).
    /// </summary>
    public static string PredictArchiveName(ScannedDevice device)
    {
        var (connection, devType) = DeviceIdCase.Resolve(device);
        return ArchiveIdentity.ExtractionName(devType, device.DriverVersion, connection, device.ClassDev,
            device.DriverDate, device.Description, device.Manufacturer);
    }

    /// <summary>
    /// The driver store folder the device's INF was installed from (<c>FileRepository\...</c>), or null when the device has no
    /// INF or Windows does not know where its package lies.
    /// </summary>
    public static string? SourceFolder(ScannedDevice device)
    {
        if (device.InfPath.Length == 0) return null;
        // InfPath is the name of the copy in Windows\INF (oemNN.inf); the driver store knows the package by it.
        var inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", Path.GetFileName(device.InfPath));
        var buffer = new char[260];
        if (!NativeMethods.SetupGetInfDriverStoreLocationW(inf, IntPtr.Zero, null, buffer, (uint)buffer.Length, out uint required))
        {
            // Only a buffer too small for the path is worth a second call.
            if (required <= buffer.Length) return null;
            buffer = new char[required];
            if (!NativeMethods.SetupGetInfDriverStoreLocationW(inf, IntPtr.Zero, null, buffer, required, out _)) return null;
        }

        var end = Array.IndexOf(buffer, '\0');
        var folder = Path.GetDirectoryName(new string(buffer, 0, end < 0 ? buffer.Length : end));
        return folder is { Length: > 0 } && Directory.Exists(folder) ? folder : null;
    }

    /// <summary>The bytes of every file under <paramref name="folder"/>; what can be counted before a read fails.</summary>
    public static long StagedSize(string folder)
    {
        long total = 0;
        try
        {
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
                total += file.Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return total;
    }
}
