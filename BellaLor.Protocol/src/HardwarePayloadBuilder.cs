/*
 * Turns scanned devices and a machine profile into the nested PhpArray tree that
 * HardwareScanClient later PHP-serializes and posts. Both public builders start from BuildShell,
 * so the WMI, EXTRA, Computer, Rating and version scalars come first. Each builder then adds
 * "Ignored" and then "Devices". BuildFiltered first marks duplicates across the whole list, then
 * sorts each device into kept or ignored by its exclusion reason. Build puts every device under
 * Devices. Each device entry comes from BuildDevice, which turns its hardware and compatible ID
 * strings into Con/Hid pairs through HardwareIdentity.Explode.
 */
using System.Globalization;

namespace BellaLor.Protocol;

/// <summary>
/// Assembles the tagged array that <c>hardware-new.php</c> expects. Keys and their nesting must match exactly.
/// </summary>
public static class HardwarePayloadBuilder
{
    /// <summary>
    /// Builds a payload that filters devices: duplicate devices are marked first, and devices the filter excludes
    /// move to a separate <c>Ignored</c> subtree carrying a <c>grounded</c> reason code.
    /// </summary>
    public static PhpArray BuildFiltered(IReadOnlyList<ScannedDevice> devices, MachineProfile machine,
        IReadOnlyList<WmiClass>? wmi = null, IReadOnlyList<WmiClass>? extra = null)
    {
        // The shell goes first so both builders share the same leading sections, with Ignored and
        // Devices added after it.
        var root = BuildShell(machine, wmi, extra);

        var kept = new PhpArray();
        var ignored = new PhpArray();
        // Duplicates are marked across the whole list before any device is evaluated, so each
        // Evaluate call runs only after that pass over every device.
        DeviceFilter.MarkDuplicates(devices);
        for (var i = 0; i < devices.Count; i++)
        {
            var device = devices[i];
            var reason = DeviceFilter.Evaluate(device);
            if (reason == ExclusionReason.None)
            {
                // Keys use the device's position in the input list, not a count of kept entries,
                // so both subtrees can have gaps. For example, with three devices where index 1 is
                // excluded, Devices holds keys 0 and 2 and Ignored holds key 1.
                kept.Add(PhpKey.Of(i), BuildDevice(device));
            }
            else
            {
                var entry = BuildDevice(device);
                // The reason is stored as the enum's integer value, written as invariant-culture
                // text and added after all the regular device fields.
                entry.Add("grounded", ((int)reason).ToString(CultureInfo.InvariantCulture));
                ignored.Add(PhpKey.Of(i), entry);
            }
        }

        root.Add("Ignored", ignored);
        root.Add("Devices", kept);
        return root;
    }

    /// <summary>
    /// Builds the full PHP array from scanned devices, machine diagnostics, and the optional WMI tables. Every device in
    /// <paramref name="devices"/> is included.
    /// </summary>
    public static PhpArray Build(IReadOnlyList<ScannedDevice> devices, MachineProfile machine,
        IReadOnlyList<WmiClass>? wmi = null, IReadOnlyList<WmiClass>? extra = null)
    {
        var root = BuildShell(machine, wmi, extra);

        // Build adds an empty Ignored subtree, so its top-level keys match those of the filtered
        // variant.
        root.Add("Ignored", new PhpArray());

        var deviceArray = new PhpArray();
        for (var i = 0; i < devices.Count; i++)
        {
            deviceArray.Add(PhpKey.Of(i), BuildDevice(devices[i]));
        }

        root.Add("Devices", deviceArray);
        return root;
    }

    /// <summary>The payload's non-device sections (WMI, EXTRA, Computer, Rating and top-level scalars).</summary>
    private static PhpArray BuildShell(MachineProfile machine, IReadOnlyList<WmiClass>? wmi,
        IReadOnlyList<WmiClass>? extra)
    {
        var root = new PhpArray();
        // Null WMI or extra lists become empty arrays, so the WMI and EXTRA keys are present even
        // when no tables were captured.
        root.Add("WMI", BuildWmi(wmi ?? Array.Empty<WmiClass>()));
        root.Add("EXTRA", BuildWmi(extra ?? Array.Empty<WmiClass>()));
        root.Add("Computer", BuildComputer(machine));
        root.Add("Rating", BuildRating(machine.Rating));
        root.Add("WindowsVer", machine.WindowsVersion);
        root.Add("WindowsArch", machine.WindowsArch);
        root.Add("RealWindowsArch", machine.RealWindowsArch);
        root.Add("OSMajorVersion", Num(machine.OsMajorVersion));
        root.Add("OSMinorVersion", Num(machine.OsMinorVersion));
        root.Add("ProductType", Num(machine.ProductType));
        root.Add("SuiteMask", Num(machine.SuiteMask));
        root.Add("BuildNumber", Num(machine.BuildNumber));
        return root;
    }

