using BellaLor.Protocol;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace BellaLor.Core;

/// <summary>
/// Checks the installs that were waiting on a restart.
///
/// Runs on the first launch after a boot, after such an install. The question
/// is the one only a restart can answer: does this PC really have the new
/// driver, or is the old one still what's working?
/// </summary>
[SupportedOSPlatform("windows")]
public static class PostRestartReporter
{
    // Where the relaunch is left to come back from. RunOnce, not Run: it fires
    // once, so the check cannot chase its own tail.
    const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
    const string RunOnceValue = "BellaLorPostInstall";

    /// <summary>
    /// Reports every install from a restart that has already happened, and
    /// forgets the ones whose hardware is no longer on this PC.
    /// </summary>
    public static async Task<PostRestartSummary> RunAsync(HttpClient http, CancellationToken ct = default)
    {
        // Loads a fresh copy of the store, so records added by another process after this point
        // are not part of this run.
        var store = PendingInstallStore.Load();
        var due = store.Due();
        if (due.Count == 0)
            return new PostRestartSummary(0, 0);

        AppLog.Info(LogArea.Restart, $"{due.Count} install(s) awaiting a post-restart check");

        IReadOnlyList<ScannedDevice> devices;
        try
        {
            // The scan runs on the thread pool so that a slow scan does not block the caller;
            // cancellation is passed on and rethrown instead of being treated as a failed scan.
            devices = await Task.Run(() => new DeviceScanner().Scan(true), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without the devices there is nothing to compare, so keep the
            // records and let a later boot try again.
            AppLog.Error(LogArea.Restart, "could not scan devices for the post-restart check", ex);
            // Nothing is removed here, so every due record stays for the next run.
            return new PostRestartSummary(0, 0);
        }

        // The same hash twice is one device.
        var byHash = devices.GroupBy(d => d.Hmd5, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        int reported = 0, examined = 0;

        foreach (var pending in due)
        {
            ct.ThrowIfCancellationRequested();
            examined++;

            // Lookup uses the same case-insensitive hash comparison as the store, so a change in
            // case does not look like missing hardware.
            if (!byHash.TryGetValue(pending.Hmd5, out var device))
            {
                // The hardware is not on this PC any more, so there is nothing
                // to report and nothing left to check.
                AppLog.Info(LogArea.Restart, $"{pending.DeviceName}: no longer on this PC, so nothing to report");
                // Removing the record writes the file at once, so if this run stops part-way the
                // records already settled are not checked again.
                store.Remove(pending);
                continue;
            }

            var result = Classify(device, pending);
            // A problem code of zero is sent as null; the versions travel with the report so the
            // server can compare them.
            var reportedOk = await InstallReporter.ReportAsync(
                http, pending.PackageId, pending.Hwid, result,
                device.Problem == 0 ? null : (int?)device.Problem, ct,
                new InstallReporter.OfferedDriver(
                    NullIfBlank(pending.PreviousVersion), null, NullIfBlank(pending.ExpectedVersion),
                    null, null, null, null, pending.NoDriverBefore),
                device.DriverVersion).ConfigureAwait(false);

            if (reportedOk)
                reported++;

            // History is written whether or not the server accepted the report, and the record is
            // then removed either way, so a report the server refused is never retried.
            RecordLocally(pending, result);

            AppLog.Info(LogArea.Restart,
                $"{pending.DeviceName}: expected {pending.ExpectedVersion}, " +
                $"found {(device.DriverVersion.Length > 0 ? device.DriverVersion : "no version")}" +
                $"{(device.Problem == 0 ? "" : $", problem code {device.Problem}")}" +
                (device.LeftoverProblem == 0 ? "" : $", leftover problem number {device.LeftoverProblem} without the problem flag") +
                $" — reported {result}" + (reportedOk ? "" : " (the server did not take it)"));

            store.Remove(pending);
        }

        // Only when no record remains, due or not, is the RunOnce entry removed; any record still
        // waiting keeps it.
        if (store.Entries.Count == 0)
            Disarm();

        return new PostRestartSummary(reported, examined);
    }

    /// <summary>
    /// Writes the verdict the restart confirmed into history.
    /// </summary>
    static void RecordLocally(PendingInstall pending, InstallResult result)
    {
        var outcome = result switch
        {
            InstallResult.RolledBack => UpdateOutcome.RolledBack,
            InstallResult.InstalledButFaulty => UpdateOutcome.InstalledButFaulty,
            InstallResult.Installed => UpdateOutcome.Installed,
            _ => (UpdateOutcome?)null
        };
        // Any result not mapped above records nothing in history.
        if (outcome is not { } verdict) return;

        try
        {
            UpdateHistory.Load().RecordOutcome(
                pending.Hmd5, pending.ExpectedVersion, verdict, "", null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn(LogArea.Restart,
                pending.DeviceName + ": the post-restart verdict could not be written to history - " + ex.Message);
        }
    }

    /// <summary>
    /// What the restart tells us about the install, given what this PC looks
    /// like afterwards.
    ///
    /// <para>
    /// Any problem code other than 22 is a potential problem; a driver older
    /// than the one expected means the update did not take.
    /// </para>
    /// </summary>
    public static InstallResult Classify(ScannedDevice device, PendingInstall pending)
    {
        // Code 22 is allowed through along with 0, so a device with that code is still judged on
        // its version.
        if (device.Problem is not (0 or ScannedDevice.Disabled))
            return InstallResult.InstalledButFaulty;

        // No version to compare: trust the problem code
        if (pending.ExpectedVersion.Length == 0 || device.DriverVersion.Length == 0)
            return InstallResult.Installed;

        // Only an older version counts as unchanged; an equal or newer one is accepted as
        // installed.
        if (DriverVersionComparer.Compare(device.DriverVersion, pending.ExpectedVersion) < 0)
            return InstallResult.RolledBack;

        return InstallResult.Installed;
    }

    /// <summary>
    /// Arranges for the app to run again at next sign-in.
    /// </summary>
    public static void Arm()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
            return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunOnceKey);
            // The path is quoted so that a program path with spaces stays one argument.
            key?.SetValue(RunOnceValue, $"\"{exe}\" --post-install");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
                                      or System.IO.IOException)
        {
            // Nothing to do about it: the check simply waits for the next time
            // someone launches the app.
        }
    }

    /// <summary>Called once every record has been answered.</summary>
    public static void Disarm()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunOnceKey, writable: true);
            // A missing value is not an error, so calling this more than once does no harm.
            key?.DeleteValue(RunOnceValue, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
                                      or System.IO.IOException)
        {
            // Already gone, or not settable.
        }
    }

    static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}

/// <summary>What the post-restart check found, for the log line at the end.</summary>
public readonly record struct PostRestartSummary(int Reported, int Checked)
{
    /// <summary>False means no installs were checked and the app can stay quiet.</summary>
    public bool DidAnything => Checked > 0;
}
