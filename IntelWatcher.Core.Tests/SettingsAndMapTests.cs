/*
 * Checks AppSettings.Clamp and ChannelList, and MapLayout's rings, gates and SystemAt, all around
 * the home system 1ZBD-EU.
 */
namespace IntelWatcher.Tests;

public class SettingsAndMapTests
{
    const string Home = "1ZBD-EU";

    [Fact]
    public void ClampBoundsEveryHandEditedValue()
    {
        // Every field is out of range or unknown, and One is null.
        var settings = new AppSettings { Theme = "pink", ConfigW = 100, ConfigH = 100, One = null!, Two = { Radius = 99, Tone = 0, Minutes = 0, Ramp = -5, Volume = 101, Sound = "bell", Linger = "ramp", Top = "always", W = 10, H = 10 } };
        settings.Clamp();
        var two = settings.Two;
        // An unknown theme becomes neon, and a tiny window grows to 1040 by 820. A missing One
        // comes back with radius 5.
        Assert.Equal(("neon", 1040d, 820d, 5), (settings.Theme, settings.ConfigW, settings.ConfigH, settings.One.Radius));
        // Radius is capped at 8, tone and minutes rise to 1, ramp rises to 0 and volume drops to
        // 100.
        Assert.Equal((8, 1, 1, 0, 100), (two.Radius, two.Tone, two.Minutes, two.Ramp, two.Volume));
        // Unknown choices fall back to tone, flat and no, and the map window grows to 320 by 240.
        Assert.Equal(("tone", "flat", "no", 320d, 240d), (two.Sound, two.Linger, two.Top, two.W, two.H));
    }

    [Fact]
    public void ChannelListTakesEveryNonBlankTokenInOrder()
    {
        // Tokens are trimmed, and blank ones are dropped.
        Assert.Equal(["Intel.North", "South"], new AppSettings { Channels = " Intel.North, ,South ," }.ChannelList());
        Assert.Empty(new AppSettings().ChannelList());
    }

    [Fact]
    public void MapHasARingAColumnFarthestFirstWithGatesBetweenDrawnSystems()
    {
        var map = MapLayout.Build(Home, 2, []);
        // Home is not a row, and rows run farthest first.
        Assert.Equal([["HF3-TQ", "PZ-6JT", "YV-FDG"], ["1ZF-PJ", "2IZ-K6"]], map.Rows.Select(row => row.Select(node => node.Name)));
        Assert.All(map.Rows.SelectMany(row => row), node => Assert.Equal(NodeKind.Quiet, node.Kind));
        // Gates link systems in neighbouring rows.
        Assert.Equal([("HF3-TQ", "2IZ-K6"), ("PZ-6JT", "1ZF-PJ"), ("YV-FDG", "2IZ-K6")], map.Gates);
        // Radius 0 gives no rows.
        Assert.Empty(MapLayout.Build(Home, 0, []).Rows);
    }

    [Fact]
    public void MapAddsSpikesBeyondTheRadiusAndColoursEachMark()
    {
        var watcher = new Watcher(1, "flat", 5, 5, 5, 0, 70);
        // A spike at 3 jumps, past radius 1.
        var marks = Engine.AcceptContact([], watcher, new ContactHit("MIR-S1", 9, "MIR-S1 +9", 3, true, null), 0).Marks;
        marks = Engine.AcceptContact(marks, watcher, new ContactHit("1ZF-PJ", 1, "1ZF-PJ red", 1, false, null), 0).Marks;
        marks = Engine.AcceptContact(marks, watcher, new ContactHit("2IZ-K6", 1, "2IZ-K6 red", 1, false, null), 0).Marks;
        marks = Engine.AcceptClear(marks, "2IZ-K6", "2IZ-K6 clr", 0);
        marks = Engine.AcceptContact(marks, watcher, new ContactHit("UYR-ZS", 1, "UYR-ZS red", 3, false, null), 0).Marks; // kept, not drawn

        // The map gets an extra row for the spike beyond the radius. The undrawn UYR-ZS gets no
        // node.
        var map = MapLayout.Build(Home, 1, marks);
        Assert.Equal([[("MIR-S1", NodeKind.Spike, "MIR-S1 +9")], [("1ZF-PJ", NodeKind.Hostile, "1ZF-PJ red"), ("2IZ-K6", NodeKind.Clear, "2IZ-K6 clr")]],
            map.Rows.Select(row => row.Select(node => (node.Name, node.Kind, node.Line))));
    }

    [Fact]
    public void SystemAtFindsARingOrTheFarthestNearerIn()
    {
        var near = Stargate.JumpsFrom(Home, 3);
        // Ring 0 is home.
        Assert.Equal(Home, MapLayout.SystemAt(near, Home, 0));
        Assert.Equal(2, near[MapLayout.SystemAt(near, Home, 2)]);
        // Asking past the map gives the farthest known system, at 3 jumps.
        Assert.Equal(3, near[MapLayout.SystemAt(near, Home, 6)]);
        // With no distances, the answer is home.
        Assert.Equal(Home, MapLayout.SystemAt(new Dictionary<string, int>(), Home, 4));
    }
}
