using System.Net.Http;
using BellaLor.Protocol;
using Microsoft.Win32;

namespace BellaLor.Core;

/// <summary>
/// Builds the anonymous install and revert reports and sends them.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class InstallReporter
{
    /// <summary>
    /// What the driver store already contained for this device when the offer was built,
    /// and what was offered. Null = not measured; the statistics then record "unknown"
    /// rather than false.
    /// </summary>
    public sealed record OfferedDriver(
        string? InstalledVersion, string? InstalledDate,
        string? OfferedVersion,   string? OfferedDate, string? DeviceClass,
        // How the store came to hold what it holds — null when not measured, so a report
        // that could not say leaves the statistics unknown rather than "nothing installed".
        string? InstalledMatchingId = null, int? MatchedIdRank = null, bool? NoDriverBefore = null);

    /// <summary>
    /// Reports the outcome of one driver install, together with what was installed before
    /// and what was offered.
    /// </summary>
    public static Task<bool> ReportAsync(HttpClient http, long packageId, string hwid,
                                         InstallResult result, int? errorCode = null,
                                         CancellationToken ct = default, OfferedDriver? offer = null,
                                         string? foundVersion = null)
    {
        // Fields taken from offer are all null when offer is null, so the report records unknown
        // values rather than false ones.
        var report = new InstallOutcomeReport
        {
            PackageId = packageId,
            FoundVersion     = foundVersion,
            // The device's driver before this install. Null when nothing was measured.
            InstalledVersion = offer?.InstalledVersion,
            InstalledDate    = offer?.InstalledDate,
            OfferedVersion   = offer?.OfferedVersion,
            OfferedDate      = offer?.OfferedDate,
            DeviceClass      = offer?.DeviceClass,
            InstalledMatchingId = offer?.InstalledMatchingId,
            MatchedIdRank       = offer?.MatchedIdRank,
            NoDriverBefore      = offer?.NoDriverBefore,
            Hwid = hwid.Length > 200 ? hwid[..200] : hwid,
            Result = (int)result,
            ErrorCode = errorCode,
            ComputerId = MachineIdentity.StableComputerId,
            OsMajor = OsVersion.Major,
            OsMinor = OsVersion.Minor,
            OsBuild = OsVersion.Build,
            Architecture = OsVersion.Architecture,
            ClientVersion = ClientVersion,
        };
        // Returns whatever the client reports. No retry is made here.
        return new InstallReportClient(http).ReportAsync(report, ct);
    }

    /// <summary>
    /// Reports what a driver revert came back with.
    ///
    /// The nullable parameters are nullable deliberately: the caller knows different things
    /// at different exits, and guessing a value here would put a false fact on the report.
    /// Passing nothing is how an honest NULL gets stored.
    /// </summary>
    public static Task<bool> ReportRevertAsync(HttpClient http, long packageId, string? hmd5,
                                               RevertResult result,
                                               string? fromVersion, string? toVersion,
                                               string? foundVersion, bool rebootRequired,
                                               int devices, int? errorCode, string? deviceClass,
                                               bool wasFaulty, string? restorePoint,
                                               CancellationToken ct = default)
    {
        // Every nullable argument is passed through unchanged. No defaults are filled in, so null
        // reaches the report as null.
        var report = new DriverRevertReport
        {
            PackageId     = packageId,
            Result        = (int)result,
            ComputerId    = MachineIdentity.StableComputerId,
            Hmd5          = hmd5,
            FromVersion   = fromVersion,
            ToVersion     = toVersion,
            FoundVersion  = foundVersion,
            RebootRequired = rebootRequired,
            Devices        = devices,
            ErrorCode      = errorCode,
            DeviceClass    = deviceClass,
            WasFaulty      = wasFaulty,
            RestorePoint   = restorePoint,
            OsMajor       = OsVersion.Major,
            OsMinor       = OsVersion.Minor,
            OsBuild       = OsVersion.Build,
            ClientVersion = ClientVersion,
        };
        // A new client wrapper is made for each call, over the caller's HttpClient, which this
        // method does not dispose.
        return new RevertReportClient(http).ReportAsync(report, ct);
    }

    public static string ClientVersion
        => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
}

