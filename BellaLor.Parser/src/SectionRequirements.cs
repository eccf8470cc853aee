/*
 * Resolve picks the best decorated variant of an install section in the primary INF, then Walk
 * follows its CopyFiles, Include and Needs entries recursively. Each Needs entry is looked for in
 * the same document, then in sibling package INFs named by Include, then in reference INFs named
 * by Include, and finally in any reference INF defining that section. Files reached through
 * reference documents go to ExternalFiles instead of Files, and needs found nowhere are recorded
 * as unresolved. One visited set of (document name, section) pairs, shared across the walk, stops
 * cycles and repeated visits.
 */
using System.Diagnostics.CodeAnalysis;

namespace BellaLor.Parser;

/// <summary>
/// Everything an INF install section references, gathered by following
/// CopyFiles, Include and Needs across sections.
///
/// Generic device-class sections (e.g. GenericNetwk.NTamd64) carry no
/// CopyFiles of their own; their files live in named sections reached through
/// Include/Needs chains such as GenericNetwk.CopyFiles.NTamd64.utils.
/// </summary>
public sealed record SectionRequirements
{
    /// <summary>Files the package ships and installs.</summary>
    public required IReadOnlySet<string> Files { get; init; }

    /// <summary>Inbox files referenced according to the system reference set.</summary>
    public IReadOnlySet<string> ExternalFiles { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Needs entries that could not be resolved in any candidate file.</summary>
    public required IReadOnlyList<string> UnresolvedNeeds { get; init; }

    /// <summary>
    /// True when every section the install section depends on was found and
    /// walked.
    /// </summary>
    public bool IsComplete => UnresolvedNeeds.Count == 0;
}

/// <summary>
/// Walks the install section graph and collects the CopyFiles union.
/// </summary>
public sealed class CopyFilesResolver
{
    private readonly InfDocument _primary;
    private readonly IReadOnlyDictionary<string, InfDocument> _siblings;
    private readonly InfReferenceSet _reference;

    public CopyFilesResolver(InfDocument primary,
        IReadOnlyDictionary<string, InfDocument>? siblings = null,
        InfReferenceSet? reference = null)
    {
        _primary = primary;
        // Sibling lookups use Path.GetFileName of each Include value, so keys are bare file names;
        // only the default dictionary is guaranteed to ignore case.
        _siblings = siblings ?? new Dictionary<string, InfDocument>(StringComparer.OrdinalIgnoreCase);
        _reference = reference ?? InfReferenceSet.Empty;
    }

    /// <summary>
    /// When no variant of the section exists, nothing is walked and the result has empty sets and
    /// no unresolved needs, so IsComplete is true; a minOsBuild of zero or less turns off bound
    /// filtering.
    /// </summary>
    public SectionRequirements Resolve(string installSection, InfArchitecture arch, long minOsBuild)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var external = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unresolved = new List<string>();
        // The primary document is keyed by the empty name, siblings by their Include value and
        // fallback reference hits by "<inbox>" plus the need.
        var visited = new HashSet<(string Doc, string Section)>();

        string? best = SelectVariant(_primary, installSection, arch, minOsBuild);
        if (best is not null)
            Walk(_primary, "", best, files, external, unresolved, visited, fromReference: false);

        // Names left empty or still carrying a '%' token after string resolution are dropped from
        // both sets.
        files.RemoveWhere(f => f.Length == 0 || f.Contains('%'));
        external.RemoveWhere(f => f.Length == 0 || f.Contains('%'));
        return new SectionRequirements { Files = files, ExternalFiles = external, UnresolvedNeeds = unresolved };
    }

