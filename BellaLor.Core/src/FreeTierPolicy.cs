namespace BellaLor.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

/// <summary>
/// The outcome of a free-tier install check: the verdict, the installs counted in
/// each window and the limits they were judged against.
/// </summary>
public sealed record FreeTierDecision(
    FreeTierVerdict Verdict,
    int UsedToday,
    int UsedThisMonth,
    int PerDay,
    int PerMonth
)
{
    /// <summary>
    /// The caller may install.
    /// </summary>
    public bool Allowed => Verdict is FreeTierVerdict.Allowed;

    /// <summary>
    /// The message shown on a refusal; empty exactly when <see cref="Allowed"/> is true.
    /// </summary>
    public string Message => Verdict switch
    {
        FreeTierVerdict.DayUsedUp => string.Format(Strings.FreeTier_DayUsedUp, Plural(PerDay)),
        FreeTierVerdict.MonthUsedUp => string.Format(Strings.FreeTier_MonthUsedUp, Plural(PerMonth)),
        FreeTierVerdict.NoneAllowed => Strings.FreeTier_NoneAllowed,
        _ => "",
    };

    /// <summary>
    /// Picks the singular wording for a limit of exactly one and the counted wording otherwise, so
    /// a refusal reads "1 driver" rather than "1 drivers".
    /// </summary>
    private static string Plural(int count)
    {
        return count == 1 ? Strings.FreeTier_OneDriver : string.Format(Strings.FreeTier_Drivers, count);
    }
}

