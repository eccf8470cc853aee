using System.Globalization;
using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>Fills a <see cref="MachineProfile"/> with what <see cref="WmiCollector"/> read of the processor, memory and video.</summary>
public static class ComputerInfoCollector
{
    /// <summary>
    /// Sets the processor fields from the first <c>Win32_Processor</c> (the logical count summed over all of them), the RAM
    /// from <c>Win32_ComputerSystem</c> and the video memory from the first <c>Win32_VideoController</c> that states one.
    /// A class or value WMI did not give leaves its field as it was.
    /// </summary>
    public static void Populate(MachineProfile profile, IReadOnlyList<WmiClass> classes)
    {
        var processors = Instances(classes, "Win32_Processor");
        if (processors.Count > 0)
        {
            var cpu = processors[0];
            Set(cpu, "Name", v => profile.ProcessorName = v.Trim());
            Set(cpu, "ProcessorId", v => profile.ProcessorId = v);
            Set(cpu, "Manufacturer", v => profile.ProcessorVendor = v);
            Set(cpu, "MaxClockSpeed", v => profile.ProcessorSpeed = v);
            var logical = processors.Sum(p => long.TryParse(Value(p, "NumberOfLogicalProcessors"), out var n) ? n : 0);
            if (logical > 0)
                profile.ProcessorCount = logical.ToString(CultureInfo.InvariantCulture);
        }

        foreach (var system in Instances(classes, "Win32_ComputerSystem").Take(1))
            Set(system, "TotalPhysicalMemory", v => profile.RamSize = v);

        foreach (var video in Instances(classes, "Win32_VideoController"))
        {
            if (Value(video, "AdapterRAM") is { Length: > 0 } ram)
            {
                profile.VideoRamReal = ram;
                break;
            }
        }
    }

    private static IReadOnlyList<WmiEntry> Instances(IReadOnlyList<WmiClass> classes, string className) =>
        classes.FirstOrDefault(c => string.Equals(c.ClassName, className, StringComparison.OrdinalIgnoreCase))?.Entries
        ?? Array.Empty<WmiEntry>();

    private static string Value(WmiEntry entry, string name) =>
        entry.Values.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value ?? "";

    private static void Set(WmiEntry entry, string name, Action<string> set)
    {
        if (Value(entry, name) is { Length: > 0 } value)
            set(value);
    }
}
