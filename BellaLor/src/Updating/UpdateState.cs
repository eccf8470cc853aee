using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Win32;

namespace BellaLor.Updating;

/// <summary>
/// What the app and the updater keep on the table, and the way they talk about it.
///
/// The app and the updater are two processes that share nothing, so the two of them
/// negotiate through small state files.
///
/// Each is written to a temporary file and moved into place, so a reader never
/// finds a half-written one; a file that cannot be read is reported missing, not
/// as an error.
/// </summary>
public static class UpdateState
{
    /// <summary>How long a reading of what the updater knows is taken to be true.</summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long after the install marker was written an install may still be
    /// taken to be under way.
    /// </summary>
    public static readonly TimeSpan InstallWindow = TimeSpan.FromHours(2);

    /// <summary>
    /// Whether msiexec's exit code is an install that went through: 0, or 3010 when Windows wants a
    /// restart to finish it.
    /// </summary>
    public static bool MsiWentThrough(int code) => code is 0 or 3010;

    /// <summary>
    /// Whether a close has been requested ahead of an install.
    /// </summary>
    public static bool InstallImminent
    {
        // A check that fails counts as no close requested.
        get { try { return File.Exists(UpdatePaths.CloseRequest); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; } }
    }

    /// <summary>
    /// Whether an install is under way now: the install marker exists, was written
    /// within <see cref="InstallWindow"/>, and Windows Installer is not known to be idle.
    /// </summary>
    public static bool InstallUnderWay(DateTime nowUtc)
    {
        DateTime markerWrittenUtc;
        try
        {
            if (!File.Exists(UpdatePaths.Installing))
            {
                return false;
            }

            // The marker's age comes from its write time, so rewriting the marker starts the
            // window again.
            markerWrittenUtc = File.GetLastWriteTimeUtc(UpdatePaths.Installing);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return InstallUnderWay(markerWrittenUtc, nowUtc, WindowsInstallerBusy);
    }

    /// <summary>
    /// Testable on its own: the clock read from the file's timestamp, and the
    /// installer's state supplied by the caller.
    /// </summary>
    public static bool InstallUnderWay(DateTime markerWrittenUtc, DateTime nowUtc, Func<bool?> windowsInstallerBusy)
    {
        TimeSpan age = nowUtc - markerWrittenUtc;
        // Age is now minus the marker's write time. A marker dated in the future, as after a clock
        // change, or older than InstallWindow is not an install: written 2 h 1 min ago, it gives
        // false.
        if (age < TimeSpan.Zero || age > InstallWindow)
        {
            return false;
        }

        // An installer state that cannot be read counts as busy.
        return windowsInstallerBusy() ?? true;
    }

    /// <summary>
    /// <c>InProgress</c> exists only while a Windows Installer operation runs.
    ///
    /// <c>null</c> when it cannot be read. The key lives in <c>HKLM</c>.
    /// </summary>
    static bool? WindowsInstallerBusy()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\InProgress");
            // Only the key's presence is read; its values are not.
            return key is not null;
        }
        catch (Exception)
        {
            // Any failure here, not only I/O ones, gives null, which the caller counts as busy.
            return null;
        }
    }

    /// <summary>
    /// Removes the app's state file, so what it knew of the feed is no longer read
    /// as current.
    /// </summary>
    public static void ClearApp()
    {
        try
        {
            if (File.Exists(UpdatePaths.AppState))
            {
                // A failed delete is ignored, and the old state stays readable as current.
                File.Delete(UpdatePaths.AppState);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static UpdaterSnapshot? ReadUpdater() => Read(UpdatePaths.UpdaterState, UpdateJson.Default.UpdaterSnapshot);
    public static AppSnapshot? ReadApp() => Read(UpdatePaths.AppState, UpdateJson.Default.AppSnapshot);

    public static bool WriteCheckRequest(CheckRequest request) =>
        Write(UpdatePaths.CheckRequest, request, UpdateJson.Default.CheckRequest);

    public static CheckRequest? TakeCheckRequest()
    {
        // Read before delete, so the request is taken once: a second call finds no file and
        // returns null. A request that cannot be parsed is still deleted, so it does not come back
        // on every call.
        CheckRequest? request = Read(UpdatePaths.CheckRequest, UpdateJson.Default.CheckRequest);
        try
        {
            if (File.Exists(UpdatePaths.CheckRequest))
            {
                File.Delete(UpdatePaths.CheckRequest);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return request;
    }

    public static bool WriteUpdater(UpdaterSnapshot state) =>
        Write(UpdatePaths.UpdaterState, state, UpdateJson.Default.UpdaterSnapshot);

    public static bool WriteApp(AppSnapshot state) =>
        Write(UpdatePaths.AppState, state, UpdateJson.Default.AppSnapshot);

    // A read that cannot happen is a read that found nothing.
    private static T? Read<T>(string path, JsonTypeInfo<T> shape) where T : class
    {
        try
        {
            // A JSON null literal also deserializes to null, the same as a missing file.
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), shape) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    // A write that cannot happen is reported as false, not thrown.
    private static bool Write<T>(string path, T state, JsonTypeInfo<T> shape)
    {
        try
        {
            // Created first so a write on a machine with no state folder yet succeeds; an existing
            // folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A temporary file, then a move into place: the file is one whole reading
            // or none, and a reader never finds a half-written one.
            string temporary = path + ".new";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state, shape));
            // Without overwrite, every write after the first would throw an IOException and report
            // false.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }
}

/// <summary>
/// A request from the app for the updater to check, with the app's version and
/// the time it was asked.
/// </summary>
public sealed record CheckRequest(string AppVersion, DateTime AtUtc);
