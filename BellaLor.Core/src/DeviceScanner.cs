using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using BellaLor.Protocol;
using Microsoft.Win32;

namespace BellaLor.Core;

/// <summary>
/// Enumerates devices present on this box through the Windows
/// setup API and projects each one into the <see cref="ScannedDevice"/> wire
/// shape. One device whose properties cannot be read is logged and skipped,
/// never allowed to abort the enumeration.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DeviceScanner
{
    /// <summary>
    /// ConfigFlags bits. Together they make the 0x61 mask that decides InUseNow.
    /// </summary>
    private const long CONFIGFLAG_DISABLED = 0x00000001;
    private const long CONFIGFLAG_REINSTALL = 0x00000020;
    private const long CONFIGFLAG_FAILEDINSTALL = 0x00000040;
    private const long DN_NO_SHOW_IN_DM = 0x40000000;
    /// <summary>
    /// This is a devnode status bit from CM_Get_DevNode_Status. Only when it is set is the problem
    /// code the current one.
    /// </summary>
    private const uint DN_HAS_PROBLEM = 0x00000400;

    /// <summary>
    /// Returns one entry per readable device that has IDs. With presentOnly false, devices not
    /// attached right now are listed too.
    /// </summary>
    public IReadOnlyList<ScannedDevice> Scan(bool presentOnly = true)
    {
        int flags = NativeMethods.DIGCF_ALLCLASSES;
        if (presentOnly)
        {
            flags |= NativeMethods.DIGCF_PRESENT;
        }

        // A null class GUID with DIGCF_ALLCLASSES asks for devices of every setup class. The
        // finally below releases this handle, so all later work must stay inside the try.
        IntPtr set = NativeMethods.SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, flags);
        // Failure can come back as -1 (INVALID_HANDLE_VALUE) or as zero. The exception reads the
        // last Win32 error, so no other call may come between the setup call and the throw.
        if (set == IntPtr.Zero || set == new IntPtr(-1))
        {
            throw new InvalidOperationException(
                "SetupDiGetClassDevs failed.", new Win32Exception());
        }

        try
        {
            var devices = new List<ScannedDevice>();
            // cbSize must equal the marshalled struct size or the enumeration rejects the buffer.
            // The same struct is refilled for every index.
            var info = new NativeMethods.SP_DEVINFO_DATA
            {
                cbSize = Marshal.SizeOf<NativeMethods.SP_DEVINFO_DATA>(),
            };
            int skipped = 0;

            // Indices run up from 0 until SetupDiEnumDeviceInfo returns false. That return ends
            // the loop whether the list ran out or the call failed.
            for (uint index = 0;
                 NativeMethods.SetupDiEnumDeviceInfo(set, index, ref info);
                 index++)
            {
                try
                {
                    ScannedDevice? device = Project(set, ref info);
                    if (device is not null)
                    {
                        devices.Add(device);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation still propagates. Any other failure costs only this one device,
                    // and the count feeds the summary warning below.
                    skipped++;
                    AppLog.Warn(LogArea.Scan,
                        $"skipped a device that could not be read: {ex.Message}");
                }
            }

            if (skipped > 0)
            {
                AppLog.Warn(LogArea.Scan, $"{skipped} device(s) could not be read and are not listed");
            }

            return devices;
        }
        finally
        {
            NativeMethods.SetupDiDestroyDeviceInfoList(set);
        }
    }

    /// <summary>
    /// Returns null for a device with no instance ID or no IDs at all. Such devices are left out
    /// silently and are not counted as skipped.
    /// </summary>
    private static ScannedDevice? Project(IntPtr set, ref NativeMethods.SP_DEVINFO_DATA info)
    {
        string instanceId = GetInstanceId(set, ref info);
        if (instanceId.Length == 0)
        {
            return null;
        }

        IReadOnlyList<string> hardwareIds = GetMultiString(set, ref info, NativeMethods.SPDRP_HARDWAREID);
        IReadOnlyList<string> compatibleIds = GetMultiString(set, ref info, NativeMethods.SPDRP_COMPATIBLEIDS);
        // A device with neither hardware nor compatible IDs has nothing a
        // driver lookup could match.
        if (hardwareIds.Count == 0 && compatibleIds.Count == 0)
        {
            return null;
        }

        var (connection, devType, _) = SplitInstanceId(instanceId);
        // HardwareIdZero joins bus, device type, OS short version and legacy architecture with
        // '+'. For PCI\VEN_10DE&DEV_2184\4&2 it starts "PCI+VEN_10DE&DEV_2184+".
        var device = new ScannedDevice
        {
            InstanceId = instanceId,
            Connection = connection,
            DevType = devType,
            Description = GetString(set, ref info, NativeMethods.SPDRP_DEVICEDESC),
            FriendlyName = GetString(set, ref info, NativeMethods.SPDRP_FRIENDLYNAME),
            Manufacturer = GetString(set, ref info, NativeMethods.SPDRP_MFG),
            ClassDescription = GetClassDescription(info.ClassGuid),
            ClassDev = GetString(set, ref info, NativeMethods.SPDRP_CLASS),
            ConfigFlags = GetDword(set, ref info, NativeMethods.SPDRP_CONFIGFLAGS),
            HardwareIds = hardwareIds,
            CompatibleIds = compatibleIds,
            HardwareIdZero = $"{connection}+{devType}+{OsVersion.ShortVersion}+{OsVersion.LegacyArchitecture}",
            SubmissionType = "",
        };

        // This must run after the initializer, because its log line names the device by
        // FriendlyName or Description.
        ApplyDriverInfo(device, GetString(set, ref info, NativeMethods.SPDRP_DRIVER));
        // DevInst is the devnode handle the CM_* call takes.
        ApplyStatus(device, info.DevInst);
        ApplyConfigFlags(device);
        ApplyIdFields(device);
        return device;
    }

    /// <summary>
    /// InUse / IsUnknown from the device's ConfigFlags bitmask, IsHidden from its devnode status.
    /// <list type="bullet">
    ///   <item><c>InUse</c> = cleared CONFIGFLAG_DISABLED | CONFIGFLAG_REINSTALL | CONFIGFLAG_FAILEDINSTALL (0x61)</item>
    ///   <item><c>IsUnknown</c> = <c>CONFIGFLAG_FAILEDINSTALL</c> (0x40) direct bit check</item>
    ///   <item><c>IsHidden</c> = <c>DN_NO_SHOW_IN_DM</c> (0x40000000) bit of the status CM_Get_DevNode_Status read</item>
    ///   <item><c>IsPhantom</c> is always false</item>
    /// </list>
    /// </summary>
    private static void ApplyConfigFlags(ScannedDevice device)
    {
        long flags = device.ConfigFlags;
        // Any of the three bits means not in use. For example, flags 0x20 give InUseNow false and
        // IsUnknown false.
        device.InUseNow    = (flags & (CONFIGFLAG_DISABLED | CONFIGFLAG_REINSTALL | CONFIGFLAG_FAILEDINSTALL)) == 0;
        device.IsUnknown   = (flags & CONFIGFLAG_FAILEDINSTALL) != 0;
        device.IsHidden    = (device.Status & DN_NO_SHOW_IN_DM) != 0;
        device.IsPhantom   = false;
    }

    private static void ApplyIdFields(ScannedDevice device)
    {
        foreach (string id in device.HardwareIds)
        {
            HardwareIdParts parts = HardwareIdentity.Explode(id);
            // Pull VEN_/DEV_/REV_ out of the already-exploded Id rather
            // than re-reading the registry. The first value found is kept.
            foreach (string segment in parts.Id.Split('&'))
            {
                int underscore = segment.IndexOf('_');
                // Skips segments with no '_' and segments whose key before the '_' is empty.
                if (underscore <= 0)
                {
                    continue;
                }
                string key = segment[..underscore].ToUpperInvariant();
                string value = segment[(underscore + 1)..];
                switch (key)
                {
                    case "VEN":
                    case "VID":
                        device.Vid = device.Vid.Length != 0 ? device.Vid : value;
                        break;
                    case "DEV":
                    case "PID":
                        device.Pid = device.Pid.Length != 0 ? device.Pid : value;
                        break;
                    case "REV":
                        device.Rev = device.Rev.Length != 0 ? device.Rev : value;
                        break;
                }
            }
            // Stops at the first ID that yields both vendor and product. Rev may still be empty at
            // that point.
            if (device.Vid.Length > 0 && device.Pid.Length > 0)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Driver details live under the device's Driver registry key, read from
    /// Class\{guid}\{suffix}. Values the key does not carry stay empty; a
    /// device with no driver yet has none of them.
    /// </summary>
    private static void ApplyDriverInfo(ScannedDevice device, string driverKeySuffix)
    {
        // An empty suffix would open the Class key itself.
        if (string.IsNullOrEmpty(driverKeySuffix))
        {
            return;
        }

        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\" + driverKeySuffix);
            if (key is null)
            {
                return;
            }

            // A value stored as a non-string registry type reads as missing.
            device.DriverVersion = key.GetValue("DriverVersion") as string ?? "";
            device.DriverDate = NormalizeDriverDate(key.GetValue("DriverDate") as string);
            device.Provider = key.GetValue("ProviderName") as string ?? "";
            device.InfPath = key.GetValue("InfPath") as string ?? "";
            device.MatchingDeviceId = key.GetValue("MatchingDeviceId") as string ?? "";
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // The details matter for a server lookup, but a device whose driver
            // key cannot be read is still worth listing. Say what was lost, once
            // per device, rather than dropping it.
            AppLog.Info(LogArea.Scan,
                $"could not read the driver key for {Describe(device)} " +
                $"({driverKeySuffix}): {ex.GetType().Name}");
            return;
        }

        // Reached only when the key was opened and read. An empty suffix, a missing key or an
        // unreadable key leaves IsStandardDriver as it was.
        device.IsStandardDriver = IsInBoxDriver(device);
    }

    /// <summary>A device's name for logs: friendly name, else description, else instance ID.</summary>
    private static string Describe(ScannedDevice device) =>
        device.FriendlyName.Length > 0 ? device.FriendlyName
        : device.Description.Length > 0 ? device.Description
        : device.InstanceId;

    /// <summary>
    /// A device carries an in-box driver when the INF it installed from sits in
    /// Windows\Inf under its own name. An OEM INF is kept there too (copied to an
    /// oemNNN.inf), so such names are never in-box. With no INF path at all, a
    /// Microsoft provider counts as in-box.
    ///
    /// Windows\Inf is looked up on every scan, so each verdict is kept per INF name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> InBoxInfCache = new(StringComparer.OrdinalIgnoreCase);

    private static bool IsInBoxDriver(ScannedDevice device)
    {
        string infName = Path.GetFileName(device.InfPath);
        // An empty InfPath gives an empty name, which hands the decision to the provider.
        if (infName.Length == 0)
        {
            return device.Provider.Equals("Microsoft", StringComparison.OrdinalIgnoreCase);
        }

        if (infName.StartsWith("oem", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Case-insensitive and kept for the life of the process, so an INF added to Windows\Inf
        // later is not seen by this process.
        return InBoxInfCache.GetOrAdd(infName, name =>
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", name);
            return File.Exists(path);
        });
    }

    /// <summary>
    /// DriverDate arrives as month-day-year (M-D-YYYY). Every reader of this scan
    /// expects ISO <c>yyyy-MM-dd</c>; anything that does not match that shape
    /// passes through unchanged.
    /// </summary>
    internal static string NormalizeDriverDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        // '-' and '/' both separate the fields. For example, "6-21-2006" becomes "2006-06-21".
        var parts = raw.Split(new[] { '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3
            || !int.TryParse(parts[0], out int month)
            || !int.TryParse(parts[1], out int day)
            || !int.TryParse(parts[2], out int year))
        {
            return raw;
        }

        return $"{year:D4}-{month:D2}-{day:D2}";
    }

    private static void ApplyStatus(ScannedDevice device, uint devInst)
    {
        // A non-zero return is a CR_* failure. The device is still listed, without status or
        // problem.
        if (NativeMethods.CM_Get_DevNode_Status(out uint status, out uint problem, devInst, 0) != 0)
        {
            return;
        }

        device.Status = status;
        (device.Problem, device.LeftoverProblem) = ReadProblem(status, problem);
    }

    /// <summary>
    /// The two CM_* readings answer different questions. Status is "what is the
    /// node doing now", with DN_HAS_PROBLEM as the real signal. A problem code
    /// without that flag is only a leftover and is reported apart from the
    /// current problem.
    /// </summary>
    internal static (long Problem, long Leftover) ReadProblem(uint status, uint problem)
    {
        // With status bit 0x400 and problem 28 this gives (28, 0); without that bit it gives (0,
        // 28).
        return (status & DN_HAS_PROBLEM) != 0
            ? (problem, 0)
            : (0, problem);
    }

    /// <summary>
    /// Breaks a PnP instance ID such as <c>PCI\VEN_10DE&amp;DEV_2184</c> into its
    /// bus, its device type and the rest.
    /// </summary>
    internal static (string Connection, string DevType, string Suffix) SplitInstanceId(string instanceId)
    {
        // PCI\VEN_10DE&DEV_2184\4&2 gives PCI, VEN_10DE&DEV_2184 and 4&2. Any further backslashes
        // stay inside the suffix.
        var segments = instanceId.Split('\\');
        return segments.Length switch
        {
            0 => ("", "", ""),
            1 => (segments[0], "", ""),
            2 => (segments[0], segments[1], ""),
            _ => (segments[0], segments[1], string.Join('\\', segments[2..])),
        };
    }

    private static string GetInstanceId(IntPtr set, ref NativeMethods.SP_DEVINFO_DATA info)
    {
        // The first call, with no buffer, only asks for the size in chars including the NUL. Its
        // false return is expected.
        NativeMethods.SetupDiGetDeviceInstanceIdW(set, ref info, null, 0, out uint required);
        if (required == 0)
        {
            return "";
        }

        var buffer = new char[required];
        return NativeMethods.SetupDiGetDeviceInstanceIdW(set, ref info, buffer, required, out _)
            ? new string(buffer).TrimEnd('\0')
            : "";
    }

    private static string GetClassDescription(Guid classGuid)
    {
        // A class description is at most LINE_LEN (256) characters; a device with no setup class has none.
        var buffer = new char[256];
        return NativeMethods.SetupDiGetClassDescriptionW(ref classGuid, buffer, (uint)buffer.Length, out _)
            ? new string(buffer).TrimEnd('\0')
            : "";
    }

    private static byte[]? GetProperty(IntPtr set, ref NativeMethods.SP_DEVINFO_DATA info, uint property)
    {
        // This size probe reports bytes. A zero size means the device lacks the property.
        NativeMethods.SetupDiGetDeviceRegistryPropertyW(set, ref info, property,
            out _, null, 0, out uint required);
        if (required == 0)
        {
            return null;
        }

        var buffer = new byte[required];
        return NativeMethods.SetupDiGetDeviceRegistryPropertyW(set, ref info, property,
            out _, buffer, required, out _)
            ? buffer
            : null;
    }

    private static string GetString(IntPtr set, ref NativeMethods.SP_DEVINFO_DATA info, uint property)
    {
        byte[]? raw = GetProperty(set, ref info, property);
        // Property strings are UTF-16 with a trailing NUL.
        return raw is null ? "" : Encoding.Unicode.GetString(raw).TrimEnd('\0');
    }

    private static long GetDword(IntPtr set, ref NativeMethods.SP_DEVINFO_DATA info, uint property)
    {
        byte[]? raw = GetProperty(set, ref info, property);
        // A missing value, or one shorter than four bytes, reads as 0, which means no flags.
        return raw is null || raw.Length < 4 ? 0 : BitConverter.ToUInt32(raw, 0);
    }

    private static IReadOnlyList<string> GetMultiString(IntPtr set, ref NativeMethods.SP_DEVINFO_DATA info, uint property)
    {
        byte[]? raw = GetProperty(set, ref info, property);
        if (raw is null)
        {
            return Array.Empty<string>();
        }

        // REG_MULTI_SZ: NUL-separated strings with a final empty one.
        return Encoding.Unicode.GetString(raw).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }
}
