namespace BellaLor.Protocol;

/// <summary>
/// Versions that look wrong until you know which vendor wrote them.
/// </summary>
public static class VendorVersionRules
{
    private const string Nvidia = "10DE";

    public static string Normalise(string version, string vendorId, string deviceClass)
    {
        // A null version is treated as empty, and a blank one returns "" untouched.
        string trimmed = (version ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return "";
        }
        // This applies only when the vendor is "10DE" and the class is "DISPLAY", both trimmed and
        // case-insensitive. Every other device gets the date check instead.
        if (!IsNvidiaDisplay(vendorId, deviceClass))
        {
            return UnfoldDateEncodedVersion(trimmed);
        }
        return DemoteOldNvidiaScheme(trimmed);
    }

    private static bool IsNvidiaDisplay(string? vendorId, string? deviceClass)
    {
        if (!string.Equals(vendorId?.Trim(), Nvidia, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return string.Equals(deviceClass?.Trim(), "DISPLAY", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A last group of three digits or fewer marks the old scheme. Prefix a "0." so it sorts
    /// below the rest.
    /// </summary>
    private static string DemoteOldNvidiaScheme(string version)
    {
        string[] parts = version.Split('.');
        if (parts[parts.Length - 1].Length > 3)
        {
            return version;
        }
        return "0." + version;
    }

    /// <summary>
    /// A four-part version whose last group is a year from 2000 to 2009 and whose third group
    /// holds a month and day is reordered so the date leads.
    /// </summary>
    private static string UnfoldDateEncodedVersion(string version)
    {
        string[] parts = version.Split('.');
        if (parts.Length != 4)
        {
            return version;
        }
        // Only years 2000 to 2009 qualify. A last group of 2010 or non-numeric text leaves the
        // version as it is.
        if (!int.TryParse(parts[3], out int year) || year < 2000 || year >= 2010)
        {
            return version;
        }
        // A three-digit group is read as a one-digit month, so "512" becomes "0512", May 12.
        string tail = parts[2].Length == 3 ? "0" + parts[2] : parts[2];
        if (tail.Length != 4
            || !int.TryParse(tail.Substring(0, 2), out int month)
            || !int.TryParse(tail.Substring(2, tail.Length - 2), out int day))
        {
            return version;
        }
        // The day is not checked against the month, so "0231" passes.
        if (month < 1 || month > 12 || day < 1 || day > 31)
        {
            return version;
        }
        // For example, "1.2.512.2007" becomes "2007.0512.1.2".
        return $"{parts[3]}.{tail}.{parts[0]}.{parts[1]}";
    }
}

public static class WindowsBuildDates
{
    /// <summary>The date carried by drivers that ship in the box.</summary>
    public static readonly DateTime InBoxPlaceholder = new DateTime(2006, 6, 21);

    /// <summary>
    /// This stays null until Replace gets a non-empty list. From then on ForBuild uses it instead
    /// of Releases.
    /// </summary>
    private static (int Build, DateTime Date)[]? _overrides;

    /// <summary>
    /// First day each build of desktop Windows was released. Client/desktop editions only.
    /// </summary>
    private static readonly (int Build, DateTime Date)[] Releases =
    {
        (6000,  new DateTime(2007, 1, 1)),   // Vista RTM
        (6002,  new DateTime(2009, 5, 1)),   // SP2
        (7600,  new DateTime(2009, 10, 1)),  // 7 RTM
        (7601,  new DateTime(2011, 2, 1)),   // 7 SP1
        (9200,  new DateTime(2012, 10, 1)),  // 8 RTM
        (9600,  new DateTime(2013, 10, 1)),  // 8.1
        (10240, new DateTime(2015, 7, 1)),   // 10 TH1
        (10586, new DateTime(2015, 11, 1)),  // TH2
        (14393, new DateTime(2016, 8, 1)),   // 1607
        (15063, new DateTime(2017, 4, 1)),   // 1703
        (16299, new DateTime(2017, 10, 1)),  // 1709
        (17134, new DateTime(2018, 4, 1)),   // 1803
        (17763, new DateTime(2018, 11, 1)),  // 1809
        (18362, new DateTime(2019, 5, 1)),   // 1903
        (18363, new DateTime(2019, 11, 1)),  // 1909
        (19041, new DateTime(2020, 5, 1)),   // 2004
        (19042, new DateTime(2020, 10, 1)),  // 20H2
        (19043, new DateTime(2021, 5, 1)),   // 21H1
        (19044, new DateTime(2021, 11, 1)),  // 21H2
        (19045, new DateTime(2022, 10, 1)),  // 22H2
        (22000, new DateTime(2021, 10, 1)),  // 11 RTM
        (22621, new DateTime(2022, 9, 1)),   // 22H2
        (22631, new DateTime(2023, 10, 1)),  // 23H2
        (26100, new DateTime(2024, 10, 1)),  // 24H2
        (26200, new DateTime(2025, 10, 1)),  // 25H2
    };

    /// <summary>
    /// Uses the given releases instead of the built-in list. Entries without a positive build
    /// are dropped; an empty result leaves the current list in place.
    /// </summary>
    public static void Replace(IEnumerable<(int Build, DateTime Date)> releases)
    {
        (int Build, DateTime Date)[] ordered = releases
            .Where(r => r.Build > 0)
            .OrderBy(r => r.Build)
            .ToArray();
        // An empty input keeps whichever list is current, so a replaced list cannot be reset this
        // way.
        if (ordered.Length != 0)
        {
            _overrides = ordered;
        }
    }

    /// <summary>
    /// The latest release date among the releases on or below this build; MinValue when there is none.
    /// </summary>
    public static DateTime ForBuild(int build)
    {
        if (build <= 0)
        {
            return DateTime.MinValue;
        }
        (int Build, DateTime Date)[] releases = _overrides ?? Releases;
        DateTime result = DateTime.MinValue;
        // This keeps the latest date, not the nearest build, and dates do not rise with build.
        // ForBuild(22000) returns 2022-10-01 from 19045, not 2021-10-01.
        foreach ((int releaseBuild, DateTime date) in releases)
        {
            if (releaseBuild <= build && date > result)
            {
                result = date;
            }
        }
        if (result == DateTime.MinValue && build > releases[releases.Length - 1].Build)
        {
            return releases[releases.Length - 1].Date;
        }
        // A build below the first entry, such as 5000, returns MinValue.
        return result;
    }

    public static bool IsPlaceholderDate(DateTime? date)
    {
        // Only the date part is compared, so any time of day on 2006-06-21 still matches.
        return date.HasValue && date.Value.Date == InBoxPlaceholder;
    }
}
