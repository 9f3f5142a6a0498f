using System.IO;
using System.Text.Json;

namespace IntelWatcher;

/// <summary>
/// One watcher's persisted settings.
/// </summary>
public sealed class CharacterSettings
{
    public string Name { get; set; } = "";
    public int Radius { get; set; } = 5;
    public string Sound { get; set; } = "tone";   // "tone" | "voice"
    public int Tone { get; set; } = 1;
    public string Linger { get; set; } = "flat";
    public int Minutes { get; set; } = 5;
    public int Near { get; set; } = 5;
    public int Edge { get; set; } = 5;
    public int Ramp { get; set; }
    public int Volume { get; set; } = 70;
    public bool Muted { get; set; }
    public bool Open { get; set; } = true;
    public string Top { get; set; } = "no";       // "no" | "yes" | "ping"
    public double X { get; set; } = 72;
    public double Y { get; set; } = 28;
    public double W { get; set; } = 560;
    public double H { get; set; } = 440;

    /// <summary>
    /// Values pass through as they stand, so call Clamp first to give the watcher bounded numbers.
    /// </summary>
    public Watcher ToWatcher() => new(Radius, Linger, Minutes, Near, Edge, Ramp, Volume);

    /// <summary>
    /// Saved settings can be stale or hand edited, so every value is bounded
    /// before a watcher is built from it.
    /// </summary>
    public void Clamp()
    {
        Radius = Math.Clamp(Radius, 0, 8);
        // The upper bound follows the catalog length, so adding names widens the accepted range.
        Tone = Math.Clamp(Tone, 1, ToneCatalog.Count);
        Minutes = Math.Clamp(Minutes, 1, 10);
        Near = Math.Clamp(Near, 1, 10);
        Edge = Math.Clamp(Edge, 1, 10);
        Ramp = Math.Clamp(Ramp, 0, 100);
        Volume = Math.Clamp(Volume, 0, 100);
        // Any value but "voice", null included, falls back to "tone".
        if (Sound != "voice") Sound = "tone";
        // Only the flat linger mode is supported.
        Linger = "flat";
        if (Top is not ("yes" or "ping")) Top = "no";
        // Only a lower bound applies, so a saved width of 200 becomes 320 while large sizes are
        // kept.
        W = Math.Max(320, W);
        H = Math.Max(240, H);
    }
}

/// <summary>
/// App-wide preferences plus both watchers' settings.
/// </summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "neon";        // "neon" | "plain"
    public string Folder { get; set; } = "";
    public string Channels { get; set; } = "";
    public bool OpenOnLaunch { get; set; } = true;      // open the watchers when the app launches
    public bool StartInTray { get; set; }                // launch the app minimized to the tray notification area
    public bool OnTop { get; set; }                      // keep every window above other applications
    public bool CheckUpdatesOnLaunch { get; set; } = true;
    public bool ZkillLinks { get; set; } = true;
    public double ConfigW { get; set; } = 1040;
    public double ConfigH { get; set; } = 820;
    public bool ConfigPlaced { get; set; }
    public bool ConfigMaximized { get; set; }
    public double ConfigX { get; set; }
    public double ConfigY { get; set; }

    public CharacterSettings One { get; set; } = new();
    public CharacterSettings Two { get; set; } = new() { X = 120, Y = 72 };

    /// <summary>
    /// Only index 1 selects Two; every other index, negatives included, selects One.
    /// </summary>
    public CharacterSettings Character(int index) => index == 1 ? Two : One;

    /// <summary>The default chat folder is EVE's Chatlogs folder under the user's Documents.</summary>
    public static AppSettings CreateDefault() => new()
    {
        Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "EVE", "logs", "Chatlogs"),
    };

    public void Clamp()
    {
        if (Theme != "plain") Theme = "neon";
        // A file holding null for either watcher would otherwise fail in the Clamp calls below.
        One ??= new CharacterSettings();
        Two ??= new CharacterSettings();
        One.Clamp();
        Two.Clamp();
        // Too small a size snaps back to the default rather than to the minimum, so 700 becomes
        // 1040, not 760.
        if (ConfigW < 760) ConfigW = 1040;
        if (ConfigH < 640) ConfigH = 820;
    }

    /// <summary>The watch list: every non-blank token of <see cref="Channels"/>, left to right.</summary>
    public IReadOnlyList<string> ChannelList() =>
        Channels.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
