using System.Security.Cryptography;
using System.Text;

namespace BellaLor.Protocol;

/// <summary>
/// Canonical configuration hash over the scanned devices' drivers, the Windows version and
/// architecture, and the client version. Entries are kept in a SortedSet so device order never
/// changes the hash; MD5-hex is the V1 wire scheme.
/// </summary>
public static class ConfigurationHash
{
    public static string BuildCanonicalText(
        IEnumerable<ScannedDevice> devices, string windowsVersion, string architecture, string clientVersion)
    {
        // Ordinal ordering keeps the text independent of the current culture, and the set drops
        // duplicate lines, so two identical devices hash like one.
        var canonical = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var device in devices)
        {
            // All text is upper-cased before it is added, so case differences in the hash or
            // version never change the result.
            canonical.Add($"{device.Hmd5}.{device.DriverDate}.{device.DriverVersion}".ToUpperInvariant());
        }
        // Windows version and architecture are joined with no separator, so for example "10.0"
        // with "X64" gives the single line "10.0X64".
        canonical.Add((windowsVersion + architecture).ToUpperInvariant());
        // The client version is part of the hash, so a client upgrade changes it.
        canonical.Add(clientVersion.ToUpperInvariant());

        // Each line is its own CRLF-terminated record.
        var canonicalText = new StringBuilder();
        foreach (var line in canonical)
        {
            canonicalText.Append(line).Append("\r\n");
        }

        return canonicalText.ToString();
    }

    public static string Compute(
        IEnumerable<ScannedDevice> devices, string windowsVersion, string architecture, string clientVersion)
    {
        var canonicalText = BuildCanonicalText(devices, windowsVersion, architecture, clientVersion);

        var md5 = MD5.HashData(Encoding.UTF8.GetBytes(canonicalText));
        // The hex is lower-cased, giving 32 lowercase characters as the wire form expects.
        return Convert.ToHexString(md5).ToLowerInvariant();
    }
}
