using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace IntelWatcher;

/// <summary>
/// The running app: two map windows, a config window, a tray icon and a
/// once-a-second tick over the logs. Only one copy runs at a time.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Shared by Load and Save, so the file is read with the options it was written with; indented
    /// so it can be read by hand.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true };

    public LogTail Tail { get; } = new();
    public Watch Watch { get; private set; } = null!;
    /// <summary>
    /// Slot 0 is the first character and slot 1 the second, matching Settings.One and Settings.Two
    /// and Watch.SlotAt.
    /// </summary>
    public MapWindow?[] Maps { get; } = new MapWindow?[2];
    public ConfigWindow? Config { get; private set; }

    Mutex? _mutex;
    EventWaitHandle? _show;
    DispatcherTimer? _poll, _save;
    /// <summary>
    /// Each guard makes a second call return at once while the first is still awaiting, so ticks
    /// never overlap and only one test sound runs.
    /// </summary>
    bool _polling, _testing;

    Alerter? _audio;
    TrayIcon _tray = null!;

    /// <summary>Something changed. The windows listen, so a window that is hidden stays current.</summary>
    public event Action? Changed;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The mutex is held for the app's whole life. "Local\" keeps the name to this login
        // session, so other users each get their own copy.
        _mutex = new Mutex(true, @"Local\NeonIntel.Single", out bool first);
        if (!first)
        {
            // Someone started it again. The copy that is already running comes to the
            // front instead of a second one starting up on top of it.
            try
            {
                // This throws if the first copy has not yet created the event; this copy then just
                // quits.
                using var signal = EventWaitHandle.OpenExisting(@"Local\NeonIntel.Show");
                signal.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
            Shutdown();
            return;
        }

        // AutoReset: each Set wakes the waiting thread once, so each extra launch shows the config
        // window once.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\NeonIntel.Show");
        var handle = _show;
        // WaitOne blocks, so it cannot run on the window's thread. The work is posted back with
        // BeginInvoke, and the thread is background so it never keeps the process alive.
        new Thread(() =>
        {
            while (handle.WaitOne())
                Dispatcher.BeginInvoke(new Action(ShowConfig));
        })
        { IsBackground = true, Name = "NeonIntel.Show" }.Start();

        var settings = Load();
        Watch = new Watch(settings);
        ThemeBrushes.Apply(settings.Theme);
        _audio = new Alerter();

        Config = new ConfigWindow(this);

        Maps[0] = new MapWindow(this, 0);
        Maps[1] = new MapWindow(this, 1);

        _tray = new TrayIcon(this);

        // Everything on screen is built before the first window is shown.
        if (!settings.StartInTray) Config.Show();
        if (settings.OpenOnLaunch)
        {
            if (settings.One.Open) ShowMap(0);
            if (settings.Two.Open) ShowMap(1);
        }

        // Changes close together all land in one write, not one each.
        _save = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // Stopping first makes each burst end in exactly one Save.
        _save.Tick += (_, _) => { _save.Stop(); Save(); };

        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The task is dropped. PollAsync catches its own failures, and _polling skips a tick that
        // lands while the last is still running.
        _poll.Tick += (_, _) => _ = PollAsync();
        _poll.Start();

        // As in ArmLogs, the first read starts from now rather than replaying old lines.
        Tail.Reset();
        // The first poll runs straight away instead of a second after launch.
        _ = PollAsync();

        if (settings.CheckUpdatesOnLaunch) _ = CheckForUpdateAsync();
    }

    /// <summary>
    /// A new session starts from today, not from whatever was last in the file.
    /// </summary>
    public void ArmLogs()
    {
        Tail.Reset();
    }

    public void ShowConfig()
    {
        if (Config is null) return;
        Config.Show();
        Config.WindowState = WindowState.Normal;   // un-minimise, so it comes to the front
        Config.Activate();
    }

    public void ShowMap(int index)
    {
        var window = Maps[index];
        if (window is null) return;
        Watch.Settings.Character(index).Open = true;
        window.ApplyPlacement();
        // Top is a string setting: "yes" pins the map above other windows, and "ping" raises it on
        // each alert.
        window.Topmost = Watch.Settings.Character(index).Top == "yes";
        if (!window.IsVisible) window.Show();
        Touch();
        Notify();
    }

    public void HideMap(int index)
    {
        Watch.Settings.Character(index).Open = false;
        Maps[index]?.Hide();
        Touch();
        Notify();
    }

    /// <summary>Something changed; write it down soon.</summary>
    public void Touch()
    {
        // Stop then Start restarts the 400 ms countdown. _save is null until startup has built the
        // windows, so a touch during construction only notifies.
        _save?.Stop();
        _save?.Start();
        Notify();
    }

    public void Notify() => Changed?.Invoke();

    // ---- update ----

    /// <summary>"" before a check, "Version x is available.", "Neon Intel is up to date." or a failure.</summary>
    public string UpdateStatus { get; private set; } = "";
    public string? UpdateVersion { get; private set; }
    public string? UpdateUrl { get; private set; }

    public async Task CheckForUpdateAsync()
    {
        try
        {
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("NeonIntel");
            var json = await client.GetStringAsync("https://nortevex.com/intel/latest.json");
            var offer = System.Text.Json.JsonSerializer.Deserialize<UpdateOffer>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A reply with no version, a url off the update site or a version that won't parse
            // counts as a failed check.
            if (offer is null || string.IsNullOrWhiteSpace(offer.Version) ||
                !Allowed(offer.Url) || !Version.TryParse(offer.Version, out var latest))
            {
                // This return skips the Notify at the end, so it is called here.
                UpdateStatus = "Couldn't check for updates."; Notify(); return;
            }

            // An assembly with no version counts as 0.0, so any published version is newer.
            var have = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new(0, 0);
            // Version compares field by field, so 1.10 is newer than 1.9.
            if (latest <= have)
            {
                UpdateVersion = null; UpdateUrl = null;
                UpdateStatus = "Neon Intel is up to date.";
            }
            else
            {
                UpdateVersion = offer.Version; UpdateUrl = offer.Url;
                UpdateStatus = $"Version {offer.Version} is available.";
            }
        }
        catch (Exception) { UpdateStatus = "Couldn't check for updates."; }   // no signal, no trouble
        Notify();
    }

    public async Task DownloadUpdateAsync()
    {
        // Installing is running a program downloaded off the internet, so refuse
        // anything that isn't on this site.
        if (!Allowed(UpdateUrl)) return;
        // A fixed name in the temp folder; each download overwrites the last.
        var file = Path.Combine(Path.GetTempPath(), "NeonIntel-Setup.exe");
        using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NeonIntel");
        var bytes = await client.GetByteArrayAsync(UpdateUrl);
        await File.WriteAllBytesAsync(file, bytes);
        // The app exits straight after starting the installer, saving settings on the way.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        ExitApp();
    }

    /// <summary>Only https on the update site or one of its subdomains.</summary>
    static bool Allowed(string? url)
    {
        // Null, empty and relative urls all fail here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;
        // "nortevex.com.example.com" is a site of its own, so match the
        // exact name or the name and a full stop - IdnHost, so Punycode can't hide a dot.
        string host = u.IdnHost;
        return host.Equals("nortevex.com", StringComparison.OrdinalIgnoreCase) ||
               host.EndsWith(".nortevex.com", StringComparison.OrdinalIgnoreCase);
    }

    // ---- test sound ----

    /// <summary>
    /// Plants a test mark at the character's own system, about halfway out and at
    /// the edge of its radius, sounding each one, then removes every mark it planted.
    /// </summary>
    public async Task PlayTestAsync()
    {
        if (_testing || _audio is null) return;
        _testing = true;
        var planted = new List<(int Index, string System)>();
        try
        {
            var targets = new List<int>();
            if (Watch.Settings.One.Open && Watch.One.System is not null) targets.Add(0);
            if (Watch.Settings.Two.Open && Watch.Two.System is not null) targets.Add(1);
            if (targets.Count == 0) targets.Add(0); // nothing to place on, so the first character sounds

            foreach (int index in targets)
            {
                var character = Watch.Settings.Character(index);
                string? home = Watch.SlotAt(index).System;
                // Radius 5 gives 0, 2, 5 (2.5 rounds to even); radius 1 gives 0, 0, 1, and
                // Distinct drops the repeat.
                IEnumerable<int> distances =
                    new[] { 0, Math.Max(0, (int)Math.Round(character.Radius / 2.0)), character.Radius };
                foreach (int jumps in distances.Distinct())
                {
                    // Stop between tones rather than mark a system after the watch has paused.
                    if (!Watch.Running) return;
                    // The jump table reaches at least 8 jumps, even for a smaller radius.
                    var distance = home is null ? null : Stargate.JumpsFrom(home, Math.Max(8, character.Radius));
                    // With no known home or no table, nothing is planted, and only the sound plays
                    // at the loudness Engine works out for that jump count.
                    string? system = home is null || distance is null
                        ? null : MapLayout.SystemAt(distance, home, jumps);
                    string note = jumps == 0
                        ? $"{system ?? "home"} 3 Lokis, 2 Huginns, 1 Scimitar and 4 Sabres on the gate. " +
                          "A Falcon and a Loki are holding cloak. They aggressed a Mackinaw and more are " +
                          "landing. Do not jump in."
                        : (system ?? "edge") + " hostile";
                    long testAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var mark = system is null ? null : Watch.PlaceTest(index, system, jumps, note, testAt);
                    if (system is not null) planted.Add((index, system));
                    _audio.Play(character, mark?.Volume ?? Engine.Loudness(character.ToWatcher(), jumps, false), false);
                    Notify();
                    // 2.2 s per tone, so three distances take about 6.6 s per character.
                    await Task.Delay(2200);
                    Watch.ClearFlash();
                    Notify();
                }
            }
        }
        finally
        {
            _testing = false;
            // This runs on the early return and on failure too, so no test mark outlives the test.
            Watch.RemoveMarks(planted);
            Notify();
        }
    }

    public void ExitApp()
    {
        // The config window's position goes into the settings before they are written.
        Config?.Remember();
        Save();
        _poll?.Stop();
        // With close allowed, OnClosing in each window lets it close instead of hiding.
        Config?.AllowClose();
        foreach (var w in Maps) w?.AllowClose();
        _tray?.Dispose();
        Shutdown();
    }

    // ---- tick ----

    async Task PollAsync()
    {
        if (_polling) return;
        _polling = true;
        try
        {
            // A text snapshot taken before the tick; the windows redraw only if it differs
            // afterwards.
            var before = Picture();
            var settings = Watch.Settings;
            var names = new[] { settings.One.Name, settings.Two.Name };
            // The settings and names are read here, then the files are read on a worker thread.
            var batch = await Task.Run(() => Tail.Poll(settings.Folder, settings.ChannelList(), names));
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Replaying the channels is the slow part, so it runs off the window's thread.
            var replay = Watch.Apply(batch, now);
            if (replay is not null)
            {
                // The systems are read here, on the window's thread, and handed over.
                string homeOne = Watch.One.System, homeTwo = Watch.Two.System;
                var speakers = await Task.Run(() => Watch.Replay(replay, homeOne, homeTwo));
                Watch.InstallReplay(replay, speakers.One, speakers.Two, batch, now);
            }

            Watch.Expire(now);

            // A copy is walked, and the list is cleared once everything has been played.
            foreach (var (index, volume, spike) in Watch.Heard.ToList())
            {
                var character = Watch.Settings.Character(index);
                _audio?.Play(character, volume, spike);
                // A "ping" map is raised on every alert for its character.
                if (character.Top == "ping") Maps[index]?.Ping();
            }
            Watch.Heard.Clear();   // played; a beep noted between ticks (a radius change) waits for this one

            int? flash = Watch.Flash;
            if (flash is { } flashIndex)
            {
                Maps[flashIndex]?.FlashOnce();
                // Cleared once shown, so the next tick doesn't flash the border again.
                Watch.ClearFlash();
            }

            // A flash alone forces a redraw, even when the snapshot is unchanged.
            if (flash is not null || Picture() != before) Notify();
        }
        catch (Exception) { Watch.Apply(new LogBatch { Error = "Log folder can't be read" }, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); Notify(); }
        finally { _polling = false; }
    }

    /// <summary>
    /// Everything the windows draw, joined into one string; equal strings mean nothing to redraw.
    /// </summary>
    string Picture()
    {
        var w = Watch;
        return string.Join('\n', w.LogError, w.LogCount,
            string.Join(',', w.ChannelNames), string.Join(',', w.IntelFiles),
            w.LastIntel, Picture(w.One), Picture(w.Two));
    }

    static string Picture(Slot s) => string.Join('|', s.System, s.LocalFile, s.Warn,
        string.Join(',', s.Marks.Select(m => $"{m.System}:{m.Kind}:{m.Drawn}:{m.ExpiresAt}")));

    // ---- settings file ----

    static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Neon Intel", "settings.json");

    static AppSettings Load()
    {
        try
        {
            // A missing file gives defaults, and so does unreadable or malformed JSON, through the
            // catch.
            if (!File.Exists(SettingsPath)) return AppSettings.CreateDefault();
            var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(
                File.ReadAllText(SettingsPath), JsonOptions) ?? AppSettings.CreateDefault();
            // Loaded values are clamped into range before use, and a blank folder falls back to
            // the default one.
            settings.Clamp();
            if (string.IsNullOrWhiteSpace(settings.Folder))
                settings.Folder = AppSettings.CreateDefault().Folder;
            return settings;
        }
        catch (Exception) { return AppSettings.CreateDefault(); }
    }

    void Save()
    {
        try
        {
            // Clamped again before writing, since windows change the settings directly.
            Watch.Settings.Clamp();
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath,
                System.Text.Json.JsonSerializer.Serialize(Watch.Settings, JsonOptions));
        }
        catch (Exception) { }
    }
}

internal sealed class UpdateOffer { public string? Version { get; set; } public string? Url { get; set; } }
