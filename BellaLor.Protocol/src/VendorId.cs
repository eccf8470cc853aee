namespace BellaLor.Protocol;

/// <summary>The vendor, device and revision codes read out of one hardware ID.</summary>
public readonly record struct VendorAndId(string Vendor, string Id, string Revision);

/// <summary>
/// Reads <c>VEN_</c>/<c>DEV_</c>/<c>REV_</c> out of a hardware ID such as
/// <c>PCI\VEN_10DE&amp;DEV_2184&amp;SUBSYS_00000000&amp;REV_A1</c>.
/// </summary>
public static class VendorId
{
    /// <summary>
    /// Upper-cases the ID and writes USB's <c>VID_</c>/<c>PID_</c> as <c>VEN_</c>/<c>DEV_</c>,
    /// so every bus reads the same way.
    /// </summary>
    public static string NormalizeVidPid(string id) =>
        (id ?? "").Trim().ToUpperInvariant().Replace("VID_", "VEN_").Replace("PID_", "DEV_");

    /// <summary>
    /// True when the ID names both a vendor and a device. A hardware ID must start with its bus
    /// (<c>PCI\</c>); with <paramref name="acceptDevType"/> the bare device type that follows the
    /// bus in an instance ID (<c>VEN_10DE&amp;DEV_2184</c>) is read as well. On failure every part
    /// is empty.
    /// </summary>
    public static bool TryExtract(string id, bool acceptDevType, out VendorAndId ids)
    {
        ids = new VendorAndId("", "", "");
        var separator = id.IndexOf('\\');
        if (separator < 0 && !acceptDevType) return false;

        string vendor = "", device = "", revision = "";
        foreach (var segment in id[(separator + 1)..].Split('&', '\\'))
        {
            // The first value of each kind is kept.
            if (segment.StartsWith("VEN_", StringComparison.Ordinal) && vendor.Length == 0) vendor = segment[4..];
            else if (segment.StartsWith("DEV_", StringComparison.Ordinal) && device.Length == 0) device = segment[4..];
            else if (segment.StartsWith("REV_", StringComparison.Ordinal) && revision.Length == 0) revision = segment[4..];
        }

        if (vendor.Length == 0 || device.Length == 0) return false;

        ids = new VendorAndId(vendor, device, revision);
        return true;
    }
}