    private static PhpArray BuildDevice(ScannedDevice device)
    {
        var entry = new PhpArray();
        entry.Add("DriverDate", device.DriverDate);
        // Only the text fields pass through HardwareIdentity.Normalize; the date, IDs, flags,
        // status and hash are copied as they arrive.
        entry.Add("DriverVer", HardwareIdentity.Normalize(device.DriverVersion));
        entry.Add("Mfg", HardwareIdentity.Normalize(device.Manufacturer));
        entry.Add("ClassDesc", HardwareIdentity.Normalize(device.ClassDescription));
        entry.Add("Con", HardwareIdentity.Normalize(device.Connection));
        entry.Add("Description", HardwareIdentity.Normalize(device.Description));
        entry.Add("ConfigFlags", device.ConfigFlags);
        entry.Add("HID0", device.HardwareIdZero);
        entry.Add("VID", device.Vid);
        entry.Add("PID", device.Pid);
        entry.Add("REV", device.Rev);
        entry.Add("DevType", device.DevType);
        entry.Add("SType", device.SubmissionType);
        // The boolean is sent as the literal "Y" or "N", not as a PHP bool.
        entry.Add("StandardDriver", device.IsStandardDriver ? "Y" : "N");
        entry.Add("Status", device.Status);
        entry.Add("Problem", device.Problem);
        entry.Add("ClassDev", HardwareIdentity.Normalize(device.ClassDev));
        entry.Add("HMD5", device.Hmd5);
        entry.Add("Hardware", BuildIdList(device.HardwareIds));
        entry.Add("Compatibilities", BuildIdList(device.CompatibleIds));
        return entry;
    }

    private static PhpArray BuildIdList(IReadOnlyList<string> ids)
    {
        var array = new PhpArray();
        for (var i = 0; i < ids.Count; i++)
        {
            // Each ID string is split into its connection and id parts. The list key is the ID's
            // index, so the order of HardwareIds and CompatibleIds is kept.
            HardwareIdParts parts = HardwareIdentity.Explode(ids[i]);
            array.Add(PhpKey.Of(i), new PhpArray()
                .Add("Con", parts.Connection)
                .Add("Hid", parts.Id));
        }
        return array;
    }

    private static PhpArray BuildComputer(MachineProfile m) =>
        new PhpArray()
            .Add("windows_build_language", m.WindowsBuildLanguage)
            .Add("windows_language", m.WindowsLanguage)
            .Add("ProcCount", m.ProcessorCount)
            .Add("ProcSpeed", m.ProcessorSpeed)
            .Add("ProcName", m.ProcessorName)
            .Add("ProcID", m.ProcessorId)
            .Add("ProcVendor", m.ProcessorVendor)
            .Add("RamSize", m.RamSize)
            .Add("VideoRAMReal", m.VideoRamReal)
            .Add("VideoRAMEstimated", m.VideoRamEstimated)
            .Add("DirectX", m.DirectX)
            .Add("HDDWindows", m.HddWindows)
            .Add("HDDMax", m.HddMax)
            .Add("HDDDmxName", m.HddName)
            .Add("HDDDmxSize", m.HddSize)
            .Add("HCID", m.Hcid)
            .Add("country", m.Country)
            .Add("fc", m.FirstConnect)
            .Add("lc", m.LastConnect);

    private static PhpArray BuildRating(WinSatScore? score)
    {
        // A missing WinSAT score becomes all zeros, so the Rating section always carries its eight
        // keys.
        WinSatScore r = score ?? new WinSatScore(0, 0, 0, 0, 0, 0, 0, 0);
        return new PhpArray()
            .Add("SystemScore", r.SystemScore)
            .Add("MemoryScore", r.MemoryScore)
            .Add("CpuScore", r.CpuScore)
            .Add("CPUSubAggScore", r.CpuSubAggScore)
            .Add("VideoEncodeScore", r.VideoEncodeScore)
            .Add("GraphicsScore", r.GraphicsScore)
            .Add("GamingScore", r.GamingScore)
            .Add("DiskScore", r.DiskScore);
    }

    private static PhpArray BuildWmi(IReadOnlyList<WmiClass> classes)
    {
        var result = new PhpArray();
        foreach (WmiClass cls in classes)
        {
            var instances = new PhpArray();
            for (var i = 0; i < cls.Entries.Count; i++)
            {
                var props = new PhpArray();
                // Each instance's properties are added in the order the entry lists them, keyed by
                // property name.
                foreach ((string name, string value) in cls.Entries[i].Values)
                {
                    props.Add(name, value);
                }
                // Instances are keyed 0, 1, 2, … by their position within the class.
                instances.Add(PhpKey.Of(i), props);
            }
            // The class name becomes the key for that class's list of instances.
            result.Add(cls.ClassName, instances);
        }
        return result;
    }

    /// <summary>
    /// Formatting with the invariant culture keeps integers free of culture-specific digits or
    /// signs, so for example 22631 is always sent as "22631".
    /// </summary>
    private static string Num(int value) => value.ToString(CultureInfo.InvariantCulture);
}
