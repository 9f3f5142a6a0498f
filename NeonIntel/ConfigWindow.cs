/*
 * Builds the configuration window in code and keeps it in step with App. Edits to the folder,
 * channel list, theme and options go straight into the Watch's settings and are then saved through
 * App.Touch. App.Changed calls Refresh to redraw the status, cards and buttons. Changing the
 * folder or channels also re-arms log reading and rebuilds the offered channels, which are
 * rescanned each time the window is activated. Closing only hides the window unless AllowClose ran
 * first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace IntelWatcher;

/// <summary>
/// The configuration window: the log folder and intel channels, what the watch sees, both
/// characters' cards and the app's options. Closing it by hand hides it to the tray.
/// </summary>
public sealed class ConfigWindow : Window
{
    private readonly App _app;
    private readonly TextBox _folder, _channels;
    private readonly WrapPanel _offers = new();
    private readonly TextBlock _status, _update;
    private readonly CharacterCard[] _cards;
    private readonly Button _neon, _plain, _running, _download;
    /// <summary>
    /// Set by AllowClose. Until then, OnClosing cancels the close and hides the window.
    /// </summary>
    private bool _closing;

    public ConfigWindow(App app)
    {
        _app = app;
        var settings = Settings;
        Title = "Neon Intel";
        Width = settings.ConfigW;
        Height = settings.ConfigH;
        // The saved X and Y are used only once a position has been remembered. Otherwise the
        // window starts centred.
        if (settings.ConfigPlaced)
        {
            Left = settings.ConfigX;
            Top = settings.ConfigY;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (settings.ConfigMaximized) WindowState = WindowState.Maximized;
        Ui.Bind(this, BackgroundProperty, "Bg");

        _folder = Ui.Field();
        _folder.Text = settings.Folder;
        _folder.TextChanged += (_, _) =>
        {
            // Each keystroke is stored and re-armed, so a half-typed path is armed too.
            Settings.Folder = _folder.Text;
            Rearm();
        };
        var browse = Ui.Button("Browse");
        browse.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = Settings.Folder };
            // Setting the text runs the TextChanged handler above, which stores the folder and
            // re-arms.
            if (dialog.ShowDialog(this) == true) _folder.Text = dialog.FolderName;
        };
        _channels = Ui.Field();
        _channels.Text = settings.Channels;
        _channels.TextChanged += (_, _) =>
        {
            Settings.Channels = _channels.Text;
            Rearm();
        };
        var folder = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right);
        browse.Margin = new Thickness(4, 0, 0, 4);
        folder.Children.Add(browse);
        folder.Children.Add(_folder);
        var logs = new StackPanel();
        logs.Children.Add(Ui.Label("Log folder"));
        logs.Children.Add(folder);
        logs.Children.Add(Ui.Label("Intel channels · comma separated"));
        logs.Children.Add(_channels);
        logs.Children.Add(Ui.Label("Channels in the folder, newest first"));
        logs.Children.Add(_offers);

        _status = Ui.Label("");
        Ui.Bind(_status, TextBlock.ForegroundProperty, "Fg");
        _running = Ui.Button("Watching");
        _running.Click += (_, _) =>
        {
            if (_app.Watch.Running) _app.Watch.Stop();
            else _app.Watch.Start();
            // Notify lets Refresh relabel the button.
            _app.Notify();
        };
        var test = Ui.Button("Test sound");
        // Started without awaiting, so the click handler returns at once.
        test.Click += (_, _) => _ = _app.PlayTestAsync();
        var status = new StackPanel();
        status.Children.Add(_status);
        status.Children.Add(Beside(_running, test));

        _cards = [new CharacterCard(app, 0), new CharacterCard(app, 1)];
        var cards = new Grid();
        cards.ColumnDefinitions.Add(new ColumnDefinition());
        cards.ColumnDefinitions.Add(new ColumnDefinition());
        cards.Children.Add(_cards[0]);
        // The second card goes in the right-hand column.
        _cards[1].SetValue(Grid.ColumnProperty, 1);
        cards.Children.Add(_cards[1]);

        _neon = Ui.Button("Neon");
        _plain = Ui.Button("Plain");
        _neon.Click += (_, _) => Theme("neon");
        _plain.Click += (_, _) => Theme("plain");
        _update = Ui.Label("");
        var check = Ui.Button("Check for updates");
        check.Click += (_, _) => _ = _app.CheckForUpdateAsync();
        _download = Ui.Button("Download update");
        _download.Click += (_, _) => _ = _app.DownloadUpdateAsync();
        var options = new StackPanel();
        options.Children.Add(Ui.Label("Theme"));
        options.Children.Add(Beside(_neon, _plain));
        options.Children.Add(Option("Open the maps when the app launches", settings.OpenOnLaunch, on => Settings.OpenOnLaunch = on));
        options.Children.Add(Option("Start in the tray", settings.StartInTray, on => Settings.StartInTray = on));
        options.Children.Add(Option("Keep every window above other applications", settings.OnTop, on => Settings.OnTop = on));
        options.Children.Add(Option("Check for updates on launch", settings.CheckUpdatesOnLaunch, on => Settings.CheckUpdatesOnLaunch = on));
        options.Children.Add(Option("Pilot names open zKillboard", settings.ZkillLinks, on => Settings.ZkillLinks = on));
        options.Children.Add(_update);
        options.Children.Add(Beside(check, _download));

        var page = new StackPanel { Margin = new Thickness(16) };
        page.Children.Add(Ui.Kicker("// Neon Intel"));
        page.Children.Add(Ui.Title("Configuration", 22));
        page.Children.Add(Ui.HudGrid(logs));
        page.Children.Add(Ui.HudGrid(status));
        page.Children.Add(cards);
        page.Children.Add(Ui.HudGrid(options));
        Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Each activation rescans the folder, so channels logged since then show up.
        Activated += (_, _) => Offer();
        // Refresh runs on every App change. The calls below fill the window before the first
        // change arrives.
        _app.Changed += Refresh;
        Offer();
        Refresh();
    }

    private AppSettings Settings => _app.Watch.Settings;

    /// <summary>Writes where the window is back to the settings.</summary>
    public void Remember()
    {
        // Before loading, the window's bounds aren't those of a shown window, so the settings keep
        // what they had.
        if (!IsLoaded) return;
        var settings = Settings;
        // When maximised or minimised, RestoreBounds holds the normal size, so that is what gets
        // saved.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        settings.ConfigMaximized = WindowState == WindowState.Maximized;
        settings.ConfigPlaced = true;
        settings.ConfigX = bounds.X;
        settings.ConfigY = bounds.Y;
        settings.ConfigW = bounds.Width;
        settings.ConfigH = bounds.Height;
    }

    public void AllowClose() => _closing = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closing) return;
        // Unless AllowClose ran, closing becomes hiding.
        e.Cancel = true;
        Hide();
    }

    private void Refresh()
    {
        var watch = _app.Watch;
        // Five lines: the log error or file count, the intel files, the last intel, then where
        // each character is.
        _status.Text = string.Join("\n",
            watch.LogError ?? $"{watch.LogCount} log files",
            "Intel files: " + (watch.IntelFiles.Count == 0 ? "none" : string.Join(", ", watch.IntelFiles)),
            "Last intel: " + watch.LastIntel,
            Where(0),
            Where(1));
        foreach (var card in _cards) card.Refresh();
        _running.Content = watch.Running ? "Watching" : "Paused";
        Ui.Mark(_running, watch.Running);
        Ui.Mark(_neon, Settings.Theme == "neon");
        Ui.Mark(_plain, Settings.Theme == "plain");
        _update.Text = _app.UpdateStatus;
        // The download button shows only when an update version is known.
        _download.Visibility = _app.UpdateVersion is null ? Visibility.Collapsed : Visibility.Visible;
        // Applied again on each refresh, so a change to the option takes effect.
        Topmost = Settings.OnTop;
    }

    /// <summary>A character's system, or why there is none.</summary>
    private string Where(int index)
    {
        var name = Settings.Character(index).Name.Trim();
        var slot = _app.Watch.SlotAt(index);
        // A blank name shows as Character 1 or 2. After it comes the system, else the warning,
        // else a dash.
        return $"{(name.Length == 0 ? $"Character {index + 1}" : name)}: {slot.System ?? slot.Warn ?? "-"}";
    }

    /// <summary>The folder's channels that the watch list lacks, each a button that adds it.</summary>
    private void Offer()
    {
        // Rebuilt from scratch each time.
        _offers.Children.Clear();
        var chosen = Settings.ChannelList();
        foreach (var channel in LogTail.ChannelsIn(Settings.Folder))
        {
            // Listed channels are matched without regard to case.
            if (chosen.Contains(channel, StringComparer.OrdinalIgnoreCase)) continue;
            var add = Ui.Button("+ " + channel);
            // The list is read again at click time. Setting the text runs Rearm, which calls Offer
            // and removes this button.
            add.Click += (_, _) => _channels.Text = string.Join(", ", Settings.ChannelList().Append(channel));
            _offers.Children.Add(add);
        }
    }

    /// <summary>Another folder or watch list: the logs are read afresh and the settings saved.</summary>
    private void Rearm()
    {
        // Offer runs first so the buttons match the new list.
        Offer();
        _app.ArmLogs();
        _app.Touch();
    }

    private void Theme(string theme)
    {
        Settings.Theme = theme;
        // The brushes change at once, then the settings are saved.
        ThemeBrushes.Apply(theme);
        _app.Touch();
    }

    private CheckBox Option(string text, bool on, Action<bool> set)
    {
        var box = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 4, 0, 4) };
        Ui.Bind(box, ForegroundProperty, "Fg");
        // Click fires on the user's action, not when IsChecked is set here. An undetermined box
        // counts as off.
        box.Click += (_, _) =>
        {
            set(box.IsChecked == true);
            _app.Touch();
        };
        return box;
    }

    /// <summary>
    /// Lays the given elements side by side, wrapping when space runs short.
    /// </summary>
    private static WrapPanel Beside(params UIElement[] elements)
    {
        var row = new WrapPanel();
        foreach (var element in elements) row.Children.Add(element);
        return row;
    }
}
