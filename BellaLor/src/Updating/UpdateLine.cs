using System;

namespace BellaLor.Updating;

public static class UpdateLine
{
    /// <summary>
    /// Decides the update status to show from the updater's latest snapshot and
    /// the time a check was requested, if any.
    /// </summary>
    public static UpdateLineState Decide(
        UpdaterSnapshot? updater, DateTime? requestedUtc, DateTime nowUtc, TimeSpan patience)
    {
        // Only an answer written at or after the request counts as an answer to it.
        bool answered = updater is not null && (requestedUtc is null || updater.AtUtc >= requestedUtc.Value);
        if (requestedUtc is { } at && !answered)
        {
            // With patience 30 s, a request 20 s old gives Checking and one 40 s old gives
            // NoAnswer.
            return nowUtc - at < patience ? UpdateLineState.Checking : UpdateLineState.NoAnswer;
        }

        if (updater is null)
        {
            return UpdateLineState.Idle;
        }

        string staged = updater.StagedVersion ?? "";
        // An empty staged version counts as none staged.
        if (staged.Length > 0)
        {
            return UpdateLineState.Ready;
        }

        // Failures are tested before the activity text, so a failure count wins even while Doing
        // still mentions a download.
        if (updater.ConsecutiveFailures > 0)
        {
            return UpdateLineState.CouldNotDownload;
        }
        if (updater.Doing.Contains("download", StringComparison.OrdinalIgnoreCase))
        {
            return UpdateLineState.Downloading;
        }
        // A check that was asked for and answered with nothing to do means the product is current.
        return requestedUtc is null ? UpdateLineState.Idle : UpdateLineState.UpToDate;
    }
}
