using System.Windows;
using System.Windows.Controls;

namespace IntelWatcher;

/// <summary>
/// The themed pieces every window is built from. Colours and fonts are dynamic references to the
/// keys ThemeBrushes sets (Bg, Fg, Muted, Line, Accent, Hot, Display, Mono, Body), so a change of
/// theme reaches every control.
/// </summary>
public static class Ui
{
    /// <summary>Points a property at one of the theme's keys.</summary>
    public static void Bind(FrameworkElement element, DependencyProperty property, string key) =>
        element.SetResourceReference(property, key);

    /// <summary>The small line above a heading, e.g. "// Character 01".</summary>
    public static TextBlock Kicker(string text) => Text(text, 11, "Mono", "Hot", new Thickness(0, 0, 0, 2));

    public static TextBlock Title(string text, double size) => Text(text, size, "Display", "Fg", new Thickness(0, 0, 0, 8));

    public static TextBlock Label(string text) => Text(text, 12, "Body", "Muted", new Thickness(0, 8, 0, 2));

    public static TextBox Field()
    {
        var box = new TextBox { MinHeight = 28, Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(0, 0, 0, 4) };
        Bind(box, Control.BackgroundProperty, "Bg");
        Bind(box, Control.ForegroundProperty, "Fg");
        Bind(box, Control.BorderBrushProperty, "Line");
        // Bound so the caret follows the theme and stays visible against the themed background.
        Bind(box, TextBox.CaretBrushProperty, "Accent");
        Bind(box, Control.FontFamilyProperty, "Mono");
        return box;
    }

    public static Button Button(string text)
    {
        var button = new Button { Content = text, MinHeight = 28, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 4, 4) };
        Bind(button, Control.BackgroundProperty, "Bg");
        Bind(button, Control.FontFamilyProperty, "Body");
        // Starts unmarked, which also sets the foreground and border that the lines above leave
        // out.
        Mark(button, false);
        return button;
    }

    /// <summary>Shows whether a button is the chosen one: the chosen one takes the accent.</summary>
    public static void Mark(Button button, bool on)
    {
        // Each call replaces the previous reference, so this can toggle a button any number of
        // times.
        Bind(button, Control.ForegroundProperty, on ? "Accent" : "Fg");
        Bind(button, Control.BorderBrushProperty, on ? "Accent" : "Line");
    }

    /// <summary>The framed panel a card sits in.</summary>
    public static Border HudGrid(UIElement content)
    {
        // Spacing on the right and bottom only, so cards placed side by side or stacked keep a gap
        // between them.
        var frame = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(12), Margin = new Thickness(0, 4, 8, 8), Child = content };
        Bind(frame, Border.BorderBrushProperty, "Line");
        Bind(frame, Border.BackgroundProperty, "Bg");
        return frame;
    }

    /// <summary>
    /// Font and ink are theme keys, not font names or colours.
    /// </summary>
    private static TextBlock Text(string text, double size, string font, string ink, Thickness margin)
    {
        // Wraps so long text grows downward instead of being clipped.
        var block = new TextBlock { Text = text, FontSize = size, Margin = margin, TextWrapping = TextWrapping.Wrap };
        Bind(block, TextBlock.FontFamilyProperty, font);
        Bind(block, TextBlock.ForegroundProperty, ink);
        return block;
    }
}
