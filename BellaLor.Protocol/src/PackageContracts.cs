/*
 * Result enums for fetching a package, for the status a download request reports, and for
 * reverting a device to its previous driver.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLor.Protocol;

public enum PackageDownloadResult
{
    Ok,
    NotFound,
    NotPermitted,
    Stalled,
    ChecksumMismatch,
    NotEnoughRoom,
    NetworkError,
}

public enum DownloadStatus
{
    Ok,
    Error,
    NotPro,
    LimitReached,
    FileMissing,
    BadParameters,
    Unknown,
    NetworkError,
}

public enum RevertResult
{
    WentBack,
    Failed,
    PreviousDriverGone,
    DeviceMovedOn,
}