/// <summary>
/// What this PC describes itself as — the label the licence list shows against a key.
/// Built from the processor name and the operating system name, and kept in the
/// current user's settings.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class MachineDescription
{
    /// <summary>
    /// Read and written under the same HKCU key by both Stored and Remember.
    /// </summary>
    private const string ValueName = "SeatMachine";
    // The longest description that is stored.
    private const int Longest = 120;

    /// <summary>
    /// The stored description, or null. Read-only and side-effect free.
    /// </summary>
    public static string? Stored
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SolleTro\BellaLorNet");
                // An empty string and a value that is not a string both come back as null, so they
                // are treated as nothing stored.
                return key?.GetValue(ValueName) as string is { Length: > 0 } s ? s : null;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                          or UnauthorizedAccessException
                                          or System.IO.IOException) { return null; }
        }
    }

    /// <summary>
    /// Works out what the machine is and stores it when it differs from the stored value.
    /// </summary>
    public static void Remember(string? processorName)
    {
        var computed = Compose(processorName);
        // With no usable processor name nothing is written, and any earlier stored value is left
        // in place.
        if (computed is null or { Length: 0 }) return;
        var stored = Stored;
        // An ordinal comparison, so a change only in letter case is still written again.
        if (string.Equals(stored, computed, StringComparison.Ordinal)) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SolleTro\BellaLorNet");
            key?.SetValue(ValueName, computed, RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                      or UnauthorizedAccessException or System.IO.IOException)
        {
            // Decorative; a client without a description still works.
            AppLog.Info(LogArea.App, "could not record what this PC is for the licence list");
            // Returns before the log line that would announce a new description, so the log never
            // claims a description that was not stored.
            return;
        }
        AppLog.Info(LogArea.App, stored is { Length: > 0 }
            ? $"this PC now describes itself as \"{computed}\", was \"{stored}\""
            : $"this PC describes itself as \"{computed}\"");
    }

    // Trademark decorations in processor names.
    private static readonly System.Text.RegularExpressions.Regex Decoration =
        new(@"\((?:r|tm)\)|®|™", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Applies only at the very start of the name, for example "12th Gen Intel Core i7-12700H"
    /// becomes "Intel Core i7-12700H".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Generation =
        new(@"^\d+(?:st|nd|rd|th)\s+Gen\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Removes a final "Processor", "CPU" or "APU", together with an optional "&lt;word&gt;-Core"
    /// in front of it. For example, "AMD Ryzen 5 5600X 6-Core Processor" becomes "AMD Ryzen 5
    /// 5600X".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Trailing =
        new(@"(?:^|\s+)(?:[\w]+-Core\s+)?(?:Processor|CPU|APU)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// The word is replaced by a single space so the words on either side stay apart.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Middle =
        new(@"\s+(?:CPU|APU)\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The shortened processor name followed by the operating system's product name,
    /// cut to at most Longest characters. Null when there is no processor name.
    /// </summary>
    public static string? Compose(string? processorName)
    {
        var cpu = Shorten(processorName);
        if (cpu is null or { Length: 0 }) return null;
        var os = OsVersion.ProductName;
        // Without a product name, the processor name alone is stored.
        var text = os is { Length: > 0 } ? cpu + " · " + os : cpu;
        // Cut to 120 characters, then trailing spaces are trimmed, so the result can be shorter
        // than 120.
        return text.Length <= Longest ? text : text[..Longest].TrimEnd();
    }

    /// <summary>
    /// The processor name without trademark decorations, clock speed, graphics suffix,
    /// generation prefix and the words Processor, CPU and APU.
    /// </summary>
    public static string? Shorten(string? processorName)
    {
        var name = (processorName ?? "").Trim();
        if (name.Length == 0) return null;
        name = Decoration.Replace(name, "");
        int at = name.IndexOf('@');
        // Requires at > 0: a name that starts with "@" is left whole, so it is not cut down to
        // nothing.
        if (at > 0) name = name[..at];
        int with = name.IndexOf(" with ", StringComparison.OrdinalIgnoreCase);
        // Drops suffixes such as "with Radeon Graphics". The same at > 0 rule applies, so a
        // leading " with " is left alone.
        if (with > 0) name = name[..with];
        // The order of these steps matters. Decorations and clock speed go first, so the anchors
        // in Generation and Trailing can match the start and end of what remains.
        name = Generation.Replace(name, "");
        name = Trailing.Replace(name, "");
        name = Middle.Replace(name, " ");
        // Any runs of spaces left where text was removed are collapsed into one.
        name = System.Text.RegularExpressions.Regex.Replace(name, @"\s{2,}", " ").Trim();
        return name.Length == 0 ? null : name;
    }
}
