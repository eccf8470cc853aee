using System.Text.Json;
using Microsoft.Win32;

namespace BellaLor.Core;

/// <summary>
/// The user's settings, kept in <c>%LOCALAPPDATA%\BellaLor.Net\settings.json</c>. A missing or unreadable file gives the
/// defaults.
/// </summary>
public sealed class AppSettings
{
    public bool AutoCheckEnabled { get; set; } = true;

    /// <summary>The time of day the automatic check runs.</summary>
    public TimeSpan CheckTime { get; set; } = TimeSpan.FromHours(12);

    public DateTime? LastCheckUtc { get; set; }

    /// <summary>Whether a check that found nothing still says so.</summary>
    public bool NotifyWhenNothingFound { get; set; }

    /// <summary>The culture name the user chose for the program, or null for Windows' own.</summary>
    public string? Language { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaLor.Net", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            AppLog.Warn(LogArea.App, "the settings could not be read, so the defaults apply - " + e.Message);
            return new AppSettings();
        }
    }

    /// <summary>Whether the program starts when the user signs in to Windows: its value under the user's Run key.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool StartsWithWindows
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                return key?.GetValue("BellaLor") is string { Length: > 0 };
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }
    }
}
