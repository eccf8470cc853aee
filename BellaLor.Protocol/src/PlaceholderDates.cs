using System;

namespace BellaLor.Protocol;

/// <summary>
/// The two dates that arrive as "no date". The first is Intel's founding; the second is the
/// in-box placeholder. Comparison is by date alone.
/// </summary>
public static class PlaceholderDates
{
	public static readonly DateTime IntelFounding = new(1968, 7, 18);

	/// <summary>
	/// Only the date part is compared, so any time of day on either date still counts as a
	/// placeholder.
	/// </summary>
	public static bool IsPlaceholder(DateTime? date)
		=> date is { } d
			&& (d.Date == IntelFounding
			|| d.Date == WindowsBuildDates.InBoxPlaceholder);

	/// <summary>
	/// False when there is no installed date at all, or when it is a placeholder.
	/// </summary>
	public static bool InstalledDateCanBeWeighed(DateTime? installed)
		=> installed is not null && !IsPlaceholder(installed);
}
