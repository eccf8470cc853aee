using System.Security.Cryptography;
using System.Text;

namespace BellaLor.Protocol;

/// <summary>
/// Decodes the XOR'd hex package descriptor the server returns in the
/// <c>DMXINFO</c> field of an update response.
///
/// <para>
/// <b>Wire format</b>: a 32-char ASCII-hex MD5 of the plaintext
/// followed by the ciphertext, each plaintext byte XOR'd with a rolling key.
/// The key is seeded with <c>'6'</c> (0x36) and each <i>ciphertext</i> byte
/// becomes the key for the next — so the pair list decodes in one pass with no
/// lookahead.
/// </para>
///
/// <para>
/// Input is upper-cased and every character that is not a hex digit is dropped
/// before decoding.
/// </para>
/// </summary>
public static class DmxInfoDecoder
{
	/// <summary>Initial key for the XOR chain.</summary>
	public const byte DefaultKey = 0x36; //'6'

	/// <summary>
	/// Decodes a <c>DMXINFO</c> descriptor.
	/// </summary>
	/// <exception cref="DecodeException">
	/// Either too short to hold a checksum, has an odd number of hex digits, or the
	/// decoded bytes do not hash to the embedded MD5 — which means the body is corrupt
	/// <i>or</i> the key is wrong.
	/// </exception>
	public static string Decode(string encoded, byte key = DefaultKey)
	{
		string filtered = Filter(encoded);
		if (filtered.Length < 32)
			throw new DecodeException("Descriptor too short to contain a checksum.");
		if (filtered.Length % 2 != 0)
			throw new DecodeException("Descriptor has an odd number of hex characters.");

		string hash       = filtered[..32];
		string ciphertext = filtered[32..];

		byte[] plain = new byte[ciphertext.Length / 2];
		var k = key;
		for (int i = 0; i < plain.Length; i++)
		{
			byte ct = (byte)((FromHex(ciphertext[i * 2]) << 4) | FromHex(ciphertext[i * 2 + 1]));
			plain[i] = (byte)(ct ^ k);
			k = ct; //the *ciphertext* byte feeds the next key, not the plaintext
		}

		if (!Convert.ToHexString(MD5.HashData(plain)).Equals(hash, StringComparison.OrdinalIgnoreCase))
			throw new DecodeException("Descriptor checksum mismatch.");

		return Latin1.GetString(plain);
	}

	/// <summary>
	/// Decodes when possible; a failure returns <c>false</c> and an empty string.
	/// </summary>
	public static bool TryDecode(string encoded, out string decoded, byte key = DefaultKey)
	{
		try { decoded = Decode(encoded, key); return true; }
		catch (DecodeException) { decoded = ""; return false; }
	}

	/// <summary>Encoder, for tests and round-trip validation.</summary>
	internal static string Encode(string plaintext, byte key = DefaultKey)
	{
		byte[] plain = Latin1.GetBytes(plaintext);

		var sb = new StringBuilder(Convert.ToHexString(MD5.HashData(plain)));
		var k = key;
		foreach (byte b in plain)
		{
			byte ct = (byte)(b ^ k);
			sb.Append(ct.ToString("X2"));
			k = ct;
		}
		return sb.ToString();
	}

	/// <summary>
	/// Upper-cases the input and keeps only hex digits.
	/// </summary>
	private static string Filter(string value)
	{
		var sb = new StringBuilder(value.Length);
		foreach (char c in value)
		{
			char u = char.ToUpperInvariant(c);
			if ((u is >= 'A' and <= 'F') || (u is >= '0' and <= '9'))
				sb.Append(u);
		}
		return sb.ToString();
	}

	private static int FromHex(char c) =>
		c <= '9' ? c - '0' : (c - 'A' + 10);

	//Latin-1 on both sides maps 0x00–0xFF to itself, so every decoded byte
	//survives the round trip.
	private static readonly Encoding Latin1 = Encoding.Latin1;

	/// <summary>The seed each kind of payload is decoded with.</summary>
	public static class Key
	{
		/// <summary>The package descriptor in the <c>CONTENT</c> of a FILE_OK reply.</summary>
		public const byte PackageDescriptor = DefaultKey;
	}

	public sealed class DecodeException(string message) : Exception(message);
}
