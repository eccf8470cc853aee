using BellaLor.Core;
using BellaLor.Updating;

namespace BellaLor.App;

/// <summary>
/// The app's side of the updater, through the state files the two share (see <see cref="UpdateState"/>):
/// what is wrong with it, and asking it to check or to install.
/// </summary>
internal static class UpdaterPresence
{
    /// <summary>
    /// A sentence for the strip above the update line when the updater's last install did not go
    /// through; null when there is nothing to say.
    /// </summary>
    public static string? Trouble =>
        UpdateState.ReadUpdater() is { MsiCode: { } code } && !UpdateState.MsiWentThrough(code)
            ? Strings.Updates_NotInstalling + " " + Strings.Updates_WillTryAgain
            : null;

    /// <summary>Asks the updater to check now. False when the request could not be written.</summary>
    public static bool RequestCheck()
    {
        var written = UpdateState.WriteCheckRequest(new CheckRequest(BuildInfo.ShortVersion, DateTime.UtcNow));
        AppLog.Info(LogArea.UI, written ? "asked the updater to check" : "could not write the check request");
        return written;
    }

    /// <summary>
    /// Install now: the close request, on which the app closes and the updater installs what it
    /// staged. False when no running updater holds a staged version or the request could not be
    /// written, so the website is the way.
    /// </summary>
    public static bool RequestApply()
    {
        var updater = UpdateState.ReadUpdater();
        // The updater rewrites its file on every beat: a file that old has no updater behind it.
        var ready = updater is { StagedVersion.Length: > 0 }
                    && DateTime.UtcNow - File.GetLastWriteTimeUtc(UpdatePaths.UpdaterState) < UpdateState.Fresh;
        try
        {
            if (ready) File.WriteAllText(UpdatePaths.CloseRequest, updater!.StagedVersion);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ready = false;
        }
        AppLog.Info(LogArea.UI, ready ? $"install now: the app closes and the updater installs {updater!.StagedVersion}" : "install now: no running updater holds a staged version");
        return ready;
    }
}
