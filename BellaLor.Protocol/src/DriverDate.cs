/*
 * Formats DateOnly and DateTime values, nullable or not, as yyyy-MM-dd with the invariant culture,
 * so the text is the same whatever the thread culture.
 */
using System.Globalization;

namespace BellaLor.Protocol;

/// <summary>
/// Date formatting at the driver-record boundary.
/// </summary>
public static class DriverDate
{
	public const string Format = "yyyy-MM-dd";

	/// <summary>
	/// A null date gives an empty string; otherwise the non-nullable overload formats it.
	/// </summary>
	public static string Iso(DateOnly? date) => date is { } d ? Iso(d) : "";

	public static string Iso(DateOnly date) => date.ToString(Format, CultureInfo.InvariantCulture);

	public static string Iso(DateTime? date) => date is { } d ? Iso(d) : "";

	/// <summary>
	/// The time of day is dropped, leaving only the date part.
	/// </summary>
	public static string Iso(DateTime date) => date.ToString(Format, CultureInfo.InvariantCulture);
}
