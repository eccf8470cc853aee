using System.Collections.Concurrent;
using System.IO;

namespace BellaLor.Parser;

/// <summary>
/// INFs that are not part of the archive being analyzed but that its files reference.
/// Resolution needs those INFs' section text.
/// </summary>
public sealed class InfReferenceSet
{
    readonly Dictionary<string, string> _paths;
    readonly Lazy<Dictionary<string, InfDocument>> _sectionIndex;
    /// <summary>
    /// Null results are cached too, so a missing or unreadable name is not looked up again.
    /// </summary>
    readonly ConcurrentDictionary<string, InfDocument?> _cache = new(StringComparer.OrdinalIgnoreCase);

    InfReferenceSet(Dictionary<string, string> paths)
    {
        _paths = paths;
        // Built once, on the first FindSection. Building parses every INF in the set.
        _sectionIndex = new(BuildSectionIndex, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public int Count => _paths.Count;

    public static InfReferenceSet Empty { get; } = new(new(StringComparer.OrdinalIgnoreCase));

    public static InfReferenceSet Load(string directory)
    {
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing directory yields the shared Empty instance, not a new one.
        if (!Directory.Exists(directory)) return Empty;

        // First occurrence of a file name wins.
        foreach (var file in Directory.EnumerateFiles(directory, "*.inf", SearchOption.AllDirectories))
            paths.TryAdd(Path.GetFileName(file), file);

        return new(paths);
    }

    public InfDocument? TryGet(string fileName)
    {
        // Lookup is by file name alone; any directory part of the argument is ignored.
        var key = Path.GetFileName(fileName);
        if (key.Length == 0) return null;

        // GetOrAdd may run this factory more than once for the same name under contention; only
        // one result is stored.
        return _cache.GetOrAdd(key, static (name, state) =>
        {
            if (!state._paths.TryGetValue(name, out var path)) return null;
            try { return InfDocument.Parse(File.ReadAllBytes(path)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; } // unreadable here is merely absent, not an error
        }, this);
    }

    Dictionary<string, InfDocument> BuildSectionIndex()
    {
        var index = new Dictionary<string, InfDocument>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in _paths.Keys)
        {
            // Goes through the cache, so documents parsed here are reused by later TryGet calls.
            var doc = TryGet(path);
            if (doc is null) continue;
            foreach (var s in doc.SectionNames)
                index.TryAdd(s, doc); // first wins
        }
        return index;
    }

    /// <summary>The referenced INF that declares a `[Section]`, or null.</summary>
    public InfDocument? FindSection(string section)
        => _sectionIndex.Value.GetValueOrDefault(section);
}
