namespace BellaLor.Core;

/// <summary>
/// The word standing in the top-right corner of the window, and the calm sentence behind it.
/// </summary>
/// <param name="Badge">the short word shown in its corner</param>
/// <param name="IsPro">whether the word is the Pro one - the caller picks the colour</param>
/// <param name="Explanation">the sentence that explains it</param>
public sealed record EntitlementBadge(string Badge, bool IsPro, string Explanation)
{
    /// <summary>
    /// Works out what the corner of the window is to say - pure, so it is testable without the window.
    /// </summary>
    /// <param name="isPro">whether Pro runs right now</param>
    /// <param name="proUntil">when the Pro time runs out - <c>null</c> for perpetual Pro and for Free</param>
    /// <param name="perDay">how many driver updates a free day holds</param>
    /// <param name="perMonth">how many driver updates a free month holds</param>
    public static EntitlementBadge Describe(bool isPro, DateTime? proUntil, int perDay, int perMonth)
    {
        if (!isPro)
        {
            // Only the daily count needs the singular form; the monthly count goes into the
            // sentence as a bare number.
            return new EntitlementBadge(Strings.Badge_Free, false, string.Format(Strings.Badge_FreeExplanation, Count(perDay), perMonth));
        }

        // A null end date on Pro means perpetual; a Free result has already returned, so its null
        // never reaches this point.
        if (proUntil is not { } until)
        {
            return new EntitlementBadge(Strings.Badge_Pro, true, Strings.Badge_ProPerpetual);
        }

        // The end date is taken as UTC and turned to local time before it is written out, so the
        // user reads it in their own time zone.
        return new EntitlementBadge(Strings.Badge_Pro, true, string.Format(Strings.Badge_ProUntil, Dates.InSentence(until.ToLocalTime())));
    }

    /// <summary>
    /// Exactly one gets its own wording; zero and every other count use the plural form.
    /// </summary>
    private static string Count(int howMany) => howMany == 1
        ? Strings.Badge_OneDriverUpdate
        : string.Format(Strings.Badge_DriverUpdates, howMany);
}
