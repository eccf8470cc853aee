namespace BellaLor.Core;

using System.Runtime.Versioning;

/// <summary>
/// What has already gone to BellaLor - the upload delta's memory.
/// <para>
/// Lives beside the update history.
/// </para>
/// <para>
/// The committed failure mode is forgetting, and forgetting is safe: every route that loses
/// the snapshot sends something that is already in the catalogue, and the catalogue absorbs
/// it. Sending twice is slower, never lossy - that is why this cannot default to not sending.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class UploadSnapshot
{
    /// <summary>
    /// Same folder as history.json.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLor.Net", "upload-snapshot.txt");

    /// <summary>The hmd5 keys already uploaded. Empty when there is no file yet.
    /// An unreadable file is <b>also</b> empty - see the class remarks.</summary>
    public static HashSet<string> Load(string? path = null)
    {
        var file = path ?? DefaultPath;
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(file)) return keys;
            // ReadLines is lazy, so an IO error partway through can still be caught below and
            // leaves keys read so far.
            foreach (var line in File.ReadLines(file))
            {
                var key = line.Trim();
                // Only 32-character lines are accepted, the length of an MD5 in hex; blank or
                // stray lines are ignored.
                if (key.Length == 32) keys.Add(key);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Returning what was read, possibly nothing, means items are uploaded again, which the
            // class treats as the safe side.
            AppLog.Warn(LogArea.Upload, $"could not read the upload snapshot: {e.Message}");
        }

        return keys;
    }

    /// <summary>Atomic: a crash mid-write must not leave a snapshot that reads as "uploaded
    /// nothing", because that is not a safe state to recover <i>from</i>, only <i>to</i>.</summary>
    public static void Save(IEnumerable<string> keys, string? path = null)
    {
        var file = path ?? DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".new";
            // Duplicates are dropped case-insensitively and keys sorted, so the file stays stable
            // for the same set of keys.
            File.WriteAllLines(temp, keys.Distinct(StringComparer.OrdinalIgnoreCase).Order());
            // The old snapshot is replaced only after the new one is fully written.
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn(LogArea.Upload, $"could not write the upload snapshot: {e.Message}");
        }
    }
}
