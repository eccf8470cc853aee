/*
 * Answers the broker's System Restore requests: whether protection is on, which restore points
 * exist, and creating a new point. ReadProtection reads the policy and SystemRestore registry
 * keys, and every answer carries its verdict. Creating a point checks policy and protection first,
 * then snapshots the points and calls WMI CreateRestorePoint. It maps the returned code and lists
 * the points again. Comparing the highest sequence number before and after decides between
 * created, kept by throttling, and reported-but-missing. WMI failures become one sentence through
 * Describe.
 */
using System.Management;
using System.Security;
using BellaLor.Core;
using BellaLor.Elevation;
using Microsoft.Win32;

namespace BellaLor.Helper;

/// <summary>System Restore for the broker: the WMI class <c>root\default:SystemRestore</c> makes and
/// lists the points, the SystemRestore registry keys tell whether protection is on.</summary>
static partial class Program
{
    const string SystemRestoreKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    const string SystemRestorePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore";
    const string SystemRestoreScope = @"\\.\root\default";

    // CreateRestorePoint arguments: DEVICE_DRIVER_INSTALL, BEGIN_SYSTEM_CHANGE.
    const uint DeviceDriverInstall = 10;
    const uint BeginSystemChange = 100;
    /// <summary>
    /// Win32 codes CreateRestorePoint can put in ReturnValue; the switch below turns 1058 into
    /// Disabled and 5 into an access-denied failure.
    /// </summary>
    const uint ErrorAccessDenied = 5;
    const uint ErrorServiceDisabled = 1058;

    internal static BrokerResponse CheckSystemProtectionForBroker()
    {
        // The answer is Ok even when protection is Unknown; the message carries the reason the
        // registry could not say.
        var (protection, message) = ReadProtection();
        return new BrokerResponse { Status = BrokerStatus.Ok, Protection = protection, Message = message };
    }

    internal static BrokerResponse ListRestorePointsForBroker()
    {
        // Read before the WMI query, so a failed listing still reports the registry's verdict.
        var (protection, _) = ReadProtection();
        try
        {
            return new BrokerResponse { Status = BrokerStatus.Ok, Protection = protection, RestorePoints = ReadRestorePoints() };
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return new BrokerResponse { Status = BrokerStatus.Failed, Protection = protection, Message = Describe(e) };
        }
    }

    /// <summary>
    /// Asks System Restore for a point, then lists the points to see whether one was made: Windows answers
    /// success without making one when another is younger than its creation frequency.
    /// </summary>
    internal static BrokerResponse CreateRestorePointForBroker(string description)
    {
        var (protection, _) = ReadProtection();
        // Policy is checked ahead of the registry reading; an Unknown protection does not stop the
        // attempt, only Off does.
        if (RestorePointService.IsDisabledByPolicy)
            return new BrokerResponse { Status = BrokerStatus.Disabled, Protection = protection, Message = Strings.RestorePoint_DisabledByPolicy };
        if (protection == SystemProtection.Off)
            return new BrokerResponse { Status = BrokerStatus.Disabled, Protection = protection, Message = Strings.Protection_OffTurnItOn };

        // Null when the points cannot be read; the request still goes ahead, but success can then
        // only be reported as unconfirmed.
        var before = TryReadRestorePoints();
        uint result;
        try
        {
            using var restore = new ManagementClass(new ManagementScope(SystemRestoreScope), new ManagementPath("SystemRestore"), null);
            using var input = restore.GetMethodParameters("CreateRestorePoint");
            input["Description"] = description;
            input["RestorePointType"] = DeviceDriverInstall;
            input["EventType"] = BeginSystemChange;
            using var output = restore.InvokeMethod("CreateRestorePoint", input, null);
            // ReturnValue is a Win32 code, 0 on success; converting it covers however WMI boxes
            // the number.
            result = Convert.ToUInt32(output["ReturnValue"]);
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return new BrokerResponse { Status = BrokerStatus.Failed, Protection = protection, Message = Describe(e) };
        }

        switch (result)
        {
            case 0:
                break;
            case ErrorServiceDisabled:
                // The service's own answer overrides the registry reading, so protection is
                // reported Off here even if ReadProtection said On or Unknown.
                return new BrokerResponse { Status = BrokerStatus.Disabled, Protection = SystemProtection.Off, Message = Strings.Protection_OffTurnItOn };
            case ErrorAccessDenied:
                return new BrokerResponse { Status = BrokerStatus.Failed, Protection = protection, ErrorCode = (int)result, Message = Strings.Protection_AccessDenied };
            default:
                return new BrokerResponse { Status = BrokerStatus.Failed, Protection = protection, ErrorCode = (int)result,
                    Message = string.Format(Strings.Protection_WmiError, result) };
        }

        var after = TryReadRestorePoints();
        // Without both lists there is nothing to compare, so the call's success is passed on
        // unconfirmed.
        if (before is null || after is null)
            return new BrokerResponse { Status = BrokerStatus.Ok, Protection = protection, Message = Strings.Protection_Unconfirmed };

        // Example: before holds sequences 40 and 41, after holds 40, 41 and 42, so 42 > 41 means a
        // point was made. With no points before, DefaultIfEmpty(0) makes any positive sequence
        // count as new; an empty after list leaves newest null and falls through.
        var newest = after.MaxBy(p => p.Sequence);
        if (newest is not null && newest.Sequence > before.Select(p => p.Sequence).DefaultIfEmpty(0).Max())
            return new BrokerResponse { Status = BrokerStatus.Ok, Protection = protection, RestorePoints = after,
                Message = string.Format(Strings.Protection_PointCreated, description) };

        // Nothing new: a point younger than the creation frequency is the one Windows kept.
        if (newest?.CreatedUtc is { } made && DateTime.UtcNow - made < TimeSpan.FromMinutes(RestorePointService.CreationFrequencyMinutes))
            return new BrokerResponse { Status = BrokerStatus.Throttled, Protection = protection, RestorePoints = after,
                Message = string.Format(Strings.Protection_KeptRecentOne, made.ToLocalTime()) };

        // No new sequence and no point younger than the frequency window: Windows said success but
        // nothing shows it.
        return new BrokerResponse { Status = BrokerStatus.Failed, Protection = protection, RestorePoints = after,
            Message = Strings.Protection_ReportedSuccessMadeNothing };
    }

