using System.IO;
using System.Text.Json;
using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>One support thread as the app remembers it. The server is the source of truth for
/// the conversation; this only remembers enough to show it again and to count what is new.</summary>
public sealed class TrackedRequest
{
    public string Id { get; set; } = "";
    public string Subject { get; set; } = "";
    public SupportCategory Category { get; set; }
    public DateTime CreatedUtc { get; set; }
    public SupportState State { get; set; }
    public DateTime UpdatedUtc { get; set; }

    /// <summary>How many messages the user has already seen — the count, not the text. Cheap, and
    /// good enough to know what is new.</summary>
    public int SeenMessages { get; set; }
    public int TotalMessages { get; set; }

    /// <summary>
    /// Clamped at zero so a server count that shrinks below what was seen never shows a negative
    /// badge.
    /// </summary>
    public int Unread => Math.Max(0, TotalMessages - SeenMessages);
}

/// <summary>
/// The signed-in user's support threads, kept on this machine so the support page can show a list
/// and so the tray can count what is unread.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SupportRequestStore
{
    public SupportRequestStore(string path = null)
    {
        // The default path sits under the user's local application data, so each Windows user has
        // their own list.
        _path = path
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BellaLor.Net", "requests.json");
    }

    public IReadOnlyList<TrackedRequest> All()
    {
        // The lock is static, so every store instance in the process is serialized, even one with
        // a different path.
        lock (Gate)
        {
            return Load().OrderByDescending(r => r.CreatedUtc).ToList();
        }
    }

    public int UnreadTotal()
    {
        lock (Gate)
        {
            return Load().Sum(r => r.Unread);
        }
    }

    /// <summary>Remember a request the user just filed.</summary>
    public void Add(string id, string subject, SupportCategory category, DateTime createdUtc)
    {
        lock (Gate)
        {
            var all = Load();
            // Re-adding an id replaces the earlier entry rather than duplicating it.
            all.RemoveAll(r => r.Id == id);
            all.Add(new TrackedRequest
            {
                Id = id,
                Subject = subject,
                Category = category,
                CreatedUtc = createdUtc,
                UpdatedUtc = createdUtc,
                State = SupportState.AwaitingUs,
                TotalMessages = 1,
                SeenMessages = 1,
            });
            Save(all);
        }
    }

    /// <summary>Refresh one thread from the server. Returns how many new messages it has for us —
    /// the number the support page and the tray badge are built from.</summary>
    public int Update(SupportThreadView thread)
    {
        lock (Gate)
        {
            var all = Load();
            var existing = all.FirstOrDefault(r => r.Id == thread.Id);
            if (existing == null)
            {
                // Threads not filed from this machine are not tracked, and never count as new.
                return 0;
            }

            var before = existing.Unread;
            existing.State = thread.State;
            existing.UpdatedUtc = thread.UpdatedUtc;
            existing.TotalMessages = thread.Messages.Count;
            // Clamped so messages the server later drops cannot hide new ones that arrive
            // afterward.
            if (existing.SeenMessages > existing.TotalMessages)
            {
                existing.SeenMessages = existing.TotalMessages;
            }

            // An empty subject from the server keeps the one stored locally.
            if (thread.Subject.Length > 0)
            {
                existing.Subject = thread.Subject;
            }

            Save(all);
            // Only growth since the last refresh is reported. For example, 1 unread before and 3
            // after returns 2.
            return Math.Max(0, existing.Unread - before);
        }
    }

    /// <summary>The user has seen this thread: clear its unread count without touching the server.</summary>
    public void MarkRead(string id)
    {
        lock (Gate)
        {
            var all = Load();
            var request = all.FirstOrDefault(r => r.Id == id);
            if (request == null)
            {
                return;
            }

            request.SeenMessages = request.TotalMessages;
            Save(all);
        }
    }

    /// <summary>Your own reply, just posted, counts as seen — otherwise it would show up as
    /// unread on the next refresh.</summary>
    public void NoteOwnReply(string id)
    {
        lock (Gate)
        {
            var all = Load();
            var request = all.FirstOrDefault(r => r.Id == id);
            if (request == null)
            {
                return;
            }

            // Adding one here, and again when the server returns the reply, works out because
            // Update sets TotalMessages from the server and leaves SeenMessages as is.
            request.TotalMessages++;
            request.SeenMessages = request.TotalMessages;
            request.State = SupportState.AwaitingUs;
            request.UpdatedUtc = DateTime.UtcNow;
            Save(all);
        }
    }

    public void Forget(string id)
    {
        lock (Gate)
        {
            var all = Load();
            all.RemoveAll(r => r.Id == id);
            Save(all);
        }
    }

    private List<TrackedRequest> Load()
    {
        _unreadable = false;
        try
        {
            if (!File.Exists(_path))
            {
                return new List<TrackedRequest>();
            }

            // A file holding the JSON literal null gives an empty list rather than null.
            return JsonSerializer.Deserialize<List<TrackedRequest>>(File.ReadAllText(_path), Json)
                ?? new List<TrackedRequest>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn(LogArea.Support, "could not read the request list: " + ex.Message);
            // A corrupt or unreadable file reads as empty. The next Save overwrites a corrupt one,
            // but leaves an unreadable one as it is, so the requests it holds are not lost.
            _unreadable = ex is not JsonException;
            return new List<TrackedRequest>();
        }
    }

    private void Save(List<TrackedRequest> all)
    {
        if (_unreadable)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            // Written to a temporary file and then moved over, so an interrupted write never
            // leaves a half-written list in place.
            File.WriteAllText(tmp, JsonSerializer.Serialize(all, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Save failures are logged and swallowed, so callers never see them, and the in-memory
            // change is lost.
            AppLog.Error(LogArea.Support, "could not save the request list", ex, false);
        }
    }

    private readonly string _path;
    /// <summary>Set by Load when the file was there but could not be read; Save then writes nothing.</summary>
    private bool _unreadable;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly object Gate = new();
}
