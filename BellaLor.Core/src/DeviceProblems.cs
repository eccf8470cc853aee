using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>The devices Windows reports a problem for, as the support bundle lists them.</summary>
public static class DeviceProblems
{
    /// <summary>The devices with a current problem code.</summary>
    public static List<ScannedDevice> Of(List<ScannedDevice> devices) => devices.Where(d => d.Problem != 0).ToList();

    /// <summary>One line per device with a problem - its code, its name and its instance ID - or one line saying there is none.</summary>
    public static IEnumerable<string> Lines(List<ScannedDevice> devices)
    {
        var problems = Of(devices);
        if (problems.Count == 0)
            return ["(none)"];
        return problems.Select(d =>
            $"code {d.Problem,-3} {(d.FriendlyName.Length > 0 ? d.FriendlyName : d.Description)}  [{d.InstanceId}]");
    }
}
