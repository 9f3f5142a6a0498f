/*
 * Shows one character's intel map in its own window, rebuilt from the app's settings and watch
 * state each time the app raises Changed. Draw picks either a warning label or a canvas built from
 * MapLayout.Build, shrunk by a Viewbox to fit. Map lays the rings out in columns, draws gate
 * lines, then the system boxes with their notes. Moves and resizes flow back into the character's
 * settings through Keep, except while ApplyPlacement is writing them. Closing only hides the
 * window until AllowClose has been called.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace IntelWatcher;

/// <summary>
/// One character's map: a column per ring of jumps, farthest first, its own system last, with the
/// reports drawn in. Closing it by hand only hides it; it really closes when the app exits.
/// </summary>
public sealed class MapWindow : Window
{
    /// <summary>
    /// Column and row pitch and box size in device-independent units; the notes beside a box get
    /// ColumnWidth - BoxWidth - 16 = 134 wide.
    /// </summary>
    private const double ColumnWidth = 250, RowHeight = 64, BoxWidth = 100, BoxHeight = 26;
    private readonly App _app;
    private readonly int _index;
    private readonly Button _mute;
    private readonly ContentControl _body = new();
    /// <summary>
    /// _placing mutes Keep while ApplyPlacement sets bounds; _closing lets OnClosing go through.
    /// </summary>
    private bool _placing, _closing;

    public MapWindow(App app, int index)
    {
        _app = app;
        _index = index;
        BorderThickness = new Thickness(2);
        Ui.Bind(this, BackgroundProperty, "Bg");
        Ui.Bind(this, BorderBrushProperty, "Line");
        _mute = Ui.Button("Mute");
        _mute.HorizontalAlignment = HorizontalAlignment.Right;
        _mute.Click += (_, _) =>
        {
            Character.Muted = !Character.Muted;
            _app.Touch();
        };
        var dock = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(_mute, Dock.Top);
        dock.Children.Add(_mute);
        dock.Children.Add(_body);
        Content = dock;
        // Both events route to Keep, so every move or resize is written to settings unless Keep
        // bails out.
        LocationChanged += (_, _) => Keep();
        SizeChanged += (_, _) => Keep();
        _app.Changed += Draw;
        Draw();
    }

    private CharacterSettings Character => _app.Watch.Settings.Character(_index);

    /// <summary>Puts the window where the character's settings say.</summary>
    public void ApplyPlacement()
    {
        var character = Character;
        // Setting Left, Top, Width and Height raises the events that call Keep; the flag stops
        // Keep from saving a half-applied mix of new and old values.
        _placing = true;
        Left = character.X;
        Top = character.Y;
        Width = character.W;
        Height = character.H;
        _placing = false;
    }

    /// <summary>One flash of the border, telling which map an alert was for.</summary>
    public void FlashOnce()
    {
        // Each call starts its own 700 ms timer, and every timer rebinds the border to Line when
        // it ticks.
        Ui.Bind(this, BorderBrushProperty, "Hot");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Ui.Bind(this, BorderBrushProperty, "Line");
        };
        timer.Start();
    }

    /// <summary>Brings the map in front once, without leaving it above other windows.</summary>
    public void Ping()
    {
        // Raising Topmost and then setting it back brings the window forward; if KeepOnTop is true
        // it simply stays on top.
        Topmost = true;
        Topmost = KeepOnTop;
    }

    public void AllowClose() => _closing = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Unless AllowClose was called, the close is cancelled and the app is asked to hide this
        // map instead.
        if (_closing) return;
        e.Cancel = true;
        _app.HideMap(_index);
    }

    /// <summary>
    /// The per-character flag counts only as the exact string "yes"; the global OnTop setting turns
    /// it on for every map.
    /// </summary>
    private bool KeepOnTop => Character.Top == "yes" || _app.Watch.Settings.OnTop;

    /// <summary>Moving or resizing the map by hand is remembered.</summary>
    private void Keep()
    {
        // Maximized or minimized bounds are not saved, so the stored geometry is always the normal
        // window's.
        if (_placing || !IsVisible || WindowState != WindowState.Normal) return;
        var character = Character;
        character.X = Left;
        character.Y = Top;
        character.W = ActualWidth;
        character.H = ActualHeight;
        _app.Touch();
    }

    private void Draw()
    {
        var character = Character;
        var slot = _app.Watch.SlotAt(_index);
        // A blank or whitespace-only name shows as "Unbound".
        Title = character.Name.Trim().Length == 0 ? "Unbound" : character.Name.Trim();
        Topmost = KeepOnTop;
        _mute.Content = character.Muted ? "Muted" : "Mute";
        Ui.Mark(_mute, character.Muted);
        // With no system, the slot's warning is shown, else the watcher's log error, else an empty
        // label. DownOnly shrinks a large map to fit but never enlarges a small one.
        _body.Content = slot.System is null
            ? Ui.Label(slot.Warn ?? _app.Watch.LogError ?? "")
            : new Viewbox { StretchDirection = StretchDirection.DownOnly, Child = Map(MapLayout.Build(slot.System, character.Radius, slot.Marks)) };
    }

    private Canvas Map(MapModel model)
    {
        // One column per ring plus one for home, e.g. 3 rings gives 4 × 250 = 1000. Height follows
        // the tallest ring, and with no rings DefaultIfEmpty gives one row of 64.
        var canvas = new Canvas
        {
            Width = (model.Rows.Count + 1) * ColumnWidth,
            Height = model.Rows.Select(row => row.Count).DefaultIfEmpty(1).Max() * RowHeight,
        };
        // Names match case-insensitively, so gate endpoints find their boxes whatever the casing.
        // Home sits in the last column, centred: a 5-row canvas of 320 puts it at (320 − 64) / 2 =
        // 128.
        var places = new Dictionary<string, Point>(StringComparer.OrdinalIgnoreCase)
        {
            [model.Home] = new Point(model.Rows.Count * ColumnWidth, (canvas.Height - RowHeight) / 2),
        };
        for (var column = 0; column < model.Rows.Count; column++)
        {
            for (var row = 0; row < model.Rows[column].Count; row++) places[model.Rows[column][row].Name] = new Point(column * ColumnWidth, row * RowHeight);
        }
        // Every system one jump out is gated to home, which the model leaves out of its pairs.
        var gates = model.Gates.Concat(model.Rows.SelectMany(row => row).Where(node => node.Jumps == 1).Select(node => (node.Name, model.Home)));
        // Each line joins box centres; both names of every pair must be in places, or the indexer
        // throws.
        foreach (var (to, from) in gates)
        {
            var line = new Line
            {
                X1 = places[to].X + BoxWidth / 2,
                Y1 = places[to].Y + BoxHeight / 2,
                X2 = places[from].X + BoxWidth / 2,
                Y2 = places[from].Y + BoxHeight / 2,
                StrokeThickness = 1,
            };
            Ui.Bind(line, Shape.StrokeProperty, "Line");
            canvas.Children.Add(line);
        }
        // Boxes are added after the lines so they are drawn over them.
        foreach (var node in model.Rows.SelectMany(row => row)) canvas.Children.Add(Node(node, places[node.Name]));
        canvas.Children.Add(Place(Box(model.Home, "Fg", "Bg", "Fg"), places[model.Home]));
        return canvas;
    }

    /// <summary>A system's box, coloured by its kind, with its line and its pilots beside it.</summary>
    private UIElement Node(MapNode node, Point at)
    {
        // Maps the node kind to theme keys for the border, the fill and the text; a spike is
        // filled with Hot and lettered in Bg.
        var (edge, fill, ink) = node.Kind switch
        {
            NodeKind.Hostile => ("Hot", "Bg", "Hot"),
            NodeKind.Spike => ("Hot", "Hot", "Bg"),
            NodeKind.Clear => ("Accent", "Bg", "Accent"),
            _ => ("Line", "Bg", "Muted"),
        };
        var notes = new StackPanel { Width = ColumnWidth - BoxWidth - 16, Margin = new Thickness(6, 0, 0, 0) };
        if (!string.IsNullOrEmpty(node.Line))
        {
            // The report line takes the border's colour and is capped at 40 high, trimmed with an
            // ellipsis.
            var line = new TextBlock { Text = node.Line, FontSize = 10, MaxHeight = 40, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
            Ui.Bind(line, TextBlock.ForegroundProperty, edge);
            notes.Children.Add(line);
        }
        if (node.Pilots is { Count: > 0 }) notes.Children.Add(Pilots(node.Pilots));
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(Box(node.Name, edge, fill, ink));
        panel.Children.Add(notes);
        return Place(panel, at);
    }

    /// <summary>The pilots by name; while zKillboard links are on, each name opens that pilot's page.</summary>
    private TextBlock Pilots(IReadOnlyList<PilotLink> pilots)
    {
        var text = new TextBlock { FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis };
        Ui.Bind(text, TextBlock.ForegroundProperty, "Fg");
        foreach (var pilot in pilots)
        {
            // A comma goes before every name but the first.
            if (text.Inlines.Count > 0) text.Inlines.Add(new Run(", "));
            if (!_app.Watch.Settings.ZkillLinks)
            {
                text.Inlines.Add(new Run(pilot.Name));
                continue;
            }
            var link = new Hyperlink(new Run(pilot.Name));
            link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
            var page = $"https://zkillboard.com/character/{pilot.Id}/";
            // UseShellExecute makes the shell open the address in the default browser.
            link.Click += (_, _) => Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
            text.Inlines.Add(link);
        }
        return text;
    }

    private static Border Box(string name, string edge, string fill, string ink)
    {
        var text = new TextBlock { Text = name, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Ui.Bind(text, TextBlock.FontFamilyProperty, "Mono");
        Ui.Bind(text, TextBlock.ForegroundProperty, ink);
        var box = new Border { Width = BoxWidth, Height = BoxHeight, BorderThickness = new Thickness(1), Child = text };
        Ui.Bind(box, Border.BorderBrushProperty, edge);
        Ui.Bind(box, Border.BackgroundProperty, fill);
        return box;
    }

    /// <summary>
    /// Sets the canvas position on the element and returns that same element, so calls can nest.
    /// </summary>
    private static UIElement Place(UIElement element, Point at)
    {
        Canvas.SetLeft(element, at.X);
        Canvas.SetTop(element, at.Y);
        return element;
    }
}
