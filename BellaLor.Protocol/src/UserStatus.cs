namespace BellaLor.Protocol;

/// <summary>
/// The user record inside a device query reply: whether the *user* (not the device) is a
/// current Pro subscriber, their account name, and when that subscription runs.
/// </summary>
/// <remarks>
/// <c>PRO-START</c> and <c>PRO-END</c> are <c>yyyy-MM-dd</c> dates; <c>DATA-NOW</c> is the
/// server's clock as Unix seconds. Any of them that is missing or unreadable stays null.
/// </remarks>
public sealed record UserStatus {
    /// <summary>"IDU"; -1 when not set.</summary>
    public long UserId { get; init; } = -1;

    /// <summary>"USER_REG": the account name; empty when not set.</summary>
    public string UserName { get; init; } = "";

    /// <summary>"IS_PRO" = Y.</summary>
    public bool IsPro { get; init; }

    /// <summary>"LICENSE_REF"; empty when not set.</summary>
    public string LicenseRef { get; init; } = "";

    /// <summary>"RNEW" = Y.</summary>
    public bool RenewLicense { get; init; }

    /// <summary>"PRO-START" as a date; null when absent or unreadable.</summary>
    public System.DateTime? ProStart { get; init; }

    /// <summary>"PRO-END" as a date; null when absent or unreadable.</summary>
    public System.DateTime? ProEnd { get; init; }

    /// <summary>
    /// "DATA-NOW" as the server's own Unix-seconds reading, in UTC; null when absent or
    /// unreadable.
    /// </summary>
    public System.DateTime? ServerTimeUtc { get; init; }

    /// <summary>
    /// Reads one device query reply body: the user record, or null when the body carries no
    /// numeric "IDU".
    /// </summary>
    public static UserStatus? TryParse(string body)
    {
        // TagReader yields an empty string for an absent tag, which fails this parse, so a body
        // with no numeric user id gives null rather than a record with UserId -1.
        if (!long.TryParse(TagReader.ReadFrom(body, "IDU"), out var userId))
        {
            return null;
        }

        // Every later field tolerates a missing tag: strings stay empty, flags read false unless
        // the value is Y in any case, and dates or the server clock stay null.
        var userStatus = new UserStatus
        {
            UserId = userId,
            UserName = TagReader.ReadFrom(body, "USER_REG"),
            IsPro = TagReader.ReadFrom(body, "IS_PRO").Equals("Y", System.StringComparison.OrdinalIgnoreCase),
            LicenseRef = TagReader.ReadFrom(body, "LICENSE_REF"),
            RenewLicense = TagReader.ReadFrom(body, "RNEW").Equals("Y", System.StringComparison.OrdinalIgnoreCase),
            ProStart = ParseDate(TagReader.ReadFrom(body, "PRO-START")),
            ProEnd = ParseDate(TagReader.ReadFrom(body, "PRO-END")),
            ServerTimeUtc =
                long.TryParse(TagReader.ReadFrom(body, "DATA-NOW"), out var dataNow)
                    ? System.DateTimeOffset.FromUnixTimeSeconds(dataNow).UtcDateTime
                    : null,
        };

        return userStatus;
    }

    /// <summary>
    /// Exact invariant-culture parsing, so "2024-3-5" or a local-format date is refused and becomes
    /// null instead of being read under the machine's culture; the result has Kind Unspecified.
    /// </summary>
    private static System.DateTime? ParseDate(string value) =>
        System.DateTime.TryParseExact(
                value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var result)
            ? result
            : null;

}
