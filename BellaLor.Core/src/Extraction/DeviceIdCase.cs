using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Runtime.Versioning;
using BellaLor.Protocol;

namespace BellaLor.Core.Extraction;

[SupportedOSPlatform("windows")]
public static class DeviceIdCase
{
    private const string EnumPath = @"SYSTEM\CurrentControlSet\Enum";

    /// <summary>
    /// The device id together with its DevType, each in the case the registry stores it
    /// under <c>Enum</c>. An empty <paramref name="devType"/> is left empty rather than
    /// invented.
    /// </summary>
    public static (string Connection, string DevType) Resolve(string connection, string devType)
    {
        // An empty device id is returned as given, without any registry lookup.
        if (connection.Length == 0) return (connection, devType);
        var stored = Stored(EnumPath, connection);
        // DevType is looked up under the stored spelling of the device id, since that is the key's
        // real name.
        return devType.Length == 0
            ? (stored, devType)
            : (stored, Stored($@"{EnumPath}\{stored}", devType));
    }

    /// <summary>
    /// The stored spelling of what Windows names its children. A name that is not
    /// there is returned unchanged rather than "corrected".
    /// </summary>
    /// <remarks>Cached per parent.</remarks>
    private static string Stored(string parentPath, string name)
    {
        // Each parent key is read once per process; children added later are not seen.
        var children = Children.GetOrAdd(parentPath, Read);
        return children.TryGetValue(name, out var stored) ? stored : name;
    }

    /// <summary>Keyed case-insensitively by parent path.</summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Children =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The children of a key, in the case the registry stores them; empty
    /// when the key is absent or cannot be read.</summary>
    private static IReadOnlyDictionary<string, string> Read(string path)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            if (key is null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Names map to themselves in a case-insensitive dictionary, so any spelling finds the
            // stored one.
            foreach (var name in key.GetSubKeyNames()) result[name] = name;
            return result;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Unreadable keys cache as empty, so names under them always come back unchanged.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static (string Connection, string DevType) Resolve(ScannedDevice device)
        => Resolve(device.Connection, device.DevType);
}
