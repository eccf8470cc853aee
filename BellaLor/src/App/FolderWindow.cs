using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using BellaLor.Core;

namespace BellaLor.App;

/// <summary>
/// Every place that has to hand a folder to the person at the keyboard, so none of them has to care
/// how it is opened.
/// </summary>
/// <remarks>
/// The shell is asked first; where it refuses, the folder is handed to explorer.exe directly.
/// </remarks>
internal static class FolderWindow
{
    /// <summary>
    /// Routes through the overload below with the real process starter; the overload exists so a
    /// caller can pass a starter that throws or returns null.
    /// </summary>
    public static bool Open(string folder, LogArea area) => Open(folder, area, Process.Start);

    internal static bool Open(string folder, LogArea area, Func<ProcessStartInfo, Process?> start)
    {
        try
        {
            // Only the process handle is disposed; the opened window stays. A null return still
            // counts as opened.
            start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Win32Exception ex)
        {
            AppLog.Warn(area, $"the shell would not open {folder}: {ex.Message}");
        }

        // Reached only after the shell threw Win32Exception; any other exception type escapes to
        // the caller.
        try
        {
            var inExplorer = new ProcessStartInfo(ExplorerPath) { UseShellExecute = false };
            // ArgumentList quotes the folder itself, so a path with spaces stays one argument.
            inExplorer.ArgumentList.Add(folder);
            start(inExplorer)?.Dispose();
            AppLog.Info(area, "the folder was opened with explorer.exe instead");
            return true;
        }
        catch (Win32Exception ex)
        {
            AppLog.Warn(area, $"explorer.exe would not open it either: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Built from the Windows folder rather than a bare name, so explorer.exe is not looked up on
    /// the search path.
    /// </summary>
    internal static string ExplorerPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
}
