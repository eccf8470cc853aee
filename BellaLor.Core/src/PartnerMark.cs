using BellaLor.Elevation;
using BellaLor.Protocol;
using Microsoft.Win32;

namespace BellaLor.Core;

/// <summary>Gives the machine a partner's mark. Writes HKLM, so it always goes through the broker helper;
/// when that is not running, the mark waits in the current user's pending value and is written on a later retry.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class PartnerMark
{
    private const string OwnKey = @"SOFTWARE\SolleTro\BellaLorNet";
    private const string PendingValue = "PendingAffiliate";

    /// <summary>The broker that carries the write.</summary>
    public static ElevatedBroker? Broker { get; set; }

    /// <summary>Gives this PC the mark <paramref name="affiliate"/> unless it already carries it, and logs the change.
    /// <paramref name="because"/> tells the log why the write is wanted. With <paramref name="quietly"/> and no running
    /// broker the mark is only remembered as pending.</summary>
    public static async Task<MarkOutcome> ApplyAsync(string? affiliate, CancellationToken ct = default, string because = "a code was redeemed", bool quietly = false)
    {
        var mark = affiliate?.Trim();
        if (string.IsNullOrEmpty(mark))
            return MarkOutcome.Nothing;

        var current = MachineIdentity.Mark;
        // The compare ignores case, so "Abc" counts as already present when the machine has "ABC",
        // and nothing is written.
        if (string.Equals(current, mark, StringComparison.OrdinalIgnoreCase))
        {
            // Already marked: nothing is written.
            if (!quietly) AppLog.Info(LogArea.Account, $"this PC already carries the mark {mark}; nothing to write");
            return MarkOutcome.AlreadyThere;
        }

        // A quiet pass with no running broker goes straight to the pending value.
        if (quietly && !(Broker is { IsRunning: true }))
        {
            // If the same mark is already pending, nothing is logged or rewritten, so repeated
            // quiet passes do not flood the log.
            if (!string.Equals(Pending(), mark, StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Info(LogArea.Account, $"this PC should be marked {mark} (is {current ?? "unmarked"}) - {because}; it will be written the next time the helper runs");
                Remember(mark);
            }
            return MarkOutcome.Pending;
        }

        var outcome = await WriteAsync(mark, ct).ConfigureAwait(false);
        switch (outcome)
        {
            case MarkOutcome.Written:
                AppLog.Info(LogArea.Account, $"this PC is now marked {mark} (was {current ?? "unmarked"}) - {because}");
                // The pending value is cleared only after a confirmed write.
                Forget();
                break;
            case MarkOutcome.Pending:
                AppLog.Warn(LogArea.Account, $"the mark {mark} could not be written now (the helper was not started); it will be written the next time the helper runs");
                Remember(mark);
                break;
            case MarkOutcome.Failed:
                AppLog.Warn(LogArea.Account, $"the mark {mark} could not be written; it will be retried");
                // A failure keeps the mark pending, so RetryPendingAsync tries again later.
                Remember(mark);
                break;
        }
        return outcome;
    }

    /// <summary>Writes a mark that could not be written earlier, once the broker is running. Nothing pending: nothing tried.</summary>
    public static async Task RetryPendingAsync(CancellationToken ct = default)
    {
        // With no running broker this returns at once, so it can be called freely at startup.
        if (Broker is not { IsRunning: true } || Pending() is not { } mark)
            return;
        // Already on the machine: the pending one has nothing left to say.
        if (string.Equals(MachineIdentity.Mark, mark, StringComparison.OrdinalIgnoreCase))
        {
            Forget();
            return;
        }
        // A failed retry leaves the pending value as it was for the next attempt.
        if (await WriteAsync(mark, ct).ConfigureAwait(false) is MarkOutcome.Written)
        {
            AppLog.Info(LogArea.Account, $"this PC is now marked {mark} - written on the retry");
            Forget();
        }
    }

    /// <summary>The mark waiting to be written, or null. Current user only.</summary>
    public static string? Pending()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(OwnKey);
            return key?.GetValue(PendingValue) is string mark && mark.Trim().Length > 0 ? mark.Trim() : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    /// <summary>One write through the broker; no broker means pending.</summary>
    private static async Task<MarkOutcome> WriteAsync(string mark, CancellationToken ct)
    {
        // A null broker is treated like one that is not running: the caller records the mark as
        // pending.
        if (Broker is null)
            return MarkOutcome.Pending;
        var response = await Broker.SendAsync(new BrokerRequest { Verb = BrokerVerb.SetAffiliate, Affiliate = mark }, ct).ConfigureAwait(false);
        if (response.Status is BrokerStatus.Ok) return MarkOutcome.Written;
        // NotRun means the helper never ran, so the write can be retried; any other status counts
        // as a failure and is logged.
        if (response.Status is BrokerStatus.NotRun) return MarkOutcome.Pending;
        AppLog.Warn(LogArea.Account, $"the helper did not write the mark: {response.Message}");
        return MarkOutcome.Failed;
    }

    private static void Remember(string mark)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(OwnKey);
            key?.SetValue(PendingValue, mark, RegistryValueKind.String);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            AppLog.Warn(LogArea.Account, $"the pending mark could not be remembered: {e.Message}");
        }
    }

    /// <summary>Test seam: clears the current user's pending mark the way the real writes do.</summary>
    internal static void ForgetForTests() => Forget();

    private static void Forget()
    {
        try
        {
            // The key is only opened, not created: with nothing pending there is nothing to clear.
            using var key = Registry.CurrentUser.OpenSubKey(OwnKey, writable: true);
            key?.DeleteValue(PendingValue, throwOnMissingValue: false);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }
}
