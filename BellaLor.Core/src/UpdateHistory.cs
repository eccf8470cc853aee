using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Core;

/// <summary>
/// Every offer — and what happened to it — so the history tab can show the
/// whole picture and undo an install.
/// </summary>
public sealed class UpdateHistory
{
    /// <summary>
    /// Once a save holds more than this many rows, the oldest by ChangedUtc are dropped; nothing
    /// trims on load or in memory.
    /// </summary>
    private const int MaxEntries = 1000;

    private readonly List<UpdateHistoryEntry> _entries;

    private UpdateHistory(List<UpdateHistoryEntry> entries) => _entries = entries;

    /// <summary>Newest first.</summary>
    public IReadOnlyList<UpdateHistoryEntry> Entries =>
        _entries.OrderByDescending(e => e.ChangedUtc).ToList();

    /// <summary>
    /// Driver id + version string here, not a candidate: bare hmd5 is wrong
    /// because several manufacturer packages legitimately teach the same
    /// hardware id.
    /// </summary>
    public bool HasFailed(string hmd5, string version)
    {
        // The key is hmd5 and version joined by a bar, so it must be built the same way as
        // UpdateHistoryEntry.Key for the match to hit.
        var key = hmd5 + "|" + version;
        // Any one of these outcomes for this exact driver and version counts as a failure;
        // Installed and RolledBack do not.
        return _entries.Any(e => e.Outcome is UpdateOutcome.Failed
                or UpdateOutcome.Unresolved
                or UpdateOutcome.CheckFailed
                or UpdateOutcome.InstalledButFaulty
            && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BellaLor.Net", "history.json");

    public static UpdateHistory Load() => LoadFrom(FilePath);

    /// <summary>
    /// A history holding sample rows, for rendering the Updates tab on a machine
    /// with no run behind it. Its application goes to a throwaway file, so
    /// rendering a sample never edits the one history that is real.
    /// </summary>
    public static UpdateHistory ForSample(IEnumerable<UpdateHistoryEntry> rows) =>
        new(rows.ToList())
        {
            _path = Path.Combine(Path.GetTempPath(), $"dmx-history-sample-{Guid.NewGuid():N}.json"),
        };

    /// <summary>
    /// Set to the real file by default; LoadFrom and ForSample overwrite it, so a sample never
    /// writes to the shared history.
    /// </summary>
    private string _path = FilePath;

    /// <summary>
    /// False when the file could not be read in, so this instance must not write
    /// it back: saving then would replace entries that are still on disk with
    /// whatever we held in memory.
    /// </summary>
    private bool _readable = true;

    private const int ReadAttempts = 3;
    private const int ReadRetryMs = 70;

    internal static UpdateHistory LoadFrom(string path)
    {
        // A missing file is a first run, not a read failure, so this instance stays writable.
        if (!File.Exists(path))
            return new UpdateHistory(new List<UpdateHistoryEntry>()) { _path = path };
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<List<UpdateHistoryEntry>>(
                    File.ReadAllText(path), Options);
                // A file holding the JSON literal null deserializes to null and is treated as
                // empty, still writable.
                return parsed is null
                    ? new UpdateHistory(new List<UpdateHistoryEntry>()) { _path = path }
                    : new UpdateHistory(parsed) { _path = path };
            }
            catch (JsonException e)
            {
                AppLog.Warn(LogArea.App,
                    $"the update history could not be read and will start empty - {e.Message}");
                return new UpdateHistory(new List<UpdateHistoryEntry>()) { _path = path };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Sharing and permission errors are often transient, so up to three attempts,
                // about 140 ms of waiting in all, come before giving up.
                if (attempt < ReadAttempts)
                {
                    Thread.Sleep(ReadRetryMs);
                    continue;
                }

                AppLog.Warn(LogArea.App,
                    $"the update history could not be read after {ReadAttempts} attempts, so this " +
                    $"session will not record to it - {e.Message}");
                // Unlike the JSON case, the file may still hold good entries, so saving is
                // switched off for this instance.
                return new UpdateHistory(new List<UpdateHistoryEntry>()) { _path = path, _readable = false };
            }
        }
    }

