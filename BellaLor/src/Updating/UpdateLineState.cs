namespace BellaLor.Updating;

/// <summary>What the update line shows, as <see cref="UpdateLine.Decide"/> reads the updater's snapshot.</summary>
public enum UpdateLineState
{
    Idle,
    Checking,
    NoAnswer,
    Ready,
    CouldNotDownload,
    Downloading,
    UpToDate,
}