/// <summary>
/// The free edition's per-day and per-month install allowance, counted from the app's
/// own update history.
/// </summary>
/// <remarks>
/// The limits may be overridden from per-user <c>HKCU\SOFTWARE\Innovative
/// Solutions\BellaLorNet\Settings</c>, which is read only in a debug build
/// (<see cref="DebugFlag"/>).
/// </remarks>
[SupportedOSPlatform("windows")]
[SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Targets Windows.")]
public sealed class FreeTierLimit
{
    // Rolling windows: 24 h for the day, 31 d for the month.
    private static readonly TimeSpan DayWindow = TimeSpan.FromHours(24);
    /// <summary>
    /// The month window is a fixed 31 days back from now, not the calendar month. An install 30
    /// days ago still counts, and one 32 days ago does not.
    /// </summary>
    private static readonly TimeSpan MonthWindow = TimeSpan.FromDays(31);

    /// <summary>
    /// The default per-day allowance.
    /// </summary>
    public const int DefaultPerDay = 2;

    /// <summary>
    /// The default per-month allowance.
    /// </summary>
    public const int DefaultPerMonth = 10;

    // Per-user override values, read in a debug build only.
    private const string KeyPath = @"SOFTWARE\Innovative Solutions\BellaLorNet\Settings";
    /// <summary>
    /// These two names are read only through ReadOverride, so in a release build they have no
    /// effect.
    /// </summary>
    private const string PerDayName = "dpd";
    private const string PerMonthName = "dpm";

    private readonly int _perDay;
    private readonly int _perMonth;

    /// <summary>
    /// Initializes a new instance of the <see cref="FreeTierLimit"/> class.
    /// </summary>
    /// <param name="perDay">The per-day limit, or <see langword="null" /> to read the override in a debug build, falling back to the tier's own allowance (<see cref="AppPolicy.FreeInstallsPerDay"/>).</param>
    /// <param name="perMonth">The per-month limit, or <see langword="null" /> to read the override in a debug build, falling back to the tier's own allowance (<see cref="AppPolicy.FreeInstallsPerMonth"/>).</param>
    public FreeTierLimit(int? perDay = null, int? perMonth = null)
    {
        // An explicit argument wins, even zero or a negative value. Otherwise a debug override is
        // used, and after that the tier policy.
        _perDay = perDay ?? (ReadOverride(PerDayName) ?? AppPolicy.Current.FreeInstallsPerDay);
        _perMonth = perMonth ?? (ReadOverride(PerMonthName) ?? AppPolicy.Current.FreeInstallsPerMonth);
    }

    /// <summary>
    /// Gets the per-day allowance.
    /// </summary>
    public int PerDay => _perDay;

    /// <summary>
    /// Gets the per-month allowance.
    /// </summary>
    public int PerMonth => _perMonth;

    /// <summary>
    /// May the caller install now? Reads the install times (successful applies only) out
    /// of <paramref name="history" /> and defers to <see cref="Check(IEnumerable{DateTime}, bool, DateTime?)" />.
    /// </summary>
    public FreeTierDecision Check(UpdateHistory history, bool isPro, DateTime? nowUtc = null) =>
        this.Check(InstallTimes(history), isPro, nowUtc);

    /// <summary>
    /// The times that count against the cap: successful applies only. A row that
    /// installed nothing takes no slot.
    /// </summary>
    /// <param name="history">The update history.</param>
    public static IEnumerable<DateTime> InstallTimes(UpdateHistory history) =>
        from entry in history.Entries
        where entry.Outcome is UpdateOutcome.Installed
        select entry.ChangedUtc;

    /// <summary>
    /// May the caller install now, given the install times and the tier?
    /// </summary>
    /// <param name="installsUtc">Install times, in UTC.</param>
    /// <param name="isPro">Whether the caller has a valid Pro licence (nothing counts against one).</param>
    /// <param name="nowUtc">The moment being judged, or <see langword="null" /> for now.</param>
    public FreeTierDecision Check(IEnumerable<DateTime> installsUtc, bool isPro, DateTime? nowUtc = null)
    {
        // Every window is measured from this single instant, so a test can pass a fixed moment and
        // get a repeatable count.
        var now = nowUtc ?? DateTime.UtcNow;
        if (isPro)
        {
            // Pro callers skip counting altogether, so the used counts come back as zero whatever
            // the history holds.
            return new FreeTierDecision(FreeTierVerdict.Allowed, 0, 0, this._perDay, this._perMonth);
        }

        var usedToday = 0;
        var usedThisMonth = 0;
        // The history is walked once and feeds both windows. Anything inside the day window is
        // also inside the month window, so usedToday never exceeds usedThisMonth.
        foreach (var at in installsUtc)
        {
            // The comparison is strict, so an install exactly 31 days old has just dropped out.
            // Future-dated times count in both windows.
            if (at > now - MonthWindow)
            {
                usedThisMonth++;
            }

            if (at > now - DayWindow)
            {
                usedToday++;
            }
        }

        // A per-day limit of zero refuses outright, before either window is compared, so the
        // NoneAllowed message wins over the used-up ones.
        if (this._perDay == 0)
        {
            return new FreeTierDecision(FreeTierVerdict.NoneAllowed, usedToday, usedThisMonth, this._perDay, this._perMonth);
        }

        // The month is checked before the day; a negative limit means no limit.
        if (this._perMonth >= 0 && usedThisMonth >= this._perMonth)
        {
            // A per-month limit of zero with a non-zero day limit lands here, because
            // usedThisMonth >= 0 always holds. With limits 2 and 10 and eleven installs this
            // month, the verdict is MonthUsedUp even if none were today.
            return new FreeTierDecision(FreeTierVerdict.MonthUsedUp, usedToday, usedThisMonth, this._perDay, this._perMonth);
        }

        // A negative per-day limit skips this check, so only the month can refuse. With a limit of
        // 2, two installs in the last 24 hours refuse a third.
        if (this._perDay > 0 && usedToday >= this._perDay)
        {
            return new FreeTierDecision(FreeTierVerdict.DayUsedUp, usedToday, usedThisMonth, this._perDay, this._perMonth);
        }

        return new FreeTierDecision(FreeTierVerdict.Allowed, usedToday, usedThisMonth, this._perDay, this._perMonth);
    }

    /// <summary>
    /// Reads a per-user registry DWORD override, <see langword="null" /> when unset
    /// or not a number.
    /// </summary>
    /// <remarks>
    /// Only in a debug build (<see cref="DebugFlag" />): an end user must never be
    /// able to raise their own free-tier limit from a writable registry key, which
    /// would defeat the whole cap. In release the overrides are
    /// ignored (null).
    /// </remarks>
    internal static int? ReadOverride(string name)
    {
        // The debug check comes before any registry access, so a release build never opens the
        // key.
        if (!DebugFlag.IsSet)
        {
            return null;
        }

        try
        {
            // A missing key gives null, and the ?. then leaves the value null, which falls through
            // to the tier default.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            var raw = key?.GetValue(name);
            // A DWORD arrives as int. A string value is accepted when it parses as an integer, and
            // any other kind is ignored rather than throwing.
            var value = raw switch
            {
                int i => (int?)i,
                string text when int.TryParse(text, out var parsed) => (int?)parsed,
                _ => null,
            };
            return value;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
