using System.Globalization;
using System.IO.Compression;
using System.Runtime.Versioning;
using BellaLor.Core.Extraction;
using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>What archiving one driver came to. Not the Parser's class of that name, which describes an archive's contents.</summary>
public enum ArchiveResult
{
    Archived,
    AlreadyArchived,
    /// <summary>The driver store holds no folder for the device's INF.</summary>
    NoSource,
    /// <summary>The archive holds nothing that identifies a package.</summary>
    Empty,
    Failed,
}

/// <summary>What <see cref="DriverArchiver.Archive"/> did, and where the archive is.</summary>
/// <param name="PackageIdentity">The 32-character identity of the archived files, null unless archiving succeeded.</param>
/// <param name="Bytes">The archive's size on disk.</param>
public sealed record ArchiveOutcome(ArchiveResult Result, string Message, string ArchiveName, string ZipPath,
    string? PackageIdentity = null, long Bytes = 0)
{
    public bool Succeeded => Result is ArchiveResult.Archived or ArchiveResult.AlreadyArchived;
}

/// <summary>
/// Packs a device's driver, as the driver store holds it, into <c>%LOCALAPPDATA%\BellaLor.Net\Driver Archives\&lt;name&gt;.zip</c>,
/// named by <see cref="DriverExtractor.PredictArchiveName"/> and identified by <see cref="ArchiveIdentity.PackageIdentity"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DriverArchiver
{
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLor.Net", "Driver Archives");

    /// <summary>The driver store the packages are taken from exists from Windows Vista (6.0) on.</summary>
    public static bool IsSupported => OsVersion.Major >= 6;

    internal static string ZipPathOf(string archiveName) => Path.Combine(Folder, archiveName + ".zip");

    /// <summary>
    /// Builds the device's archive unless it is already there, then reads its identity back from it. Cancellation throws and
    /// leaves no partial archive.
    /// </summary>
    public ArchiveOutcome Archive(ScannedDevice device, CompressionLevel? level, CancellationToken ct)
    {
        var name = DriverExtractor.PredictArchiveName(device);
        var zip = ZipPathOf(name);
        var result = ArchiveResult.AlreadyArchived;
        try
        {
            if (!File.Exists(zip))
            {
                if (DriverExtractor.SourceFolder(device) is not { } folder)
                    return new ArchiveOutcome(ArchiveResult.NoSource, $"the driver store holds no package for {device.InfPath}", name, zip);
                Build(folder, zip, level ?? CompressionLevel.Optimal, ct);
                result = ArchiveResult.Archived;
            }

            string? identity;
            using (var archive = ZipFile.OpenRead(zip))
                identity = ArchiveIdentity.PackageIdentity(archive.Entries
                    .Where(e => e.Name.Length > 0)
                    .Select(e => new ArchiveEntry(e.FullName, e.Crc32)).ToList());
            if (identity is null)
                return new ArchiveOutcome(ArchiveResult.Empty, "the archive holds no file that identifies a package", name, zip);

            return new ArchiveOutcome(result, result == ArchiveResult.Archived ? "archived" : "already archived", name, zip,
                identity, new FileInfo(zip).Length);
        }
        catch (InvalidDataException e)
        {
            // An archive that does not open is removed, so the next pass builds it again.
            File.Delete(zip);
            return new ArchiveOutcome(ArchiveResult.Failed, "the archive was damaged and has been removed: " + e.Message, name, zip);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new ArchiveOutcome(ArchiveResult.Failed, e.Message, name, zip);
        }
    }

    /// <summary>Zips every file under <paramref name="folder"/> beside the target first, and moves it into place only once complete.</summary>
    private static void Build(string folder, string zip, CompressionLevel level, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        var part = zip + ".part";
        try
        {
            using (var archive = ZipFile.Open(part, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    archive.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'), level);
                }
            }
            File.Move(part, zip, overwrite: true);
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }
    }

    /// <summary>Removes an archive this program built.</summary>
    public void Delete(string archiveName) => File.Delete(ZipPathOf(archiveName));

    /// <summary>A byte count as a person reads it, e.g. <c>12.5 MB</c>.</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024d:0.#} KB"),
        < 1024L * 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024d / 1024:0.#} MB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024d / 1024 / 1024:0.#} GB"),
    };
}
