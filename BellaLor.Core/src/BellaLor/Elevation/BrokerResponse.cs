/*
 * Holds one broker reply: a status, optional restore-point and protection data, a message, and
 * error details; unset lists and message strings default to empty rather than null.
 */
using System;
using System.Collections.Generic;
using BellaLor.Protocol;

namespace BellaLor.Elevation;

/// <summary>
/// The answer to one request, as it comes back on the pipe.
/// </summary>
public sealed record BrokerResponse
{
    public BrokerStatus Status { get; init; }

    public IReadOnlyList<SystemRestorePoint> RestorePoints { get; init; } = Array.Empty<SystemRestorePoint>();
    public SystemProtection Protection { get; init; }

    public string Message { get; init; } = "";
    public string MessageKey { get; init; } = "";
    public IReadOnlyList<string> MessageArgs { get; init; } = Array.Empty<string>();

    /// <summary>
    /// These stay null when the reply carries no error code, INF name or detail.
    /// </summary>
    public int? ErrorCode { get; init; }
    public string? InfName { get; init; }
    public string? Detail { get; init; }
    public bool RebootRequired { get; init; }

    public string? FoundVersion { get; init; }
}
