/*
 * Two positional records hold UTC-stamped snapshots, one of the running app and one of the
 * updater.
 */
using System;
using System.Text.Json;

namespace BellaLor.Updating
{
    /// <summary>
    /// The trailing locale and install fields default to null when omitted.
    /// </summary>
    public sealed record AppSnapshot(
        int ProcessId,
        AppWindow Window,
        bool Busy,
        string Version,
        DateTime AtUtc,
        string WindowsLanguage = null,
        string AppLanguage = null,
        string Country = null,
        string InstallWhere = null,
        int? InstallFiles = null);

    /// <summary>
    /// ConsecutiveFailures is zero unless given, and MsiCode and InstalledVersion stay null.
    /// </summary>
    public sealed record UpdaterSnapshot(
        string Doing,
        string StagedVersion,
        DateTime AtUtc,
        int ConsecutiveFailures = 0,
        int? MsiCode = null,
        string InstalledVersion = null);
}
