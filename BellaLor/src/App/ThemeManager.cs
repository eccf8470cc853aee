using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BellaLor.App;

/// <summary>
/// Colours the program from a palette, swapping the merged palette dictionary when the theme changes.
/// </summary>
public static class ThemeManager
{
    private const string DarkPaletteUri = "Themes/Palette.Dark.xaml";
    private const string LightPaletteUri = "Themes/Palette.Light.xaml";

    /// <summary>The theme currently applied.</summary>
    public static AppTheme Current { get; private set; }

    /// <summary>Replaces the program's palette with the chosen one.</summary>
    public static void Apply(AppTheme theme)
    {
        Current = theme;

        // Any value other than Light selects the dark palette.
        string uri = theme == AppTheme.Light ? LightPaletteUri : DarkPaletteUri;
        var palette = new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) };

        var merged = Application.Current.Resources.MergedDictionaries;
        // Finds an earlier palette by its exact relative source string, so both constants must
        // match what is merged.
        ResourceDictionary? previous = merged.FirstOrDefault(d =>
            d.Source != null && (d.Source.OriginalString == DarkPaletteUri || d.Source.OriginalString == LightPaletteUri));

        if (previous is not null)
        {
            // Replaced in place so its position among merged dictionaries, and so lookup
            // precedence, is kept.
            merged[merged.IndexOf(previous)] = palette;
            return;
        }

        // First call: no palette merged yet, so it is appended last and takes precedence.
        merged.Add(palette);
    }

    /// <summary>Flips between the two themes the program ships.</summary>
    public static void Toggle() => Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);

    /// <summary>A brush from the current palette, falling back to the text brush and then to grey.</summary>
    public static Brush Brush(string key)
    {
        Application? application = Application.Current;
        if (application is null)
        {
            return Brushes.Gray;
        }

        // A missing key, or one that is not a Brush, falls back to TextBrush, then to grey.
        return application.TryFindResource(key) as Brush
            ?? application.TryFindResource("TextBrush") as Brush
            ?? Brushes.Gray;
    }
}
