using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BellaLor.Protocol;

namespace BellaLor.Core;

/// <summary>
/// One component of the support bundle: a human label, what it is, and its text.
/// </summary>
/// <exclude/>
public sealed record BundleItem(string Name, string Description, string Text)
{
    /// <summary>Human reading of how big it is. Computed, so it is always true.</summary>
    public string Size => Text.Length switch
    {
        < 1024 => $"{Text.Length} bytes",
        < 1024 * 1024 => $"{Text.Length / 1024} KB",
        _ => $"{Text.Length / 1024d / 1024d:0.0} MB",
    };
}

/// <summary>
/// Collects what a support reply is about — this machine — and nothing else, in the open.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class SupportBundle
{
    /// <summary>
    /// Cached for the life of the process by Profile(); a null here with _profileTried set means
    /// the read failed and is not retried.
    /// </summary>
    private static MachineProfile _profile;
    private static bool _profileTried;

    /// <summary>Everything safe to show a viewer. Empty components are omitted.</summary>
    public static IReadOnlyList<BundleItem> Collect(
        IgnoreList ignored = null,
        UpdateHistory history = null)
    {
        // Fixed order: log, connection trouble, then this PC. Update history, when given, always
        // comes last.
        var items = new List<BundleItem>
        {
            new("app-log", "Application log", AppLog.Tail(512 * 1024)),
            new("connection-and-downloads", Strings.Bundle_ConnectionProblems, AppLog.ConnectionAndDownloadTrouble(200)),
            new("this-pc", Strings.Bundle_ThisPc, Machine(ignored)),
        };

        if (history != null)
        {
            items.Add(new BundleItem("update-history", Strings.Bundle_UpdateHistory, History(history)));
        }

        // Whitespace-only text counts as empty, so a blank log tail or an empty history drops out
        // of the bundle.
        return items.Where(i => i.Text.Trim().Length > 0).ToList();
    }

    /// <summary>The two lines on the support page: which machine this is, in words.</summary>
    public static string MachineSummary()
    {
        // Shares the cached profile with Machine(), so the support page and the bundle describe
        // the same read.
        var profile = Profile();
        var parts = new[]
        {
            profile?.ProcessorName is { Length: > 0 } cpu ? cpu.Trim() : "unknown CPU",
            Bytes(profile?.RamSize) is { Length: > 0 } ram ? $"{ram} RAM" : "",
            $"Windows {OsVersion.Major}.{OsVersion.Minor}.{OsVersion.Build} {OsVersion.Architecture}",
        };
        // Empty parts are dropped so a missing RAM figure leaves no doubled separator, e.g. "Intel
        // ... · Windows 10.0.22631 x64".
        return string.Join(" · ", parts.Where(s => s.Length > 0));
    }

    /// <summary>
    /// Reads a value, or writes "unknown" rather than throwing.
    /// </summary>
    private static string Guarded(Func<string> read)
    {
        try
        {
            // An empty string is treated the same as a failure, so callers can test for "unknown"
            // alone.
            return read() is { Length: > 0 } s ? s : "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    private static string Machine(IgnoreList ignored)
    {
        var sb = new StringBuilder();
        sb.AppendLine("== app ==");
        sb.AppendLine($"version      : {AppLog.Version}");
        sb.AppendLine($"signed       : {(IsSigned() ? "yes" : "no")}");
        sb.AppendLine($"install path : {Environment.ProcessPath}");
        sb.AppendLine($"signed in as : {AccountStore.Load()?.Email ?? "(not signed in)"}");

        // The stable identifier, and the dmx17 identifier when the two differ.
        var stableId = Guarded(() => MachineIdentity.StableComputerId);
        sb.AppendLine($"computer id  : {stableId}");
        var id = Guarded(() => MachineIdentity.ComputerId);
        // The dmx17 line is written only when it adds something: it must be readable and differ
        // from the stable id.
        if (id is { Length: > 0 } && id != "unknown" && id != stableId)
        {
            sb.AppendLine($"dmx17 id     : {id}");
        }
        sb.AppendLine();

        sb.AppendLine("== windows ==");
        sb.AppendLine($"version      : {OsVersion.Major}.{OsVersion.Minor}.{OsVersion.Build}");
        sb.AppendLine($"architecture : {OsVersion.Architecture}");
        sb.AppendLine($"locale       : {System.Globalization.CultureInfo.CurrentCulture.Name} / UI {System.Globalization.CultureInfo.CurrentUICulture.Name}");
        sb.AppendLine($"local time   : {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine();

        var profile = Profile();
        if (profile != null)
        {
            sb.AppendLine("== hardware ==");
            // ProcessorName is trimmed without a null check, so a profile with a null name throws
            // here.
            sb.AppendLine($"processor    : {profile.ProcessorName.Trim()} ({profile.ProcessorCount} logical)");
            sb.AppendLine($"ram          : {Bytes(profile.RamSize)}");
            sb.AppendLine($"video ram    : {Bytes(profile.VideoRamReal)}");
            sb.AppendLine();
        }

        var settings = AppSettings.Load();
        sb.AppendLine("== settings ==");
        sb.AppendLine($"auto check   : {settings.AutoCheckEnabled}");
        // The colon is escaped because in a TimeSpan format string it is not a separator by
        // itself.
        sb.AppendLine($"check time   : {settings.CheckTime:hh\\:mm}");
        // The "u" format under the invariant culture gives a sortable UTC stamp that reads the
        // same whatever the user's locale.
        sb.AppendLine($"last check   : {settings.LastCheckUtc?.ToString("u", System.Globalization.CultureInfo.InvariantCulture) ?? "never"}");
        sb.AppendLine($"notify always: {settings.NotifyWhenNothingFound}");
        sb.AppendLine($"start w/ win : {AppSettings.StartsWithWindows}");
        sb.AppendLine();

        // With no list passed, a fresh IgnoreList is read, so the section still reflects what is
        // stored.
        var entries = (ignored ?? new IgnoreList()).All();
        sb.AppendLine($"== ignored ({entries.Count}) ==");
        foreach (var e in entries)
        {
            sb.AppendLine(e.IsWholeDevice
                ? $"device  {e.DisplayName}"
                : $"version {e.DisplayName} {e.Version}");
        }
        sb.AppendLine();

        sb.Append(DeviceProblemsSection(LastScan()));

        return sb.ToString();
    }

    /// <summary>
    /// The last scan on file for this computer, or null. Never throws.
    /// </summary>
    private static ScanSnapshot LastScan()
    {
        try
        {
            // TimeSpan.MaxValue as the age limit means any snapshot on file is accepted, however
            // old.
            return ScanSnapshot.Load(MachineIdentity.StableComputerId, TimeSpan.MaxValue);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The support-bundle device-problems section: header stamped with the snapshot's date, then
    /// <see cref="DeviceProblems.Lines"/>. No snapshot → an in-place notice.
    /// </summary>
    internal static string DeviceProblemsSection(ScanSnapshot snapshot)
    {
        var section = new StringBuilder();
        if (snapshot == null)
        {
            section.AppendLine("== device problems ==");
            section.AppendLine("(no scan on file)");
            return section.ToString();
        }

        var lines = DeviceProblems.Lines(snapshot.Devices);
        // The header counts problem devices from Of(), which need not match the number of lines
        // Lines() prints.
        var problems = DeviceProblems.Of(snapshot.Devices).Count;
        section.AppendLine($"== device problems ({problems}) — from the scan of {snapshot.TakenUtc:yyyy-MM-dd HH:mm} UTC ==");
        foreach (var line in lines)
        {
            section.AppendLine(line);
        }
        return section.ToString();
    }

    private static string History(UpdateHistory history)
    {
        var sb = new StringBuilder();
        // Bounded like the log: take the newest, which are what a support reply is about.
        foreach (var entry in history.Entries.Take(200))
        {
            sb.AppendLine($"{entry.FirstSeenUtc:yyyy-MM-dd HH:mm} {entry.Outcome,-10} {entry.DeviceName} {entry.InstalledVersion} -> {entry.AvailableVersion}"
                + (entry.Detail.Length > 0 ? $"  [{entry.Detail}]" : ""));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A positive number is scaled to KB, MB or GB with one optional decimal, so 8589934592 gives
    /// "8 GB". Anything unparsable or not positive is returned as is, and null becomes "".
    /// </summary>
    private static string Bytes(string raw) =>
        long.TryParse(raw, out var n) && n > 0
            ? n switch
            {
                >= 1024L * 1024 * 1024 => $"{n / 1024d / 1024 / 1024:0.#} GB",
                >= 1024L * 1024 => $"{n / 1024d / 1024:0.#} MB",
                _ => $"{n / 1024d:0.#} KB",
            }
            : raw ?? "";

    /// <summary>The machine profile, read once. Null if the OS would not give it up.</summary>
    private static MachineProfile Profile()
    {
        // Not locked: two threads calling at once could both collect the profile.
        if (_profileTried)
        {
            return _profile;
        }

        // Set before the attempt so a failing or throwing read happens once, not on every call.
        _profileTried = true;
        try
        {
            _profile = new MachineProfile
            {
                WindowsVersion = OsVersion.VersionWithServerSuffix,
                WindowsArch = OsVersion.LegacyArchitecture,
                RealWindowsArch = OsVersion.Architecture,
                OsMajorVersion = OsVersion.Major,
                OsMinorVersion = OsVersion.Minor,
                BuildNumber = OsVersion.Build,
            };

            ComputerInfoCollector.Populate(_profile, WmiCollector.Collect());
        }
        catch (Exception ex)
        {
            AppLog.Warn(LogArea.Support, "could not read the machine profile: " + ex.Message);
            _profile = null;
        }

        return _profile;
    }

    /// <summary>
    /// Whether the running binary still carries its signature. A read failure is "no".
    /// </summary>
    private static bool IsSigned()
    {
        try
        {
            var path = Environment.ProcessPath;
            // CreateFromSignedFile reads an embedded Authenticode certificate. It does not check
            // that the signature is valid or trusted, and a file with no signature throws, which
            // is caught below as "no".
            return path is { Length: > 0 } && X509Certificate.CreateFromSignedFile(path) != null;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
