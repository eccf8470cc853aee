using System.Text;

namespace BellaLor.Parser;

public sealed partial class DriverCatalog
{
    /// <summary>
    /// A catalog member's subject identifier as the hex its hash compares by, or null when the
    /// identifier is no hash. Catalogs file a member under its hash's hex text in UTF-16LE
    /// (often NUL-terminated); the raw 20- or 32-byte digest is read as well.
    /// </summary>
    private static string? DecodeHashIdentifier(byte[] subjectId)
    {
        if (subjectId.Length is 20 or 32)
        {
            return Convert.ToHexString(subjectId);
        }

        if (subjectId.Length % 2 != 0)
        {
            return null;
        }
        string text = Encoding.Unicode.GetString(subjectId).TrimEnd('\0');
        // SHA-1 is 40 hex digits, SHA-256 64.
        if (text.Length is not (40 or 64) || !text.All(Uri.IsHexDigit))
        {
            return null;
        }
        return text.ToUpperInvariant();
    }
}