    /// <summary>Protection is off when policy turns System Restore off or its session interval is zero;
    /// unknown when the key does not say.</summary>
    static (SystemProtection Protection, string Message) ReadProtection()
    {
        try
        {
            using var policy = Registry.LocalMachine.OpenSubKey(SystemRestorePolicyKey);
            // DisableSR counts only as a DWORD read back as int; a missing key or a value of
            // another type leaves the decision to RPSessionInterval.
            if (RestorePointService.IsDisabledByPolicy || policy?.GetValue("DisableSR") is int disabled && disabled != 0)
                return (SystemProtection.Off, Strings.Protection_Off);

            using var key = Registry.LocalMachine.OpenSubKey(SystemRestoreKey);
            // A nonzero interval means On, zero means Off; a missing key, a missing value or a
            // non-int value gives Unknown.
            return key?.GetValue("RPSessionInterval") switch
            {
                int interval when interval != 0 => (SystemProtection.On, Strings.Protection_On),
                int => (SystemProtection.Off, Strings.Protection_OffForWindowsDrive),
                _ => (SystemProtection.Unknown, Strings.Protection_Unknown),
            };
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException)
        {
            return (SystemProtection.Unknown, Strings.Protection_AccessDenied);
        }
        catch (IOException e)
        {
            return (SystemProtection.Unknown, string.Format(Strings.Protection_CouldNotRead, e.Message));
        }
    }

    static IReadOnlyList<SystemRestorePoint> ReadRestorePoints()
    {
        using var searcher = new ManagementObjectSearcher(new ManagementScope(SystemRestoreScope), new ObjectQuery("SELECT * FROM SystemRestore"));
        using var found = searcher.Get();
        var points = new List<SystemRestorePoint>();
        foreach (var point in found.Cast<ManagementBaseObject>())
        {
            // Each WMI object is disposed as soon as its fields are copied out.
            using (point)
            {
                // CreationTime is a WMI DMTF datetime string, converted to UTC; a missing or empty
                // one gives null, which the throttle check in CreateRestorePointForBroker then
                // skips.
                DateTime? created = point["CreationTime"] is string time && time.Length > 0
                    ? ManagementDateTimeConverter.ToDateTime(time).ToUniversalTime()
                    : null;
                points.Add(new SystemRestorePoint(
                    Convert.ToInt64(point["SequenceNumber"]),
                    point["Description"] as string ?? "",
                    created,
                    Convert.ToInt32(point["RestorePointType"])));
            }
        }
        return points;
    }

    /// <summary>The points, or null when they could not be read.</summary>
    static IReadOnlyList<SystemRestorePoint>? TryReadRestorePoints()
    {
        try
        {
            return ReadRestorePoints();
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // Only the three WMI-related exception types are swallowed; anything else still
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>The sentence for a WMI failure: no System Restore class, access denied, or the error itself.</summary>
    static string Describe(Exception e) => e switch
    {
        ManagementException { ErrorCode: ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass or ManagementStatus.NotFound }
            => Strings.Protection_NoSrClient,
        ManagementException { ErrorCode: ManagementStatus.AccessDenied } or UnauthorizedAccessException => Strings.Protection_AccessDenied,
        _ => string.Format(Strings.Protection_WmiError, e.Message),
    };
}
