/*
 * Turns an updater snapshot and an optional request time into one update-line status, checking
 * freshness first and then the snapshot fields in priority order.
 */
namespace BellaLor.Updating;

public static class UpdateLine
{
    public static UpdateLineState Decide(UpdaterSnapshot? updater, DateTime? requestedUtc, DateTime nowUtc, TimeSpan patience)
    {
        bool fresh = updater is not null && requestedUtc is { } requested ? updater.AtUtc >= requested : updater is not null;
        // A snapshot older than the request doesn't count as an answer; with a patience of 30s, a
        // request 10s ago gives Checking, and one 40s ago gives NoAnswer.
        if (requestedUtc is { } req && !fresh)
            return nowUtc - req < patience ? UpdateLineState.Checking : UpdateLineState.NoAnswer;
        if (updater is null) return UpdateLineState.Idle;

        if (!string.IsNullOrEmpty(updater.StagedVersion)) return UpdateLineState.Ready;
        if (updater.ConsecutiveFailures > 0) return UpdateLineState.CouldNotDownload;
        if (updater.Doing.Contains("download", StringComparison.OrdinalIgnoreCase))
            return UpdateLineState.Downloading;
        // A fresh answer with nothing staged, failing or downloading means UpToDate.
        return requestedUtc is not null ? UpdateLineState.UpToDate : UpdateLineState.Idle;
    }
}
