using System.Diagnostics;
using System.IO;
using BellaLor.Updating;

namespace BellaLor.Updater;

/// <summary>
/// The Windows side of an install: the updater's own working copy in its folder, which an
/// updater payload replaces, and the MSI that carries the app.
/// </summary>
internal static class Setup
{
    internal static string WorkingCopy => Path.Combine(UpdatePaths.UpdaterHome, "BellaLor.Updater.exe");

    /// <summary>The working copy's file version; null when there is none.</summary>
    internal static string? WorkingCopyVersion()
    {
        try
        {
            return File.Exists(WorkingCopy) ? FileVersionInfo.GetVersionInfo(WorkingCopy).FileVersion : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Puts a staged updater payload in place of the working copy, for the next start. The old
    /// copy is moved aside first: Windows lets a running program be renamed, not overwritten.
    /// </summary>
    internal static void ReplaceWorkingCopy(string staged)
    {
        Directory.CreateDirectory(UpdatePaths.UpdaterHome);
        if (File.Exists(WorkingCopy))
            File.Move(WorkingCopy, WorkingCopy + ".old", overwrite: true);
        File.Copy(staged, WorkingCopy);
    }

    /// <summary>Installs an MSI with no UI and no restart, and returns Windows Installer's exit code.</summary>
    internal static int RunMsi(string path)
    {
        using var msi = Process.Start(new ProcessStartInfo("msiexec.exe", $"/i \"{path}\" /qn /norestart")
        {
            UseShellExecute = false,
        })!;
        msi.WaitForExit();
        return msi.ExitCode;
    }
}