    /// <summary>
    /// Matches the exact name or the name plus a dot and decoration, so "Inst" matches "Inst.X" but
    /// not "InstEx".
    /// </summary>
    private static IEnumerable<string> Variants(InfDocument doc, string section) =>
        doc.SectionNames.Where(s =>
            s.Equals(section, StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith(section + ".", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A variant whose parsed architecture equals arch and has a non-empty decoration ranks 2; one
    /// whose parsed architecture is default ranks 1; any other architecture is skipped. Ties go to
    /// the larger bound, so among rank-2 candidates with bounds 0 and 5 and minOsBuild 10, the
    /// bound-5 variant wins.
    /// </summary>
    private static string? SelectVariant(InfDocument doc, string section, InfArchitecture arch, long minOsBuild)
    {
        string? best = null;
        (int Rank, long Bound) bestRank = (-1, -1);

        foreach (string candidate in Variants(doc, section))
        {
            // The decoration is the text after "section.", or empty for the exact name.
            string deco = candidate.Length > section.Length
                ? candidate[(section.Length + 1)..]
                : "";
            var (dArch, bound) = InfPackage.ParseDecoration(deco);
            int rank;
            if (dArch == arch && deco.Length > 0)
                rank = 2;
            else if (dArch != default)
                continue;
            else
                rank = 1;
            // service-pack bounds above what will be installed are skipped
            if (minOsBuild > 0 && bound > minOsBuild)
                continue;

            // bestRank starts at (-1, -1), so the first candidate that survives the filters always
            // becomes best.
            if (rank > bestRank.Rank || (rank == bestRank.Rank && bound > bestRank.Bound))
            {
                best = candidate;
                bestRank = (rank, bound);
            }
        }
        return best;
    }

    private void Walk(InfDocument doc, string docName, string section,
        HashSet<string> files, HashSet<string> external, List<string> unresolved,
        HashSet<(string Doc, string Section)> visited, bool fromReference)
    {
        // Re-entering a pair returns at once, which ends Include/Needs cycles.
        if (!visited.Add((docName, section)))
            return;

        var includes = new List<string>();
        var needs = new List<string>();

        // Includes and needs are only collected here and handled after the loop, so an Include
        // line placed after Needs still takes part in resolution.
        foreach (string line in doc.Lines(section))
        {
            int eq = line.IndexOf('=');
            // Lines with no '=' or with '=' first have no key and are ignored.
            if (eq <= 0) continue;
            string key = line[..eq].Trim();
            string value = line[(eq + 1)..];

            if (key.Equals("CopyFiles", StringComparison.OrdinalIgnoreCase))
            {
                AddCopyFiles(doc, value, fromReference ? external : files);
            }
            else if (key.Equals("Include", StringComparison.OrdinalIgnoreCase))
            {
                includes.AddRange(InfDocument.SplitFields(value).Where(f => f.Length > 0));
            }
            else if (key.Equals("Needs", StringComparison.OrdinalIgnoreCase))
            {
                needs.AddRange(InfDocument.SplitFields(value).Where(f => f.Length > 0));
            }
        }

        foreach (string need in needs)
        {
            // A section in the same file satisfies the need first.
            if (doc.HasSection(need))
            {
                Walk(doc, docName, need, files, external, unresolved, visited, fromReference);
                continue;
            }

            bool found = false;
            foreach (string inc in includes)
            {
                // Only the first include providing the need is used, and every variant of the need
                // in it is walked, not one chosen by architecture.
                if (_siblings.TryGetValue(Path.GetFileName(inc), out InfDocument? sibling) && sibling.HasSection(need))
                {
                    foreach (string v in Variants(sibling, need))
                        Walk(sibling, inc, v, files, external, unresolved, visited, fromReference);
                    found = true;
                    break;
                }
            }
            if (found) continue;

            // Inbox inf the package depends on (usb.inf, pci.inf, netamd64.inf…)
            foreach (string inc in includes)
            {
                InfDocument? inbox = _reference.TryGet(inc);
                if (inbox is not null && inbox.HasSection(need))
                {
                    foreach (string v in Variants(inbox, need))
                        Walk(inbox, inc, v, files, external, unresolved, visited, fromReference: true);
                    found = true;
                    break;
                }
            }
            if (found) continue;

            // fallback: any inbox inf that defines the section
            InfDocument? any = _reference.FindSection(need);
            if (any is not null)
            {
                foreach (string v in Variants(any, need))
                    Walk(any, "<inbox>" + need, v, files, external, unresolved, visited, fromReference: true);
                found = true;
            }
            if (!found)
                unresolved.Add(includes.Count > 0 ? need + " (from " + string.Join("/", includes) + ")" : need);
        }
    }

    /// <summary>
    /// A field starting with '@' names one file directly; any other field is read as a section name
    /// whose lines each name a file.
    /// </summary>
    private static void AddCopyFiles(InfDocument doc, string value, HashSet<string> files)
    {
        foreach (string field in InfDocument.SplitFields(value))
        {
            if (field.Length == 0) continue;
            if (field[0] == '@')
            {
                files.Add(doc.ResolveStrings(field[1..]));
                continue;
            }
            // a reference to another section naming files directly
            foreach (string line in doc.Lines(field))
            {
                string[] parts = InfDocument.SplitFields(line);
                if (parts.Length == 0 || parts[0].Length == 0) continue;
                // The second field is taken when present and non-empty, otherwise the first:
                // "a.sys,b.sys" adds b.sys and "c.sys" adds c.sys.
                files.Add(doc.ResolveStrings(parts.Length > 1 && parts[1].Length > 0 ? parts[1] : parts[0]));
            }
        }
    }
}
