/*
 * Helpers the protocol tests use to read what the client sent and to build what the server sends
 * back. Form fields and JSON bodies are pulled out of captured request text, descriptors are
 * encoded to match DmxInfoDecoder, and devices and identities get fixed test values.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BellaLor.Protocol;

namespace BellaLor.Tests.Protocol;

/// <summary>What the tests need to read requests and to build what the server sends.</summary>
static class Wire
{
    public const string Base = "http://127.0.0.1:5999/";

    /// <summary>One field of a multipart/form-data body.</summary>
    public static string Field(string? body, string name) =>
        Regex.Match(body ?? "", $"name=\"?{Regex.Escape(name)}\"?[^\r\n]*\r\n(?:[^\r\n]+\r\n)*\r\n(.*?)\r\n--", RegexOptions.Singleline)
            .Groups[1].Value;

    /// <summary>A FILE_OK descriptor encoded the way <see cref="DmxInfoDecoder"/> decodes it.</summary>
    public static string EncodeDescriptor(string text)
    {
        var plain = Encoding.Latin1.GetBytes(text);
        var sb = new StringBuilder(Convert.ToHexString(MD5.HashData(plain)));
        var key = DmxInfoDecoder.Key.PackageDescriptor;
        foreach (var b in plain)
        {
            // Each output byte is the plain byte XORed with the previous output byte, the first
            // with the package key, so plain[i] = out[i] ^ out[i-1]. For key k and "AB" this gives
            // 0x41^k, then 0x42^(0x41^k).
            key = (byte)(b ^ key);
            sb.Append(key.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>A JSON body the client sent.</summary>
    public static JsonNode Json(string? body) => JsonNode.Parse(body!)!;

    public static string Md5(byte[] bytes) => Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// DevType is the hardware ID after its first backslash, so PCI\VEN_1 gives VEN_1; an ID with
    /// no backslash is used whole.
    /// </summary>
    public static ScannedDevice Device(string hwid, string version = "1.0.0.0", string date = "2020-01-01", string connection = "PCI") => new()
    {
        HardwareIds = [hwid],
        CompatibleIds = [@"PCI\CC_0200"],
        Connection = connection,
        DevType = hwid.Contains('\\') ? hwid[(hwid.IndexOf('\\') + 1)..] : hwid,
        InfPath = "oem12.inf",
        InUseNow = true,
        Description = "Test Ethernet",
        ClassDev = "Net",
        DriverVersion = version,
        DriverDate = date,
        MatchingDeviceId = hwid,
    };

    public static ClientIdentity Identity() => new()
    {
        ComputerId = "PC-TEST-0001", FirstSerial = "FS1", Hcid = "HC1", Version = "18.0", BuildVersion = "339",
        Email = "user@example.test", Password = "secret",
    };
}
