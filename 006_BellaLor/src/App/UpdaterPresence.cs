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
    /// Install now: the updater installs what it staged as soon as the app is not busy, asking it to
    /// close first. False when no running updater holds a staged version, so the website is the way.
    /// </summary>
    public static bool RequestApply()
    {
        var updater = UpdateState.ReadUpdater();
        var ready = updater is { StagedVersion.Length: > 0 } && DateTime.UtcNow - updater.AtUtc < UpdateState.Fresh;
        AppLog.Info(LogArea.UI, ready ? $"install now: the updater installs {updater!.StagedVersion} once the app is free" : "install now: no running updater holds a staged version");
        return ready;
    }
}
