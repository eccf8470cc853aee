using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BellaLor.Protocol;

/// <summary>
/// A value in PHP's serialize() form: null, bool, int, float, string or array.
/// </summary>
public abstract class PhpNode
{
	public static PhpNode Null { get; } = new PhpNull();

	public static PhpNode Str(string value) => new PhpString(value);
	public static PhpNode Int(long value) => new PhpInt(value);
	public static PhpNode Bool(bool value) => new PhpBool(value);
	public static PhpNode Double(double value) => new PhpDouble(value);
}

public sealed class PhpNull : PhpNode
{
}

public sealed class PhpString : PhpNode
{
	public PhpString(string value) => Value = value;

	public string Value { get; }
}

public sealed class PhpInt : PhpNode
{
	public PhpInt(long value) => Value = value;

	public long Value { get; }
}

public sealed class PhpBool : PhpNode
{
	public PhpBool(bool value) => Value = value;

	public bool Value { get; }
}

public sealed class PhpDouble : PhpNode
{
	public PhpDouble(double value) => Value = value;

	public double Value { get; }
}

/// <summary>
/// An array key is an int or a string and nothing else, and serialize() spells the two
/// differently: i:<see cref="IntKey"/>; against s:len:"<see cref="StringKey"/>";.
/// </summary>
public readonly struct PhpKey
{
	/// <summary>
	/// The unused int field is zero; IsString decides which field the serializer reads.
	/// </summary>
	public static PhpKey Of(string key) => new(key, 0, isString: true);

	public static PhpKey Of(long key) => new(null, key, isString: false);

	public static implicit operator PhpKey(string key) => Of(key);

	/// <summary>
	/// An int literal becomes an integer key, so Add(0, ...) and Add("0", ...) serialize
	/// differently.
	/// </summary>
	public static implicit operator PhpKey(int key) => Of(key);

	private PhpKey(string? stringKey, long intKey, bool isString)
	{
		StringKey = stringKey;
		IntKey = intKey;
		IsString = isString;
	}

	public string? StringKey { get; }

	public long IntKey { get; }

	public bool IsString { get; }
}

public sealed class PhpArray : PhpNode
{
	/// <summary>
	/// Keys are stored as given - a string that spells a number is still a string on the way
	/// out. Order is insertion order, which serialize() keeps too.
	/// </summary>
	public List<(PhpKey Key, PhpNode Value)> Items { get; } = new();

	public PhpArray Add(PhpKey key, PhpNode value)
	{
		Items.Add((key, value));
		return this;
	}

	public PhpArray Add(PhpKey key, string value) => Add(key, PhpNode.Str(value));

	public PhpArray Add(PhpKey key, long value) => Add(key, PhpNode.Int(value));

	public PhpArray Add(PhpKey key, bool value) => Add(key, PhpNode.Bool(value));

	public PhpArray Add(PhpKey key, double value) => Add(key, PhpNode.Double(value));

	/// <summary>
	/// Adds the value under the next integer key: the count of items so far, or one past the
	/// largest integer key when that is higher.
	/// </summary>
	public PhpArray AddIndexed(PhpNode value)
	{
		// Counts every item, string keys included, so after two string keys the next index is 2,
		// not 0; after Add(1, ...) it is 2, not a second 1.
		Items.Add((PhpKey.Of(Items.Where(i => !i.Key.IsString).Select(i => i.Key.IntKey + 1).Append(Items.Count).Max()), value));
		return this;
	}
}

public static class PhpSerializer
{
	public static byte[] Serialize(PhpNode root)
	{
		using MemoryStream stream = new();
		Write(root, stream);
		return stream.ToArray();
	}

	public static string SerializeToString(PhpNode root)
		=> Encoding.UTF8.GetString(Serialize(root));

	private static void Write(PhpNode node, Stream output)
	{
		switch (node)
		{
			// A null reference serializes as PHP null instead of throwing.
			case null or PhpNull:
				Ascii("N;", output);
				break;
			case PhpString s:
				WriteString(s.Value, output);
				break;
			case PhpInt i:
				Ascii(FormatInt(i.Value), output);
				break;
			case PhpBool b:
				Ascii(b.Value ? "b:1;" : "b:0;", output);
				break;
			case PhpDouble d:
				Ascii(FormatDouble(d.Value), output);
				break;
			case PhpArray a:
				WriteArray(a, output);
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(node), node.GetType().Name);
		}
	}

	private static void WriteArray(PhpArray array, Stream output)
	{
		// The count is the number of pairs, written before them; PHP reads exactly that many key
		// and value pairs.
		Ascii($"a:{array.Items.Count.ToString(CultureInfo.InvariantCulture)}:{{", output);
		foreach ((PhpKey key, PhpNode value) in array.Items)
		{
			if (key.IsString)
			{
				WriteString(key.StringKey!, output);
			}
			else
			{
				// A key is i: at any size: PHP takes no double as a key.
				Ascii($"i:{key.IntKey.ToString(CultureInfo.InvariantCulture)};", output);
			}

			// Recursive, so nested arrays are written inline; a cycle among arrays would not end.
			Write(value, output);
		}

		Ascii("}", output);
	}

	private static void WriteString(string value, Stream output)
	{
		// s:n is the length of the string in the UTF-8 bytes written after it, so the count
		// and the bytes cannot disagree.
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		Ascii($"s:{bytes.Length.ToString(CultureInfo.InvariantCulture)}:\"", output);
		output.Write(bytes, 0, bytes.Length);
		Ascii("\";", output);
	}

	/// <summary>
	/// Example: 5000000000 is past int range and is written as d:5000000000;, while 42 is written
	/// as i:42;.
	/// </summary>
	internal static string FormatInt(long value)
		=> value is >= int.MinValue and <= int.MaxValue
			? $"i:{value.ToString(CultureInfo.InvariantCulture)};"

			// from the implementation: a 64-bit value outside int range serializes as a double.
			: $"d:{value.ToString(CultureInfo.InvariantCulture)};";

	/// <summary>
	/// The shortest text that reads back as the same double, as PHP writes it; infinity and NaN as
	/// PHP spells them, d:INF;, d:-INF; and d:NAN;.
	/// </summary>
	internal static string FormatDouble(double value)
		=> double.IsFinite(value)
			? $"d:{value.ToString("R", CultureInfo.InvariantCulture)};"
			: $"d:{(double.IsNaN(value) ? "NAN" : value > 0 ? "INF" : "-INF")};";

	private static void Ascii(string text, Stream output)
	{
		// Only ever given ASCII text here, so the UTF-8 bytes are the characters one for one.
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		output.Write(bytes, 0, bytes.Length);
	}
}
