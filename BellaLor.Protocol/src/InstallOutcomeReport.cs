/*
 * Holds one driver install's outcome as an init-only record; non-nullable strings default to
 * empty, and nullable fields stay null when unknown.
 */
namespace BellaLor.Protocol;

/// <summary>
/// One finished driver install, as posted to the install-outcome endpoint.
/// </summary>
public sealed record InstallOutcomeReport
{
    /// <summary>
    /// Must be positive, or ReportAsync returns false without sending.
    /// </summary>
    public long PackageId { get; init; }

    public int Result { get; init; }

    /// <summary>
    /// ReportAsync also refuses an empty or whitespace-only value, so the default alone is never
    /// posted.
    /// </summary>
    public string Hwid { get; init; } = "";

    public string? ComputerId { get; init; }

    public int? ErrorCode { get; init; }

    public int OsBuild { get; init; }

    public int OsMajor { get; init; }

    public int OsMinor { get; init; }

    public string Architecture { get; init; } = "";

    public string? ClientVersion { get; init; }

    public string? InstalledVersion { get; init; }

    public string? InstalledDate { get; init; }

    public string? OfferedVersion { get; init; }

    public string? OfferedDate { get; init; }

    public string? DeviceClass { get; init; }

    public string? InstalledMatchingId { get; init; }

    public int? MatchedIdRank { get; init; }

    public string? FoundVersion { get; init; }

    public bool? NoDriverBefore { get; init; }
}
