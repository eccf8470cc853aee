using System.Globalization;

namespace BellaLor.Protocol;

/// <summary>
/// Ordering of driver versions.
///
/// Dotted numbers are compared as plain integers, never as strings, so
/// 6.0.6000.9999 is older than 6.0.6000.10000 even though it sorts after it
/// as text.
/// </summary>
public static class DriverVersionComparer
{
	/// <summary>
	/// How far an offer may predate the installed in-box driver's date and
	/// still count as an upgrade.
	/// </summary>
	private const int InBoxToleranceDays = 365;

	/// <summary>
	/// Negative when left is older, zero when equal, positive when newer.
	/// Only the first four components count; each is read by its leading
	/// digits, and missing or non-numeric components count as zero.
	/// </summary>
	public static int Compare(string left, string right)
	{
		// Both versions always parse to four components, so the loop never goes out of range.
		var a = Parse(left);
		var b = Parse(right);

		for (int i = 0; i < 4; i++)
		{
			int cmp = a[i].CompareTo(b[i]);
			if (cmp != 0) return cmp;
		}
		return 0;
	}

	internal static long[] Parse(string version)
	{
		var parts = new long[4];
		if (string.IsNullOrWhiteSpace(version)) return parts;

		// RemoveEmptyEntries makes "1..2" read as 1.2, not 1.0.2.
		var segments = version.Split('.', StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < 4 && i < segments.Length; i++)
		{
			// A segment like "0a36fea8d2208a8ac" counts by its leading digits.
			var digits = new string(segments[i].TakeWhile(char.IsDigit).ToArray());
			// NumberStyles.None rejects signs; a digit run too long for a long fails TryParse and
			// counts as zero.
			if (digits.Length > 0 && long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out long value))
				parts[i] = value;
		}
		return parts;
	}

	/// <summary>
	/// Whether the offered driver is better than the installed one: it must
	/// not be older by date or by version, and must be newer by at least one.
	/// </summary>
	public static bool IsUpgrade(string installedVersion, string installedDate,
		string offeredVersion, string offeredDate)
	{
		// Not in-box means versions and dates decide; osBuild is then unused.
		return IsUpgrade(installedVersion, installedDate, offeredVersion, offeredDate,
			installedIsInBox: false, osBuild: 0);
	}

	/// <summary>
	/// When the installed driver is in-box, or carries a placeholder date, the
	/// versions are not compared. The offer must then be newer than the build
	/// date of the running Windows, and, when the installed date is usable,
	/// no more than 365 days older than it.
	///
	/// Otherwise the dates and versions decide as in the shorter overload.
	/// </summary>
	public static bool IsUpgrade(string installedVersion, string installedDate,
		string offeredVersion, string offeredDate, bool installedIsInBox, int osBuild)
	{
		// Dates in an unsupported format become null, which the rules below treat as unusable.
		var installedValue = ParseDate(installedDate);
		var offeredValue = ParseDate(offeredDate);

		if (installedIsInBox || WindowsBuildDates.IsPlaceholderDate(installedValue))
		{
			var windowsReleased = WindowsBuildDates.ForBuild(osBuild);
			// An unknown build date or an unreadable offered date gives no upgrade.
			if (windowsReleased == DateTime.MinValue || offeredValue == null)
				return false;

			if (offeredValue <= windowsReleased)
				return false;

			// A registered date that is really the placeholder, or no date at
			// all, cannot be weighed against: any usable offer is an upgrade.
			if (WindowsBuildDates.IsPlaceholderDate(installedValue) || installedValue == null)
				return true;

			// Example: installed in-box date 2021-06-01 accepts offers dated 2020-06-01 or later,
			// provided they also postdate the Windows build.
			return offeredValue >= installedValue.Value.AddDays(-InBoxToleranceDays);
		}

		// A date that cannot be weighed counts as equal, leaving the decision to the version
		// alone.
		int dateCmp = PlaceholderDates.InstalledDateCanBeWeighed(installedValue) && offeredValue != null
			? offeredValue.Value.CompareTo(installedValue.Value)
			: 0;
		int versionCmp = Compare(offeredVersion, installedVersion);

		// Never downgrade: an older offer is not better.
		if (dateCmp < 0 || versionCmp < 0) return false;

		// Otherwise any improvement counts.
		return dateCmp > 0 || versionCmp > 0;
	}

	/// <summary>
	/// Compares two versions after normalising each for the vendor and device
	/// class.
	/// </summary>
	public static int Compare(string a, string b, string? vendorId, string? deviceClass)
	{
		return Compare(
			VendorVersionRules.Normalise(a, vendorId, deviceClass),
			VendorVersionRules.Normalise(b, vendorId, deviceClass));
	}

	internal static DateTime? ParseDate(string? value)
	{
		// Parsing is exact and invariant; "2021-6-1" does not match and yields null.
		return DateTime.TryParseExact(value, new[] { "yyyy-MM-dd", "MM/dd/yyyy", "dd.MM.yyyy" },
			CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
	}
}
