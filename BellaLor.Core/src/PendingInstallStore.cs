using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Core;

/// <summary>
/// Installs that wanted a restart before the new driver could be proved.
///
/// Windows can keep a device's OLD driver loaded after one is installed, so
/// right after the install we don't know the verdict. We know it after the
/// restart. We just have to remember that we owe ourselves that look, and do
/// it the first time the app runs after a boot.
/// </summary>
public sealed class PendingInstallStore
{
    // 30 days is generous: nobody restarts on the day they install, and the
    // record has to survive the weekend a user doesn't turn their PC off.
    static readonly TimeSpan Expiry = TimeSpan.FromDays(30);

    // Be suspicious of any apparent boot that's only a little later than the
    // one recorded at install time.
    static readonly TimeSpan BootTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Null properties are left out of the file on write, so a record with a null field reads back
    /// with that property's default.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Serialises reads and writes of the file within this process.
    static readonly object Gate = new();

    /// <summary>
    /// Holds the loaded records plus whatever Add and Remove merged in from disk; entries older
    /// than the expiry are dropped only when the file is read.
    /// </summary>
    readonly List<PendingInstall> _entries;
    readonly string _path;

    PendingInstallStore(string path, List<PendingInstall> entries)
    {
        _path = path;
        _entries = entries;
    }

    public IReadOnlyList<PendingInstall> Entries => _entries;

    /// <summary>
    /// %LOCALAPPDATA%\BellaLor.Net\pending-installs.json.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BellaLor.Net", "pending-installs.json");

    /// <summary>
    /// Boot time, derived from the tick counter: subtracting the uptime from now
    /// puts the last boot back where it belongs.
    /// </summary>
    public static DateTime BootTimeUtc =>
        DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// A missing, unreadable or malformed file gives an empty store rather than an exception.
    /// </summary>
    public static PendingInstallStore Load() => LoadFrom(FilePath);

    public static PendingInstallStore LoadFrom(string path)
    {
        lock (Gate)
            return new PendingInstallStore(path, ReadFile(path));
    }

    static List<PendingInstall> ReadFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // The file can also hold the literal null, which deserialises to null and gives an
                // empty list.
                var stored = JsonSerializer.Deserialize<List<PendingInstall>>(File.ReadAllText(path), Options);
                if (stored is not null)
                {
                    var cutoff = DateTime.UtcNow - Expiry;
                    // Records installed 30 days or more ago are dropped on read and vanish from
                    // the file at the next Save.
                    return stored.Where(e => e.InstalledAtUtc > cutoff).ToList();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A store we cannot read is a store we must not crash the app over.
        }
        return [];
    }

    public void Add(PendingInstall entry)
    {
        lock (Gate)
        {
            // Other processes may share this file, so take theirs as well
            // before writing ours.
            Merge(ReadFile(_path));
            // Replaces any record with the same package and device hash, so installing the same
            // package twice keeps only the newer record.
            _entries.RemoveAll(e => Same(e, entry));
            _entries.Add(entry);
            Save();
        }
    }

    public void Remove(PendingInstall entry)
    {
        lock (Gate)
        {
            // Merging before removing keeps records that another process wrote since this store
            // was loaded.
            Merge(ReadFile(_path));
            if (_entries.RemoveAll(e => Same(e, entry)) > 0)
                Save();
        }
    }

    void Merge(List<PendingInstall> fromDisk)
    {
        foreach (var record in fromDisk)
        {
            // Records already in memory win over the disk copy with the same key, so in-memory
            // changes survive the merge.
            if (!_entries.Any(e => Same(e, record)))
                _entries.Add(record);
        }
    }

    // One record per (package, device hash).
    static bool Same(PendingInstall a, PendingInstall b) =>
        a.PackageId == b.PackageId && string.Equals(a.Hmd5, b.Hmd5, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entries whose install has been followed by a restart.
    /// </summary>
    public IReadOnlyList<PendingInstall> Due()
    {
        var booted = BootTimeUtc;
        // An entry counts as due only when the current boot is more than five minutes later than
        // the boot recorded at install. With a boot at 09:00 recorded, a computed boot of 09:03 is
        // not due and one of 09:06 is.
        return _entries.Where(e => booted > e.BootTimeAtInstallUtc + BootTolerance).ToList();
    }

    void Save()
    {
        try
        {
            // Writing to a temp file and moving it over the real one means a reader sees either
            // the old file or the new one, never half a write.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tempPath = _path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_entries, Options));
            File.Move(tempPath, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing this only delays a verdict.
        }
    }
}
