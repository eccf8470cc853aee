using System.IO;

namespace BellaLor.Core;

/// <summary>Where the agent puts finished driver packages.</summary>
/// <remarks>
/// The agent downloads under the local application data folder. The folder an
/// older agent used in Documents is still swept: packages staged there take up
/// space the user may not be able to spare.
/// </remarks>
public static class DownloadPaths
{
    /// <summary>The agent's download folder now.</summary>
    public static string Current => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLor.Net", "Driver Downloads");

    /// <summary>Where an older agent downloaded. Swept, never written.</summary>
    public static string Legacy => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Driver Downloads");
}

/// <summary>
/// Bytes is each file's length measured just before its deletion.
/// </summary>
public readonly record struct PruneResult(int Files, long Bytes)
{
    public bool Removed => Files > 0;

    /// <summary>Field-wise sum, so one report covers both folders.</summary>
    public static PruneResult operator +(PruneResult a, PruneResult b) =>
        new(a.Files + b.Files, a.Bytes + b.Bytes);
}

/// <summary>
/// Age-based retention over the download folders.
/// </summary>
public static class DownloadPruner
{
    /// <summary>Finished packages are kept 30 days past the last write.</summary>
    public static readonly TimeSpan KeepFinished = TimeSpan.FromDays(30);

    /// <summary>
    /// Partial downloads and their ETag markers are kept seven days past the
    /// last write.
    /// </summary>
    public static readonly TimeSpan KeepPartial = TimeSpan.FromDays(7);

    private static readonly string[] FinishedExtensions = { ".dmx", ".zip" };

    /// <summary>Prunes both download folders; the count and bytes sum across them.</summary>
    public static PruneResult Run() => Run(DateTime.UtcNow);

    /// <summary>
    /// One clock reading serves both folders, so a file's verdict does not depend on sweep order.
    /// This overload lets a fixed time be used.
    /// </summary>
    internal static PruneResult Run(DateTime nowUtc) =>
        PruneFolder(DownloadPaths.Current, nowUtc) + PruneFolder(DownloadPaths.Legacy, nowUtc);

    /// <summary>
    /// Sweeps one folder, top level only.
    /// </summary>
    internal static PruneResult PruneFolder(string folder, DateTime nowUtc)
    {
        var pruned = new PruneResult(0, 0);
        try
        {
            // A folder-level error returns whatever was counted up to that point.
            if (!Directory.Exists(folder))
            {
                return pruned;
            }

            // Subfolders are never entered.
            foreach (string path in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
            {
                // Files that are neither packages nor partials are never touched.
                if (AgeLimitFor(path) is not { } limit)
                {
                    continue;
                }
                try
                {
                    var info = new FileInfo(path);
                    // Age counts from the last write, and a file exactly at the limit is deleted.
                    // A .part written 6 days 23 hours ago stays; a future timestamp keeps the
                    // file.
                    if (nowUtc - info.LastWriteTimeUtc < limit)
                    {
                        continue;
                    }
                    long size = info.Length;
                    info.Delete();
                    // A file is counted only once Delete has returned.
                    pruned += new PruneResult(1, size);
                }
                catch (IOException)
                {
                    // Vanished or still in use. Next pass takes it.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (IOException)
        {
            // The folder itself unreadable: the next pass tries again.
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (ArgumentException)
        {
        }

        return pruned;
    }

    /// <summary>
    /// Age limit for a download-folder file, or <c>null</c> for everything else.
    /// Partials and their ETag markers are matched first.
    /// </summary>
    internal static TimeSpan? AgeLimitFor(string path)
    {
        string fileName = Path.GetFileName(path);
        // This is tested before the extension, because ".part.etag" has the extension ".etag" and
        // would match nothing. The same holds for "x.zip.part", whose extension is ".part".
        if (fileName.EndsWith(".part.etag", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
        {
            return KeepPartial;
        }

        string extension = Path.GetExtension(fileName);
        foreach (string finished in FinishedExtensions)
        {
            if (extension.Equals(finished, StringComparison.OrdinalIgnoreCase))
            {
                return KeepFinished;
            }
        }

        return null;
    }
}