    /// <summary>
    /// Writes every offer from this run that is not already here. Offers we
    /// already know about keep their original <c>FirstSeenUtc</c>: "when did the
    /// available version change" is the whole question.
    /// </summary>
    public IReadOnlyList<UpdateHistoryEntry> RecordFound(IEnumerable<UpdateHistoryEntry> found)
    {
        // Existing keys are seeded case-insensitively, so an offer matching a known row differing
        // only in case is not added again.
        var known = _entries.Select(e => e.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = new List<UpdateHistoryEntry>();
        foreach (var entry in found)
        {
            // Rows with no hmd5 are skipped; GoBackCandidates also ignores them.
            if (entry.Hmd5.Length == 0) continue;
            // Add returning false also drops duplicates within this same batch, keeping the first
            // one seen.
            if (!known.Add(entry.Key)) continue;
            // A new row's outcome time starts at when it was first seen, before any outcome is
            // recorded.
            entry.OutcomeAtUtc = entry.FirstSeenUtc;
            _entries.Add(entry);
            added.Add(entry);
        }

        // Nothing is written when every offer was already known.
        if (added.Count > 0) Save();
        return added;
    }

    public void RecordOutcome(string hmd5, string version, UpdateOutcome outcome,
        string detail = "", string? detailKey = null, IReadOnlyList<string>? detailArgs = null)
    {
        var key = hmd5 + "|" + version;
        var entry = _entries.FirstOrDefault(e =>
            string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        // Outcomes only update existing rows; an outcome for an offer never recorded is logged and
        // dropped.
        if (entry is null)
        {
            AppLog.Warn(LogArea.App, $"an outcome was not recorded: no history row for {key} ({outcome})");
            return;
        }

        entry.Outcome = outcome;
        entry.OutcomeAtUtc = DateTime.UtcNow;
        entry.Detail = detail;
        entry.DetailKey = detailKey;
        // The arguments are copied into a fresh array, so later changes to the caller's list do
        // not reach the history.
        entry.DetailArgs = detailArgs is null ? [] : [.. detailArgs];
        Save();
    }

    public void Clear()
    {
        _entries.Clear();
        Save();
    }

    /// <summary>
    /// Entries still worth offering a rollback for: something of this device was
    /// installed, and the version putting it back is a different one.
    /// </summary>
    public IReadOnlySet<UpdateHistoryEntry> GoBackCandidates() => GoBackCandidates(_entries);

    /// <summary>Separate so it can be exercised without a file behind it.</summary>
    internal static IReadOnlySet<UpdateHistoryEntry> GoBackCandidates(IEnumerable<UpdateHistoryEntry> entries)
    {
        var withGoBack = new HashSet<UpdateHistoryEntry>(ReferenceEqualityComparer.Instance);
        // Rows are grouped per device by hmd5 case-insensitively, so every version of one device
        // competes for latest.
        foreach (var device in entries.Where(e => e.Hmd5.Length > 0)
                     .GroupBy(e => e.Hmd5, StringComparer.OrdinalIgnoreCase))
        {
            // Only outcomes that leave something installed, or a rollback, decide the device's
            // current state; offers still pending are ignored.
            var latest = device
                .Where(e => e.Outcome is UpdateOutcome.Installed or UpdateOutcome.CheckFailed
                    or UpdateOutcome.InstalledButFaulty or UpdateOutcome.RolledBack)
                .OrderByDescending(e => e.ChangedUtc)
                .FirstOrDefault();
            // A later RolledBack row hides earlier installs, so a device already rolled back gets
            // no further offer.
            if (latest is { Outcome: UpdateOutcome.Installed or UpdateOutcome.InstalledButFaulty }
                && latest.InstalledVersion.Trim().Length > 0
                && !IsSameVersion(latest.InstalledVersion, latest.AvailableVersion))
                withGoBack.Add(latest);
        }

        return withGoBack;
    }

    /// <summary>
    /// Plain equality first; the numeric comparer is used only when both sides are digits and dots,
    /// e.g. "1.02" against "1.2".
    /// </summary>
    public static bool IsSameVersion(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)
        || (LooksNumeric(a) && LooksNumeric(b)
            && BellaLor.Protocol.DriverVersionComparer.Compare(a, b) == 0);

    private static bool LooksNumeric(string version) =>
        version.Trim().Length > 0 && version.Trim().All(c => char.IsAsciiDigit(c) || c == '.');

    private void Save()
    {
        if (!_readable)
        {
            // The file could not be read, so this instance was built empty.
            // Writing now would throw away history still on the disk.
            return;
        }

        // Sorting oldest first lets RemoveRange drop the surplus from the front: 1005 rows lose
        // their 5 oldest.
        if (_entries.Count > MaxEntries)
        {
            _entries.Sort((a, b) => a.ChangedUtc.CompareTo(b.ChangedUtc));
            _entries.RemoveRange(0, _entries.Count - MaxEntries);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and moving it over means a crash mid-write leaves the
            // previous history intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_entries, Options));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed write is logged and the in-memory rows are kept, so a later save may still
            // succeed.
            AppLog.Warn(LogArea.App, "the update history could not be written - " + e.Message);
        }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
