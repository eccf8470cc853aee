using System.Management;
using System.Runtime.Versioning;
using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>
/// The WMI schema, class by class and field by field. Listed rather than
/// queried with "SELECT *", which returns fields in an arbitrary order; the
/// <b>order</b> here must not drift between versions.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WmiCollector
{
    /// <summary>
    /// Entries with no fields are never queried and always come out with no instances, yet still
    /// take their place in the output.
    /// </summary>
    private static readonly (string ClassName, string[] Fields)[] Schema =
    [
        ("Win32_BIOS", ["BiosCharacteristics", "BIOSVersion", "Caption", "Description", "Manufacturer",
            "Name", "ReleaseDate", "SMBIOSBIOSVersion", "SMBIOSMajorVersion", "SMBIOSMinorVersion", "Version"]),
        ("Win32_BaseBoard", ["Caption", "Description", "Height", "HostingBoard", "Manufacturer",
            "Name", "Product", "SerialNumber", "Version", "Weight", "Width"]),
        ("Win32_NetworkAdapterConfiguration", ["IPEnabled", "MACAddress"]),
        ("Win32_Battery", []),
        ("Win32_PortableBattery", []),
        ("Win32_Processor", ["AddressWidth", "Caption", "CurrentClockSpeed", "Description", "DeviceID",
            "L2CacheSize", "L3CacheSize", "Manufacturer", "MaxClockSpeed", "Name", "NumberOfCores",
            "NumberOfLogicalProcessors", "PNPDeviceID", "ProcessorId"]),
        ("Win32_VideoController", ["AdapterRAM", "Availability", "Caption", "Description", "DeviceID",
            "Name", "PNPDeviceID", "VideoProcessor"]),
        ("Win32_ComputerSystem", ["Caption", "ChassisBootupState", "Description", "InfraredSupported",
            "Manufacturer", "Model", "NumberOfProcessors", "OEMStringArray", "SystemType",
            "ThermalState", "TotalPhysicalMemory"]),
        ("Win32_OperatingSystem", ["BuildNumber", "BuildType", "Caption", "CSName", "Description",
            "EncryptionLevel", "Name", "Organization", "OSArchitecture", "RegisteredUser"]),
        ("Win32_SystemEnclosure", ["ChassisTypes", "HeatGeneration", "Height", "Manufacturer", "Weight", "Width"]),
        ("Win32_ComputerSystemProduct", ["Caption", "Description", "IdentifyingNumber", "Name", "Vendor", "Version"]),
        ("Win32_DesktopMonitor", ["Availability", "Caption", "Description", "DeviceID", "MonitorManufacturer",
            "MonitorType", "Name", "PNPDeviceID", "ScreenHeight", "ScreenWidth"]),
        ("Win32_DiskDrive", ["Capabilities", "Caption", "Description", "DeviceID", "Manufacturer", "MediaType",
            "Model", "PNPDeviceID", "SerialNumber", "Signature", "Size"]),
        ("Win32_DisplayConfiguration", ["Caption", "Description", "DeviceName"]),
        ("Win32_OnBoardDevice", ["Caption", "Description", "DeviceType"]),
        ("Win32_PhysicalMemory", ["Capacity", "Manufacturer", "MemoryType", "PartNumber", "Speed"]),
        ("Win32_PortConnector", ["ConnectorType", "InternalReferenceDesignator", "PortType"]),
        ("Win32_SoundDevice", ["Caption", "Description", "DeviceID", "Name", "PNPDeviceID"]),
        // Only on machines that have one. An empty instance list is written all the same.
        ("Win32_PhysicalMedia", ["SerialNumber", "Tag"])
    ];

    /// <summary>
    /// Every class in <see cref="Schema"/> with its instances, in schema order.
    /// <para>
    /// A query that fails - WMI absent or restricted - comes back as <b>no
    /// instances</b>, not as an exception and not as nulls, the same as a
    /// client with no battery.
    /// </para>
    /// <para>
    /// A query that shows WMI cannot be used in this process <b>disables the
    /// rest</b> (<c>_unavailable</c>): the remaining classes come back empty
    /// without being asked.
    /// </para>
    /// </summary>
    public static IReadOnlyList<WmiClass> Collect()
    {
        var classes = new List<WmiClass>(Schema.Length);
        // One WmiClass per schema entry, always, so output position depends only on the schema,
        // never on what the machine has.
        foreach (var (className, fields) in Schema)
            classes.Add(new WmiClass(className, QueryInstances(className, fields)));
        return classes;
    }

    /// <summary>
    /// True once a query has shown WMI is not reachable in this process, after which
    /// the rest are not asked.
    /// </summary>
    public static bool Unavailable => _unavailable;

    private static IReadOnlyList<WmiEntry> QueryInstances(string className, string[] fields)
    {
        var instances = new List<WmiEntry>();
        if (fields.Length == 0)
            return instances; // nothing to ask for
        // Once WMI is known unusable, every later class is returned empty without another attempt.
        if (_unavailable)
            return instances; // see Collect()
        try
        {
            // Field and class names come only from the fixed schema, never from input.
            var query = "SELECT " + string.Join(", ", fields) + " FROM " + className;
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                // Each ManagementObject wraps a COM object and is disposed here, not left for the
                // finalizer.
                using (mo)
                {
                    var pairs = new List<(string Name, string Value)>(fields.Length);
                    // Values are written in schema field order, not the order WMI returns
                    // properties in.
                    foreach (var field in fields)
                        pairs.Add((field, Format(TryGet(mo, field))));
                    instances.Add(new WmiEntry(pairs));
                }
            }
        }
        catch (ManagementException)
        {
            // No provider for the class, bad query, or WBEM_E_* - per-class, most
            // machines have no battery and Win32_PortableBattery is not everywhere.
        }
        // The WMI service can be disabled, which surfaces as access denied rather
        // than as a ManagementException.
        catch (UnauthorizedAccessException)
        {
            // The provider refuses.
        }
        // The lazy static constructor failing and the native parts being gone are not one
        // failed query, and retrying them cannot work - it is memoised and rethrows. WMI is
        // not reachable in this process, and we stop asking.
        catch (Exception e) when (e is TypeInitializationException or
                                      System.Reflection.TargetInvocationException or
                                      DllNotFoundException or
                                      EntryPointNotFoundException or
                                      PlatformNotSupportedException or
                                      System.Runtime.InteropServices.COMException)
        {
            // Set for the rest of the process; there is no path that resets it.
            _unavailable = true;
            AppLog.Warn(LogArea.Scan,
                $"WMI is not usable on this machine ({e.GetType().Name}: {e.Message}). " +
                "The device list and driver matching are unaffected - they use SetupAPI - " +
                "but this PC cannot be described.");
        }

        return instances;
    }

    /// <summary>Set once a query has shown WMI cannot be used in this process; the
    /// remaining classes are then not asked and are written as empty.</summary>
    private static bool _unavailable;

    /// <summary>
    /// Any per-property failure – an absent <c>Version</c> on a battery, an
    /// unsupported property – is an absent value, not a dead class.
    /// </summary>
    private static object? TryGet(ManagementObject mo, string property)
    {
        // An absent property reads as null and is formatted as an empty string, keeping the
        // field's position.
        try { return mo[property]; }
        catch (ManagementException) { return null; }
    }

    /// <summary>
    /// The text rendering of a WMI value.
    /// <list type="bullet">
    /// <item>null (the property was absent) is the empty string.</item>
    /// <item>strings pass through unchanged.</item>
    /// <item>booleans are <c>True</c>/<c>False</c>.</item>
    /// <item>collections join with <c>|</c> - a multi-valued property keeps all its values
    /// rather than dropping all but the first.</item>
    /// <item>everything else is its invariant-culture rendering.</item>
    /// </list>
    /// </summary>
    internal static string Format(object? value)
    {
        switch (value)
        {
            // Order matters: string is enumerable and must be matched before the collection case,
            // or it would split into characters.
            case null:
                return "";
            case string s:
                return s;
            case bool b:
                return b ? "True" : "False";
            // For example a uint16 array of 3 and 4 becomes "3|4"; an empty array becomes "".
            case System.Collections.IEnumerable enumerable:
            {
                var parts = new List<string>();
                foreach (var item in enumerable) parts.Add(Format(item));
                return string.Join('|', parts);
            }
            // Invariant culture keeps numbers the same on every machine regardless of regional
            // settings.
            case System.IFormattable f:
                return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            default:
                return value.ToString() ?? "";
        }
    }
}
