using System.IO;
using BellaLor.Updating;

namespace BellaLor.Updater;

/// <summary>
/// The updater's log of this run: every line goes to the console and to updater.log in the
/// updater's folder. A run that crashes leaves its log behind as crash.log, which the next run
/// sends once.
/// </summary>
internal static class Log
{
    internal static string RunFile => Path.Combine(UpdatePaths.UpdaterHome, "updater.log");

    /// <summary>The first line says why the run crashed; the rest is that run's log.</summary>
    internal static string CrashFile => Path.Combine(UpdatePaths.UpdaterHome, "crash.log");

    private static readonly object Gate = new();
    private static bool _begun;

    /// <summary>Starts the run's log afresh, so the file holds this run only.</summary>
    internal static void Begin()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(UpdatePaths.UpdaterHome);
                File.WriteAllText(RunFile, "");
                _begun = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written leaves the console alone to tell.
            }
        }
    }

    internal static void Say(string line)
    {
        line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {line}";
        lock (Gate)
        {
            Console.WriteLine(line);
            if (!_begun)
                return;
            try
            {
                File.AppendAllText(RunFile, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Keeps this run's log as the crash log, headed by why it crashed.</summary>
    internal static void Crashed(Exception crash)
    {
        Say("crashed: " + crash);
        try
        {
            File.WriteAllText(CrashFile, $"{crash.GetType().Name}: {crash.Message}\n" + File.ReadAllText(RunFile));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
