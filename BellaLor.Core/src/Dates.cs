using System.Globalization;

namespace BellaLor.Core;

/// <summary>Dates as the user reads them.</summary>
public static class Dates
{
    /// <summary>A date as it stands inside a sentence: the long date of the user's culture, no time of day.</summary>
    public static string InSentence(this DateTime date) => date.ToString("D", CultureInfo.CurrentCulture);
}
