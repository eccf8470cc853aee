using System.ComponentModel;
using System.Runtime.InteropServices;
using BellaLor.Core;
using BellaLor.Elevation;

namespace BellaLor.Helper;

/// <summary>Revert mode: takes devices back to the driver they ran before the last update, the way Device
/// Manager's Roll Back Driver does.</summary>
static class DriverReverter
{
    const uint ROLLBACK_FLAG_NO_UI = 0x00000001;

    [StructLayout(LayoutKind.Sequential)]
    struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true)]
    static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr hwndParent);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool SetupDiOpenDeviceInfoW(IntPtr deviceInfoSet, string deviceInstanceId, IntPtr hwndParent, uint openFlags,
        ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    [DllImport("newdev.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool DiRollbackDriver(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, IntPtr hwndParent, uint flags,
        [MarshalAs(UnmanagedType.Bool)] out bool needReboot);

    /// <summary>
    /// Rolls each device in <paramref name="instanceIds"/> back to its backed-up driver and reads back the
    /// version the first of them runs afterwards. The first failure's code is the answer's error code.
    /// </summary>
    public static BrokerResponse Revert(IReadOnlyList<string>? instanceIds, string? currentVersion, string? targetVersion)
    {
        if (instanceIds is null || instanceIds.Count == 0)
            return new BrokerResponse { Status = BrokerStatus.BadRequest, Message = "no devices to roll back" };

        int? firstError = null;
        var reboot = false;
        var lines = new List<string>();
        foreach (var instanceId in instanceIds)
        {
            var error = RollBack(instanceId, out var needReboot);
            reboot |= needReboot;
            firstError ??= error == 0 ? null : error;
            lines.Add(error == 0 ? $"{instanceId}: rolled back" : $"{instanceId}: {new Win32Exception(error).Message} ({error})");
        }

        var device = FirstDevice(instanceIds);
        return new BrokerResponse
        {
            Status = firstError is null ? BrokerStatus.Ok : BrokerStatus.Failed,
            ErrorCode = firstError ?? 0,
            InfName = device?.InfPath,
            Message = firstError is null ? "rolled back" : "Windows did not roll the driver back",
            Detail = $"from {currentVersion ?? "?"} to {targetVersion ?? "?"}: " + string.Join("; ", lines),
            RebootRequired = reboot,
            FoundVersion = device?.DriverVersion,
        };
    }

    /// <summary>One device's rollback through SetupAPI: 0, or the Win32 error that stopped it.</summary>
    static int RollBack(string instanceId, out bool needReboot)
    {
        needReboot = false;
        var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (set == new IntPtr(-1))
            return Marshal.GetLastWin32Error();
        try
        {
            var info = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
            if (!SetupDiOpenDeviceInfoW(set, instanceId, IntPtr.Zero, 0, ref info))
                return Marshal.GetLastWin32Error();
            return DiRollbackDriver(set, ref info, IntPtr.Zero, ROLLBACK_FLAG_NO_UI, out needReboot)
                ? 0
                : Marshal.GetLastWin32Error();
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    /// <summary>The first of the devices as the scanner reads it now, driver key included; null when none could be read.</summary>
    static BellaLor.Protocol.ScannedDevice? FirstDevice(IReadOnlyList<string> instanceIds)
    {
        try
        {
            return new DeviceScanner().Scan(presentOnly: false)
                .FirstOrDefault(d => string.Equals(d.InstanceId, instanceIds[0], StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
