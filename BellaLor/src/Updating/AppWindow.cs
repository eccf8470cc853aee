namespace BellaLor.Updating;

/// <summary>Where the app's main window is: in the notification area or on screen.</summary>
public enum AppWindow
{
    Hidden,
    Shown,
}
