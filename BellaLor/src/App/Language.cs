using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using BellaLor.Core;

namespace BellaLor.App;

/// <summary>
/// Which writing is on the screen, chosen once at start-up and never again — the same rule every
/// other detail of the program follows.
/// </summary>
internal static class Language
{
    private const string Argument = "--lang=";

    /// <summary>Set once — the layout is turned over a single time.</summary>
    private static bool _directionApplied;

    /// <summary>
    /// Reads the program's own list of what to write in and starts the program in it.
    /// </summary>
    /// <remarks>
    /// A <c>--lang=</c> argument wins over the stored setting; with neither, the Windows writing stays.
    /// </remarks>
    internal static CultureInfo Apply(IEnumerable<string> args)
    {
        // Taken before the culture is changed below, so it records what Windows chose.
        WindowsLanguage = CultureInfo.CurrentUICulture.Name;

        // Only the first --lang= argument counts; the prefix match ignores case. An empty value
        // falls through to the stored setting.
        string? asked = args
            .FirstOrDefault(a => a.StartsWith(Argument, StringComparison.OrdinalIgnoreCase))
            ?[Argument.Length..];

        asked ??= Chosen();

        CultureInfo culture = Resolve(asked);
        // The default is set for threads created later; the current thread is set on the next line
        // because it already exists.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        AppLanguage = culture.Name;
        // Runs after the culture is set so IsRightToLeft matches the language in use.
        ApplyDirection(culture);
        return culture;
    }

    /// <summary>Whether the writing is one running right to left.</summary>
    internal static bool IsRightToLeft { get; private set; }

    /// <summary>
    /// Turns the layout over for a writing that runs the other way.
    /// </summary>
    private static void ApplyDirection(CultureInfo culture)
    {
        IsRightToLeft = culture.TextInfo.IsRightToLeft;
        // OverrideMetadata throws if called twice for the same type, so the flag keeps it to one
        // call.
        if (!IsRightToLeft || _directionApplied)
        {
            return;
        }

        _directionApplied = true;
        // Changes the default for every FrameworkElement, so it must run before any window is
        // built to take effect everywhere.
        FrameworkElement.FlowDirectionProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(FlowDirection.RightToLeft));

        AppLog.Info(LogArea.General, $"{culture.Name} is written right to left; the layout is mirrored");
    }

    /// <summary>
    /// The writing the program's settings name, if they name one.
    /// </summary>
    private static string? Chosen()
    {
        string? asked = AppSettings.Load().Language;
        // An empty or null stored value counts as no choice.
        return asked is { Length: > 0 } ? asked : null;
    }

    /// <summary>The writings installed with the program, for the settings page to offer.</summary>
    /// <remarks>
    /// Read from what is on disk rather than from a list kept in the program, so a language added in
    /// a later build is offered without touching this file.
    /// </remarks>
    internal static IReadOnlyList<CultureInfo> Available()
    {
        var found = new List<CultureInfo>();
        try
        {
            // Each satellite-assembly folder is named after its culture; a folder without the
            // strings assembly is skipped.
            foreach (string folder in Directory.EnumerateDirectories(AppContext.BaseDirectory))
            {
                string name = Path.GetFileName(folder);
                if (!File.Exists(Path.Combine(folder, "BellaLor.Strings.resources.dll")))
                {
                    continue;
                }

                // Pseudo-locales are for testing, not for readers.
                if (name.StartsWith("qps", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // Throws for folder names that are not culture names; those folders are
                    // ignored.
                    found.Add(new CultureInfo(name));
                }
                catch (CultureNotFoundException)
                {
                    // A folder of the right name carrying no writing — not one of ours.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn(LogArea.General, $"could not list the installed languages: {ex.Message}");
        }

        // Sorted by name so the settings page lists languages in a stable order whatever the disk
        // order.
        return found.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static CultureInfo Resolve(string? asked)
    {
        if (string.IsNullOrWhiteSpace(asked))
        {
            // Whitespace or no request keeps the Windows culture.
            return CultureInfo.CurrentUICulture;
        }

        try
        {
            return new CultureInfo(asked);
        }
        catch (CultureNotFoundException)
        {
            AppLog.Warn(LogArea.General, $"{Argument}{asked} is not a language Windows knows; staying in {CultureInfo.CurrentUICulture.Name}");
            return CultureInfo.CurrentUICulture;
        }
    }

    /// <summary>The writing the program began in, as Windows described it.</summary>
    internal static string WindowsLanguage { get; private set; } = "";

    /// <summary>The writing the program ended up in.</summary>
    internal static string AppLanguage { get; private set; } = "";
}
