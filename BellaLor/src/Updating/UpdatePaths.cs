using System.IO;

namespace BellaLor.Updating;

/// <summary>
/// Every path the client and the updater agree on, in one place. These all
/// sit under ProgramData.
/// </summary>
public static class UpdatePaths
{
    /// <summary>C:\ProgramData\BellaLor.Net\</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BellaLor.Net");

    /// <summary>The download cache.</summary>
    public static string Updates => Path.Combine(Root, "updates");

    /// <summary>The updater's own folder.</summary>
    public static string UpdaterHome => Path.Combine(Root, "updater");

    /// <summary>The client's own folder.</summary>
    public static string AppOwn => Path.Combine(Root, "app");

    /// <summary>What the app is told right now.</summary>
    public static string AppState => Path.Combine(AppOwn, "app.json");

    /// <summary>The signal written when someone clicks Check for updates.</summary>
    public static string CheckRequest => Path.Combine(AppOwn, "check.request");

    /// <summary>What the updater is doing right now.</summary>
    public static string UpdaterState => Path.Combine(Updates, "updater.json");

    /// <summary>The marker for an install in progress.</summary>
    public static string Installing => Path.Combine(Updates, "installing");

    /// <summary>The client's way of asking the updater to close.</summary>
    public static string CloseRequest => Path.Combine(Updates, "close.request");

    /// <summary>The hardware ID handover.</summary>
    public static string IdHandover => Path.Combine(AppOwn, "machine-id.request");
}
