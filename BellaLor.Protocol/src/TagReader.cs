using System.Text.RegularExpressions;

namespace BellaLor.Protocol;

/// <summary>
/// Reads the tagged text the legacy site answers with: <c>&lt;TAG&gt;value&lt;/TAG&gt;</c>
/// elements, and blocks such as <c>&lt;Hardware hmd5=...&gt;...&lt;/Hardware&gt;</c> whose
/// opening tag carries attributes. Tag names match exactly: <c>MD5</c> is not <c>MD5FIS</c>,
/// <c>File</c> is not <c>File_Size</c>, and <c>Url</c> is not <c>url</c>.
/// </summary>
public sealed class TagReader
{
    private readonly string _body;
    private int _position;

    public TagReader(string body)
    {
        _body = body ?? "";
    }

    /// <summary>
    /// The text of the first <paramref name="tag"/> element in <paramref name="body"/>; failing
    /// that, the value of a <paramref name="tag"/> attribute in an opening tag; "" when neither is
    /// there. Nothing is trimmed.
    /// </summary>
    public static string ReadFrom(string body, string tag)
    {
        if (string.IsNullOrEmpty(body)) return "";

        var element = Element(tag).Match(body);
        if (element.Success) return element.Groups["text"].Value;

        var attribute = Attribute(tag).Match(body);
        return attribute.Success ? attribute.Groups["value"].Value : "";
    }

    /// <summary>
    /// The next <paramref name="tag"/> element after the previous read: the whole element with its
    /// opening and closing tags when <paramref name="whole"/> is true, else only its text.
    /// "" once there are no more.
    /// </summary>
    public string Read(string tag, bool whole)
    {
        var element = Element(tag).Match(_body, _position);
        if (!element.Success)
        {
            _position = _body.Length;
            return "";
        }

        _position = element.Index + element.Length;
        return whole ? element.Value : element.Groups["text"].Value;
    }

    // The name must be followed by '>' or white space, so a tag never matches a longer name.
    private static Regex Element(string tag) =>
        new("<" + Regex.Escape(tag) + @"(?:\s[^>]*)?>(?<text>.*?)</" + Regex.Escape(tag) + ">",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static Regex Attribute(string tag) =>
        new(@"<[^<>]*?\s" + Regex.Escape(tag) + @"\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s>]*))",
            RegexOptions.CultureInvariant);
}
