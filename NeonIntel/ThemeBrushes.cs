/*
 * Writes the chosen theme's colours and fonts into the app-wide resources, so anything bound to
 * these keys follows a theme change. Any theme name other than "plain", including an empty one,
 * gets the neon palette and bundled fonts; "plain" gets greys and Segoe UI for all three font
 * keys. Each colour key also drives a brush key of the same name without "Color".
 */
using System.Windows;
using System.Windows.Media;

namespace IntelWatcher;

/// <summary>
/// Sets the palette and fonts in the app's resources for the chosen theme.
/// </summary>
public static class ThemeBrushes
{
    public static void Apply(string theme)
    {
        bool neon = theme != "plain";
        Set("BgColor",   neon ? "#07060c" : "#141414");
        Set("FgColor",   neon ? "#e8e6f0" : "#f2f2f2");
        Set("MutedColor",neon ? "#8a8498" : "#9a9a9a");
        Set("LineColor", neon ? "#2a2436" : "#3a3a3a");
        Set("AccentColor",neon ? "#5eead4"
                               : "#d0d0d0");
        Set("HotColor",  neon ? "#ff4fd8" : "#5a5a5a");

        var display = neon
            ? new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/Orbitron-Medium.ttf#Orbitron")
            : new FontFamily("Segoe UI");
        var mono = neon
            ? new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/ShareTechMono-Regular.ttf#Share Tech Mono")
            : new FontFamily("Segoe UI");
        var body = neon
            ? new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/IBMPlexSans-Regular.ttf#IBM Plex Sans")
            : new FontFamily("Segoe UI");
        Application.Current.Resources["Display"] = display;
        Application.Current.Resources["Mono"]    = mono;
        Application.Current.Resources["Body"]    = body;
    }

    /// <summary>
    /// The Color entry is replaced only when one already holds a Color; the brush for "BgColor"
    /// lives under "Bg".
    /// </summary>
    static void Set(string key, string hex)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        if (Application.Current.Resources[key] is Color)
            Application.Current.Resources[key] = c;
        var brushKey = key.Replace("Color", "", StringComparison.Ordinal);
        // An unfrozen brush is recoloured in place, so everything already holding it changes; a
        // frozen one can't be changed and is swapped for a new brush.
        if (Application.Current.Resources[brushKey] is SolidColorBrush b && !b.IsFrozen)
            b.Color = c;
        else Application.Current.Resources[brushKey] = new SolidColorBrush(c);
    }
}
