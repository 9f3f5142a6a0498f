/*
 * Builds one character's settings panel with a name field, radius buttons, an alert sound choice,
 * minutes and ramp sliders and keep-on-top buttons. Every control handler writes straight into
 * that character's settings and then calls _app.Touch. Refresh copies the stored settings back
 * into the controls while _loading is set, so handlers fired by those assignments return early
 * instead of writing the values back. The radius and keep-on-top handlers also act on the watcher
 * and the character's map window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace IntelWatcher;

/// <summary>Builds one character's screen, save-backed and safe to refresh repeatedly.</summary>
public sealed class CharacterCard : StackPanel
{
    private readonly App _app;
    private readonly int _index;
    private readonly TextBox _name;
    private readonly Button[] _radius;
    private readonly Button _voice, _yes, _no, _ping;
    private readonly ComboBox _tones;
    private readonly Slider _minutes, _ramp;
    private readonly TextBlock _minutesRead, _rampRead, _heading;
    /// <summary>
    /// Set only while controls are being assigned from code, either in Refresh or when the voice
    /// button clears the tone list.
    /// </summary>
    private bool _loading;
    public CharacterCard(App app, int index)
    {
        _app = app;
        _index = index;
        // The format pads to two digits, so index 0 shows as "Character 01".
        Children.Add(Ui.Kicker($"// Character {index + 1:00}"));
        _heading = Ui.Title("Unbound", 18);
        Children.Add(_heading);
        _name = Ui.Field();
        _name.TextChanged += (_, _) =>
        {
            if (_loading) return;
            Character.Name = _name.Text;
            _app.Touch();
        };
        _radius = new Button[9];
        var radii = new WrapPanel();
        for (var i = 0; i <= 8; i++)
        {
            var b = Ui.Button(i.ToString());
            b.MinWidth = 32;
            b.Margin = new Thickness(0, 0, 4, 4);
            // Copies the loop variable, because the for loop's i is shared by every lambda and
            // would read 9 by the time any button is clicked.
            var value = i;
            b.Click += (_, _) =>
            {
                Character.Radius = value;
                // Passes the current Unix time in milliseconds along with this card's index, right
                // after the new radius is stored.
                _app.Watch.Relocate(_index, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _app.Touch();
            };
            _radius[i] = b;
            radii.Children.Add(b);
        }
        _tones = new ComboBox { Margin = new Thickness(0, 0, 0, 8), MinWidth = 180, MinHeight = 28 };
        // Item 0 holds tone 1, so the tone number is always the selected index plus one.
        for (var i = 1; i <= ToneCatalog.Count; i++) _tones.Items.Add(Alerter.Label(i));
        _voice = Ui.Button("Hostile Detected");
        _voice.Click += (_, _) =>
        {
            Character.Sound = "voice";
            // Clearing the tone selection raises SelectionChanged; the flag keeps that handler
            // from switching Sound back to "tone".
            _loading = true;
            _tones.SelectedIndex = -1;
            _loading = false;
            _app.Touch();
        };
        _tones.SelectionChanged += (_, _) =>
        {
            // A cleared selection (index -1) leaves Sound unchanged.
            if (_loading || _tones.SelectedIndex < 0) return;
            Character.Sound = "tone";
            Character.Tone = _tones.SelectedIndex + 1;
            _app.Touch();
        };
        _yes = Ui.Button("Yes");
        _no = Ui.Button("No");
        _ping = Ui.Button("Ping");
        _yes.Click += (_, _) => SetTop("yes");
        _no.Click += (_, _) => SetTop("no");
        _ping.Click += (_, _) => SetTop("ping");
        _minutes = Slider(1, 10);
        _ramp = Slider(0, 100);
        _minutesRead = Readout();
        _rampRead = Readout();
        _minutes.ValueChanged += (_, _) => ChangeMinutes(v => Character.Minutes = v, _minutes);
        _ramp.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            Character.Ramp = (int)Math.Round(_ramp.Value);
            _app.Touch();
        };
        var open = Ui.Button("Open map");
        open.Click += (_, _) => _app.ShowMap(_index);
        var panel = new StackPanel();
        panel.Children.Add(Ui.Label("Name"));
        var hint = Ui.Label("Full character name required");
        hint.Margin = new Thickness(0, -2, 0, 4);
        panel.Children.Add(hint);
        panel.Children.Add(_name);
        panel.Children.Add(Ui.Label("Radius · jumps"));
        panel.Children.Add(radii);
        panel.Children.Add(Ui.Label("Alert sound"));
        panel.Children.Add(_voice);
        panel.Children.Add(_tones);
        panel.Children.Add(Ui.Label("How long map displays hostile"));
        panel.Children.Add(Row("Minutes", _minutes, _minutesRead));
        panel.Children.Add(Ui.Label("Volume ramp"));
        panel.Children.Add(Ui.Label("Warnings get louder as hostiles get closer"));
        panel.Children.Add(Row("", _ramp, _rampRead));
        panel.Children.Add(Ui.Label("Keep this map in front"));
        var topmost = new WrapPanel();
        topmost.Children.Add(_yes);
        topmost.Children.Add(_no);
        topmost.Children.Add(_ping);
        panel.Children.Add(topmost);
        panel.Children.Add(open);
        Children.Add(Ui.HudGrid(panel));
    }
    /// <summary>
    /// Looked up by index on every access rather than cached, so each handler reads the settings
    /// object the watcher currently holds.
    /// </summary>
    private CharacterSettings Character => _app.Watch.Settings.Character(_index);
    public void Refresh()
    {
        var value = Character;
        _loading = true;
        _name.Text = value.Name;
        // A name that is empty or only whitespace shows the heading "Unbound"; any other name is
        // shown trimmed.
        _heading.Text = value.Name.Trim().Length == 0 ? "Unbound" : value.Name.Trim();
        for (var i = 0; i <= 8; i++) Ui.Mark(_radius[i], value.Radius == i);
        Ui.Mark(_voice, value.Sound == "voice");
        // An out-of-range tone is clamped before selection, so Tone 0 selects index 0 and any tone
        // above ToneCatalog.Count selects the last item.
        _tones.SelectedIndex = value.Sound == "voice" ? -1 : Math.Clamp(value.Tone, 1, ToneCatalog.Count) - 1;
        Ui.Mark(_yes, value.Top == "yes");
        Ui.Mark(_no, value.Top == "no");
        Ui.Mark(_ping, value.Top == "ping");
        _minutes.Value = value.Minutes;
        _ramp.Value = value.Ramp;
        _minutesRead.Text = $"{value.Minutes} min";
        // A ramp of 30 reads "30% quieter at the edge"; only 0 gets the fixed wording.
        _rampRead.Text = value.Ramp == 0 ? "Same volume at every distance" : $"{value.Ramp}% quieter at the edge";
        _loading = false;
    }
    private void ChangeMinutes(Action<int> set, Slider slider)
    {
        if (_loading) return;
        set((int)Math.Round(slider.Value));
        _app.Touch();
    }
    private void SetTop(string mode)
    {
        Character.Top = mode;
        var map = _app.Maps[_index];
        // Only "yes" keeps the window on top; "no" and "ping" both clear Topmost. A character
        // whose map is not open only has the setting stored.
        if (map != null) map.Topmost = mode == "yes";
        _app.Touch();
    }
    /// <summary>
    /// Steps of 1 with snapping limit the slider to whole numbers between min and max.
    /// </summary>
    private static Slider Slider(int min, int max) => new()
    {
        Minimum = min,
        Maximum = max,
        TickFrequency = 1,
        IsSnapToTickEnabled = true,
        Margin = new Thickness(0, 4, 8, 4)
    };
    private static TextBlock Readout()
    {
        var text = new TextBlock { MinWidth = 140, VerticalAlignment = VerticalAlignment.Center };
        Ui.Bind(text, TextBlock.FontFamilyProperty, "Mono");
        Ui.Bind(text, TextBlock.ForegroundProperty, "Accent");
        text.FontSize = 12;
        return text;
    }
    /// <summary>
    /// Lays out a two-row grid: the optional label goes in row 0, and row 1 holds the slider in a
    /// star-sized column with the readout in an auto-sized column to its right.
    /// </summary>
    private static Grid Row(string label, Slider slider, TextBlock readout)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // An empty label adds nothing, so row 0 has no children and its auto height collapses.
        if (label.Length > 0)
        {
            var text = Ui.Label(label);
            text.Margin = new Thickness(0);
            grid.Children.Add(text);
        }
        var bottom = new Grid();
        bottom.ColumnDefinitions.Add(new ColumnDefinition());
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bottom.Children.Add(slider);
        readout.SetValue(Grid.ColumnProperty, 1);
        bottom.Children.Add(readout);
        bottom.SetValue(Grid.RowProperty, 1);
        grid.Children.Add(bottom);
        return grid;
    }
}
