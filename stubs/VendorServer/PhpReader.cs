// Stand-in for the maker's servers: reads PHP serialize() bytes (the hardware-new.php payload) into dictionaries and scalars.
using System.Globalization;
using System.Text;

namespace VendorServer;

/// <summary>
/// N; b:1; i:42; d:1.5; s:len:"bytes"; a:count:{key value ...}. Arrays become a
/// Dictionary&lt;string, object?&gt; in the order written (int keys as their digits);
/// string lengths count UTF-8 bytes, as PHP's do.
/// </summary>
internal static class PhpReader
{
    public static object? Read(byte[] data)
    {
        var at = 0;
        var value = ReadValue(data, ref at);
        // Bytes left after the value make this read fail, while PHP's unserialize() still returns
        // the value.
        if (at != data.Length) throw new FormatException($"trailing bytes at {at}");
        return value;
    }

    private static object? ReadValue(byte[] d, ref int at)
    {
        char kind = (char)Byte(d, ref at);
        if (kind == 'N') { Expect(d, ref at, ';'); return null; }
        Expect(d, ref at, ':');
        switch (kind)
        {
            case 'b': return Until(d, ref at, ';') == "1";
            case 'i': return long.Parse(Until(d, ref at, ';'), CultureInfo.InvariantCulture);
            case 'd': return double.Parse(Until(d, ref at, ';'), CultureInfo.InvariantCulture);
            case 's':
            {
                int length = int.Parse(Until(d, ref at, ':'), CultureInfo.InvariantCulture);
                Expect(d, ref at, '"');
                if (length < 0 || at + length > d.Length) throw new FormatException($"string of {length} bytes overruns at {at}");
                var text = Encoding.UTF8.GetString(d, at, length);
                at += length;
                Expect(d, ref at, '"');
                Expect(d, ref at, ';');
                return text;
            }
            case 'a':
            {
                int count = int.Parse(Until(d, ref at, ':'), CultureInfo.InvariantCulture);
                Expect(d, ref at, '{');
                var array = new Dictionary<string, object?>(StringComparer.Ordinal);
                for (var i = 0; i < count; i++)
                {
                    var key = ReadValue(d, ref at);
                    if (key is not (string or long)) throw new FormatException($"array key at {at} is neither int nor string");
                    array[Convert.ToString(key, CultureInfo.InvariantCulture)!] = ReadValue(d, ref at);
                }
                Expect(d, ref at, '}');
                return array;
            }
            // Objects (O:) and references (r:, R:) are read by PHP's unserialize() but end here as
            // unknown types.
            default:
                throw new FormatException($"unknown type '{kind}' at {at - 2}");
        }
    }

    private static byte Byte(byte[] d, ref int at) =>
        at < d.Length ? d[at++] : throw new FormatException("unexpected end");

    private static void Expect(byte[] d, ref int at, char c)
    {
        if (Byte(d, ref at) != c) throw new FormatException($"'{c}' expected at {at - 1}");
    }

    private static string Until(byte[] d, ref int at, char end)
    {
        int stop = Array.IndexOf(d, (byte)end, at);
        if (stop < 0) throw new FormatException($"'{end}' missing after {at}");
        var text = Encoding.ASCII.GetString(d, at, stop - at);
        at = stop + 1;
        return text;
    }
}
