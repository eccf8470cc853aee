using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;

namespace BellaLor.Protocol;

/// <summary>
/// The connection and id parts of one hardware id.
/// </summary>
public readonly record struct HardwareIdParts(string Connection, string Id);

/// <summary>
/// Hardware-ID normalization and the <c>hmd5</c> hash of a device's ID lists.
///
/// Normalization:
/// <list type="bullet">
///   <item>The first <c>\</c> separates Connection from Id; without one, Connection is empty.</item>
///   <item>A leading <c>*</c> is the universal marker: Connection is the single literal
///     <c>*</c>, Id is the rest.</item>
///   <item>Every remaining <c>\</c> is rewritten to <c>/</c> and U+0000 is dropped, in both parts.</item>
///   <item>Nothing is lowercased and nothing is trimmed when splitting.</item>
/// </list>
///
/// <c>hmd5</c> = MD5, lowercase hex, of the canonical hardware-id text built here:
/// <code>
/// prefix = 'H' (a hardware id) or 'C' (a compatible id)
/// row    = prefix + '=' + Connection.Trim().ToLowerInvariant()
///                + '/' + Id.Trim().ToLowerInvariant() + "\r\n"
/// text   = all H rows (list order), then all C rows (list order)
/// hmd5   = MD5(UTF-8(text)), lowercase hex, or empty string when there is no row at all
/// </code>
/// </summary>
public static class HardwareIdentity
{
    /// <summary>Rewrite every <c>\</c> to <c>/</c>, drop U+0000.</summary>
    public static string Normalize(string value) =>
        value.Replace('\\', '/').Replace("\0", string.Empty);

    /// <summary>
    /// A leading <c>*</c> gives Connection exactly <c>*</c> and Id the rest; otherwise the text
    /// up to the first <c>\</c> is Connection and the rest is Id, and with no separator at all
    /// Connection is empty and Id is the whole value. Both parts are normalized (see
    /// <see cref="Normalize"/>). Nothing is trimmed.
    /// </summary>
    public static HardwareIdParts Explode(string hardwareId)
    {
        // Null and empty input both give two empty parts, with no exception.
        if (string.IsNullOrEmpty(hardwareId)) { return new(string.Empty, string.Empty); }

        if (hardwareId[0] == '*')
        {
            // Only a star in the very first position counts as the marker, and it is dropped from
            // Id. For example "*PNP0A03" gives ("*", "PNP0A03").
            return new("*", Normalize(hardwareId[1..]));
        }

        // Only the first backslash splits; later ones become slashes in Id. For example
        // "PCI\VEN_8086\SUBSYS" gives ("PCI", "VEN_8086/SUBSYS").
        var separator = hardwareId.IndexOf('\\');
        return separator < 0
            ? new(string.Empty, Normalize(hardwareId))
            : new(Normalize(hardwareId[..separator]), Normalize(hardwareId[(separator + 1)..]));
    }

    /// <summary>
    /// The canonical text the <c>hmd5</c> is the MD5 of. Every entry is split with
    /// <see cref="Explode"/>, and Connection and Id are trimmed and lowercased before formatting.
    /// </summary>
    public static string BuildCanonicalText(IEnumerable<string> hardwareIds, IEnumerable<string> compatibleIds)
    {
        var sb = new StringBuilder();
        // Hardware rows must come before compatible rows, and list order is kept, because any
        // reordering changes the hash.
        AppendRows(sb, 'H', hardwareIds);
        AppendRows(sb, 'C', compatibleIds);
        return sb.ToString();
    }

    /// <summary>
    /// <c>hmd5</c> for a device's hardware + compatible ID lists (normalized internally): MD5 of
    /// <see cref="BuildCanonicalText"/> as UTF-8, lowercase hex; empty string when both lists are empty.
    /// </summary>
    public static string ComputeHmd5(IEnumerable<string> hardwareIds, IEnumerable<string> compatibleIds)
    {
        var text = BuildCanonicalText(hardwareIds, compatibleIds);
        // Empty text happens only when both lists have no entries. A single empty entry still
        // produces the row "H=/\r\n", so the hash is computed.
        if (text.Length == 0) { return string.Empty; }

        // Convert.ToHexString returns uppercase, so it is lowercased to match the hmd5 format.
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>Split a stored CRLF/LF ID blob into its entries, ignoring trailing empty lines.</summary>
    public static string[] SplitIdList(string? blob)
    {
        if (string.IsNullOrEmpty(blob)) { return Array.Empty<string>(); }

        // Only trailing newlines are removed. Blank lines in the middle stay as empty entries and
        // still yield rows when hashed.
        return blob.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
    }

    /// <summary>
    /// Trimming and lowercasing happen here and not in Explode. For example " PCI\Ven_1 " becomes
    /// "H=pci/ven_1\r\n".
    /// </summary>
    internal static void AppendRows(StringBuilder sb, char prefix, IEnumerable<string> ids)
    {
        foreach (var raw in ids)
        {
            var (connection, id) = Explode(raw);
            sb.Append(prefix).Append('=')
              .Append(connection.Trim().ToLowerInvariant()).Append('/')
              .Append(id.Trim().ToLowerInvariant())
              .Append("\r\n");
        }
    }
}
