using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Versioning;

namespace BellaLor.Core.Extraction;

/// <summary>
/// The strings BellaLor.Net creates when it extracts a driver: the name of the
/// containing folder and the contents of its sidecars.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ArchiveIdentity
{
    private static readonly string[] ExcludedSuffixes =
        [".PNF", "COMPONENT.MAN", "_INNODESC.XML"];

    private const uint EnglishLcid = 1033;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int CompareStringW(uint locale, uint flags,
        string str1, int count1, string str2, int count2);

    /// <summary>
    /// The MD5 of the device's fields run together, as lowercase hex.
    /// </summary>
    public static string ExtractionName(string devType, string driverVersion, string connection,
        string classDev, string driverDate, string deviceDescription, string manufacturer)
    {
        // Fields are joined with no separator, so distinct inputs can join to the same text; the
        // order must stay exactly this.
        var composite = devType + driverVersion + connection + classDev + driverDate +
                        deviceDescription + manufacturer;
        return Md5(Encoding.UTF8.GetBytes(composite));
    }

    /// <summary>
    /// Null when nothing qualifies. PNF, COMPONENT.MAN, _innodesc.xml and LOG.TXT never feed the identity.
    /// </summary>
    public static string? PackageIdentity(IEnumerable<ArchiveEntry> entries)
    {
        var all = entries.ToList();
        // The common prefix is whatever precedes the first _innodesc.xml name; with none, paths
        // are used as given.
        var common = CommonPath(all);

        var lines = all
            .Where(e => !IsExcluded(e.Path))
            .Select(e => Strip(e.Path + "=" + e.Crc32.ToString("X", CultureInfo.InvariantCulture), common)
                    .ToUpperInvariant())
            .ToList();
        if (lines.Count == 0) return null;

        // Order follows Windows English string comparison, not ordinal, so the hash matches lists
        // sorted by CompareString.
        lines.Sort(CompareEnglish);

        var body = new StringBuilder();
        // Every line ends with CRLF, the last one included; ASCII encoding turns non-ASCII path
        // characters into '?'.
        foreach (var line in lines) body.Append(line).Append("\r\n");
        return Md5(Encoding.ASCII.GetBytes(body.ToString()));
    }

    /// <summary>
    /// One line per file, _innodesc.xml aside: path with <c>/</c> turned to <c>\</c>, CRC as eight
    /// hex digits, joined by <c>*</c>, upper-cased and ordered by CompareString in English.
    /// </summary>
    public static IReadOnlyList<string> CrcSidecar(IEnumerable<ArchiveEntry> entries)
    {
        // Unlike PackageIdentity, only _innodesc.xml is left out here; PNF, COMPONENT.MAN and log
        // files stay in.
        var lines = entries
            .Where(e => !e.Path.ToUpperInvariant().EndsWith("_INNODESC.XML", StringComparison.Ordinal))
            .Select(e => (e.Path.Replace('/', '\\') + "*" +
                          e.Crc32.ToString("x8", CultureInfo.InvariantCulture)).ToUpperInvariant())
            .ToList();
        lines.Sort(CompareEnglish);
        return lines;
    }

    /// <summary>
    /// The MD5 of the discriminator - <c>Y</c> or <c>N</c> for signed, then the language codes -
    /// followed by the discriminator itself.
    /// </summary>
    public static string LanguageSidecar(bool signed, string languages = "")
    {
        var discriminator = (signed ? "Y" : "N") + languages;
        return Md5(Encoding.ASCII.GetBytes(discriminator)) + discriminator;
    }

    /// <summary>
    /// The label written for a driver: <c>@oem4.inf,%people%;Intel_R)_Corporation</c> becomes
    /// <c>Intel_R)_Corporation</c>.
    /// </summary>
    public static string IndirectStringLiteral(string value)
    {
        if (!value.StartsWith('@')) return value;
        var semi = value.LastIndexOf(';');
        // Without a ';' the full value, '@' included, is returned.
        return semi < 0 ? value : value[(semi + 1)..];
    }

    private static string CommonPath(IEnumerable<ArchiveEntry> entries)
    {
        foreach (var e in entries)
        {
            var i = e.Path.IndexOf("_innodesc.xml", StringComparison.OrdinalIgnoreCase);
            if (i >= 0) return e.Path.Remove(i, "_innodesc.xml".Length);
        }
        return "";
    }

    private static string Strip(string line, string common)
        => common.Length == 0 || !line.StartsWith(common, StringComparison.OrdinalIgnoreCase) ? line : line[common.Length..];

    private static bool IsExcluded(string path)
    {
        var up = path.ToUpperInvariant();
        return ExcludedSuffixes.Any(s => up.EndsWith(s, StringComparison.Ordinal))
            || up.Contains("LOG.TXT", StringComparison.Ordinal);
    }

    private static int CompareEnglish(string a, string b)
    {
        // Zero means the call failed; it is turned into an exception so a sort never runs on a
        // meaningless result.
        var result = CompareStringW(EnglishLcid, 0, a, a.Length, b, b.Length);
        if (result == 0) throw new InvalidOperationException(
            $"CompareString failed: {Marshal.GetLastWin32Error()}");
        // Maps 1, 2, 3 onto -1, 0, 1 as the sort comparer expects.
        return result - 2; // CSTR_LESS_THAN=1, CSTR_EQUAL=2, CSTR_GREATER_THAN=3
    }

    private static string Md5(byte[] bytes) => Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
}
