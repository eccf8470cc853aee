using System.Text;

namespace BellaLor.Parser;

/// <summary>
/// A parsed INF file: its sections, their lines, and the [Strings] substitutions.
/// </summary>
public sealed class InfDocument
{
    /// <summary>
    /// Section names and string keys match regardless of case.
    /// </summary>
    private readonly Dictionary<string, List<string>> _sections = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> SectionNames { get; private set; } = [];

    private InfDocument()
    {
    }

    /// <summary>Whether the INF declares a section of this name.</summary>
    public bool HasSection(string name) => _sections.ContainsKey(name);

    /// <summary>Every line of one section, in source order, with comments already removed.</summary>
    public IReadOnlyList<string> Lines(string section)
        => _sections.TryGetValue(section, out List<string> lines) ? lines : [];

    public static InfDocument Parse(byte[] raw)
    {
        InfDocument doc = new();
        doc.Load(Decode(raw));
        return doc;
    }

    public static InfDocument Parse(string text)
    {
        InfDocument doc = new();
        doc.Load(text);
        return doc;
    }

    /// <summary>
    /// Honors a UTF-16 or UTF-8 byte order mark; otherwise the text is read as strict UTF-8,
    /// falling back to Latin-1 when it is not valid UTF-8.
    /// </summary>
    internal static string Decode(byte[] raw)
    {
        // Encoding.Unicode is UTF-16LE; the two-byte mark is dropped before decoding.
        if (raw is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
        if (raw is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);
        if (raw is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
        try
        {
            // Strict decoding throws on invalid bytes instead of inserting replacement characters;
            // Latin-1 maps every byte, so the fallback cannot fail.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(raw);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(raw);
        }
    }

    private void Load(string text)
    {
        List<string> names = [];
        List<string> current = null;

        // Splitting on \n alone leaves a trailing \r from CRLF files, which Trim removes.
        foreach (string rawLine in text.Split('\n'))
        {
            string line = StripComment(rawLine).Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // Text after the closing bracket is ignored.
            if (line[0] == '[')
            {
                int close = line.IndexOf(']');
                if (close > 1)
                {
                    string name = line[1..close].Trim();
                    // A repeated header appends to the existing section, so its lines merge and
                    // SectionNames lists it once, at first appearance.
                    if (!_sections.TryGetValue(name, out current))
                    {
                        current = [];
                        _sections[name] = current;
                        names.Add(name);
                    }
                }
                continue;
            }
            // Lines before the first header belong to no section and are dropped.
            current?.Add(line);
        }

        SectionNames = names;
        // Runs after all sections are collected, since a Strings section may appear anywhere in
        // the file.
        LoadStrings();
    }

    /// <summary>
    /// A comment runs to end of line -- except inside a quoted string, where a semicolon
    /// is data.
    /// </summary>
    internal static string StripComment(string line)
    {
        bool inString = false;
        for (int i = 0; i < line.Length; i++)
        {
            // Each quote toggles the state, so a doubled quote inside a string leaves it
            // unchanged; an unclosed quote keeps the rest of the line.
            if (line[i] == '"') inString = !inString;
            else if (line[i] == ';' && !inString) return line[..i];
        }
        return line;
    }

    private void LoadStrings()
    {
        foreach (string section in SectionNames)
        {
            // The prefix match also takes sections such as Strings.0409; they are read in file
            // order and a later key overwrites an earlier one.
            if (!section.StartsWith("Strings", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (string line in _sections[section])
            {
                int equals = line.IndexOf('=');
                // Lines with no key before '=' are skipped.
                if (equals <= 0)
                {
                    continue;
                }
                string key = line[..equals].Trim();
                string value = Unquote(line[(equals + 1)..].Trim());
                _strings[key] = value;
            }
        }
    }

    /// <summary>
    /// Only a matching outer pair is removed; inner quotes stay as written.
    /// </summary>
    internal static string Unquote(string value)
        => value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;

    /// <summary>Resolve %strkey% references. An unknown key is left as written.</summary>
    public string ResolveStrings(string value)
    {
        if (value.Length == 0 || !value.Contains('%'))
        {
            return value;
        }
        StringBuilder sb = new(value.Length);
        for (int i = 0; i < value.Length;)
        {
            if (value[i] != '%')
            {
                sb.Append(value[i++]);
                continue;
            }
            int end = value.IndexOf('%', i + 1);
            if (end < 0)
            {
                // An unmatched % is copied through with the rest of the text.
                sb.Append(value[i..]);
                break;
            }
            // %% is an escaped percent sign. With Name=Widget, "%Name% 100%%" resolves to "Widget
            // 100%".
            if (end == i + 1)
            {
                sb.Append('%');
                i += 2;
                continue;
            }
            string key = value[(i + 1)..end];
            // Resolved text is not scanned again, so a value that itself contains %key% stays
            // literal.
            sb.Append(_strings.TryGetValue(key, out string resolved) ? resolved : "%" + key + "%");
            i = end + 1;
        }
        return sb.ToString();
    }

    /// <summary>
    /// First value of <c>key</c> in a section, with surrounding quotes removed.
    /// </summary>
    public string GetValue(string section, string key)
    {
        // A missing section or key gives null; the value is not passed through ResolveStrings.
        foreach (string line in Lines(section))
        {
            int equals = line.IndexOf('=');
            if (equals > 0 && line[..equals].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return Unquote(line[(equals + 1)..].Trim());
            }
        }
        return null;
    }

    /// <summary>Comma-separated field list, quotes removed, %strkey% left unresolved.</summary>
    public static string[] SplitFields(string value)
        => value.Split(',').Select(f => Unquote(f.Trim())).ToArray();

    /// <summary>
    /// The catalog files the INF declares: <c>CatalogFile</c> and every
    /// <c>CatalogFile.&lt;os&gt;</c> platform-specific entry.
    /// </summary>
    public IEnumerable<(string Architecture, string Path)> DeclaredCatalogs()
    {
        foreach (string line in Lines("Version"))
        {
            int equals = line.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }
            string key = line[..equals].Trim();
            if (!key.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // 11 is the length of "CatalogFile": "CatalogFile.NTamd64" gives os "NTamd64", the
            // bare key gives "".
            string os = key.Length > 11 ? key[11..].TrimStart('.') : "";
            string name = ResolveStrings(Unquote(line[(equals + 1)..].Trim()));
            // Entries that resolve to an empty name are not reported.
            if (name.Length > 0)
            {
                yield return (os, name);
            }
        }
    }
}
