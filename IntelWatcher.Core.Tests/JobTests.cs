/*
 * Runs whole jobs through a Logs folder. Its Tick polls the logs, applies the batch to the Watch,
 * replays any history it returns and expires old marks. Placed writes Local logs that put Alpha in
 * 1ZBD-EU and Bravo in V0DF-2. Most tests write an intel log, tick once to take in its history,
 * then append live lines and tick again. Logs.Now stays fixed unless a test moves it on.
 */
namespace IntelWatcher.Tests;

/// <summary>Each of the program's jobs, driven through the core as the app drives it.</summary>
public class JobTests
{
    /// <summary>
    /// The line a Local log gets when the character enters a system. Appending it with a system
    /// name moves that character.
    /// </summary>
    const string Arrive = "EVE System > Channel changed to Local : ";

    static Logs Placed(string one = "1ZBD-EU", string two = "V0DF-2")
    {
        var logs = new Logs();
        logs.Write("Local", "Alpha", "20261210_120000", Arrive + one);
        logs.Write("Local", "Bravo", "20261210_120000", Arrive + two);
        return logs;
    }

    [Fact]
    public void EachCharacterIsPlacedByItsOwnLocalLog()
    {
        using var logs = Placed();
        // The name is matched after trimming, so Bravo's logs are still found.
        logs.Watch.Settings.Two.Name = "Bravo "; // pasted with a trailing space
        // A later session stamp makes this file Bravo's current Local log.
        var later = logs.Write("Local", "Bravo", "20261210_130000", Arrive + "E9K-TW");
        logs.Tick();
        Assert.Equal(("1ZBD-EU", "E9K-TW"), (logs.Watch.One.System, logs.Watch.Two.System));

        // Lines appended to the newer file move Bravo again, and a good read leaves no warning.
        Logs.Append(later, Arrive + "MIR-S1");
        logs.Tick();
        Assert.Equal("MIR-S1", logs.Watch.Two.System);
        Assert.Null(logs.Watch.Two.Warn);
    }

    [Fact]
    public void LiveReportWithinRadiusIsDrawnSoundedAndFlashed()
    {
        using var logs = Placed();
        // The first tick reads the file's existing lines as history, so only what is appended
        // afterwards counts as live.
        var intel = logs.Write("Intel.North", "Alpha", "20261210_120000", "Bob > morning all");
        logs.Tick();
        Logs.Append(intel, "Bob > HF3-TQ Red Pilot");
        logs.Tick();

        var mark = Assert.Single(logs.Watch.One.Marks);
        Assert.Equal(("HF3-TQ", MarkKind.Hostile, 2, true, 2), (mark.System, mark.Kind, mark.Count, mark.Drawn, mark.Jumps));
        // One sound for slot 0 at volume 0.7, not a spike.
        Assert.Equal([(0, 0.7, false)], logs.Watch.Heard);
        // Flash names the slot to flash, here Alpha's.
        Assert.Equal(0, logs.Watch.Flash);
        Assert.Equal("HF3-TQ Red Pilot", logs.Watch.LastIntel);
        Assert.Empty(logs.Watch.Two.Marks); // nine jumps from Bravo, past its radius and margin
    }

    [Fact]
    public void MapShowsTheRingsAroundTheCharacterWithTheReportDrawnIn()
    {
        using var logs = Placed();
        var intel = logs.Write("Intel.North", "Alpha", "20261210_120000");
        logs.Tick();
        Logs.Append(intel, "Bob > 2IZ-K6 <url=showinfo:1375//90000001>Bad Guy</url>");
        logs.Tick();

        var slot = logs.Watch.One;
        // A map of radius 2 around Alpha's system.
        var map = MapLayout.Build(slot.System!, 2, slot.Marks);
        Assert.Equal("1ZBD-EU", map.Home);
        // Rows run farthest first, so the two-jump ring comes before the one-jump ring.
        Assert.Equal([2, 1], map.Rows.Select(row => row[0].Jumps));
        var node = Assert.Single(map.Rows[1], node => node.Kind == NodeKind.Hostile);
        Assert.Equal(("2IZ-K6", "2IZ-K6 Bad Guy"), (node.Name, node.Line));
        // The linked pilot is carried from the chat line to the map node.
        Assert.Equal([new PilotLink("Bad Guy", 90000001)], node.Pilots!);
    }

    [Fact]
    public void HistoryIsReplayedSoALivePlusCountsTowardItsReport()
    {
        using var logs = Placed();
        var intel = logs.Write("Intel.North", "Alpha", "20261210_120000", "Bob > HF3-TQ Red Pilot");
        var history = logs.Tick();

        // Tick hands back the replayed transcript.
        Assert.Equal([new Chat.Line("Bob", "HF3-TQ Red Pilot")], history!);
        // The replay restores speaker state but adds no marks and makes no sound.
        Assert.Empty(logs.Watch.One.Marks); // history is not sounded again

        Logs.Append(intel, "Bob > +4");
        logs.Tick();
        var mark = Assert.Single(logs.Watch.One.Marks);
        // Because the replay remembered Bob's report, the live +4 promotes HF3-TQ to a spike of 4.
        Assert.Equal(("HF3-TQ", MarkKind.Spike, 4), (mark.System, mark.Kind, mark.Count));
        // The final true marks the sound as a spike.
        Assert.Equal([(0, 0.7, true)], logs.Watch.Heard);
    }

    [Fact]
    public void ReportedClearTurnsTheMarkClear()
    {
        using var logs = Placed();
        var intel = logs.Write("Intel.North", "Alpha", "20261210_120000");
        logs.Tick();
        // Both lines arrive in one tick and are taken in order, so the clear replaces the contact.
        Logs.Append(intel, "Bob > HF3-TQ Red Pilot", "Ann > HF3-TQ clr");
        logs.Tick();

        var mark = Assert.Single(logs.Watch.One.Marks);
        Assert.Equal((MarkKind.Clear, "HF3-TQ clr", logs.Now + Engine.ClearMs), (mark.Kind, mark.Line, mark.ExpiresAt));
        // Moving the clock to the Clear's expiry removes it on the next tick.
        logs.Now += Engine.ClearMs;
        logs.Tick();
        Assert.Empty(logs.Watch.One.Marks);
    }

    [Fact]
    public void TestSoundPlantsAMarkAtTheRadiusAndTakesItAway()
    {
        using var logs = Placed();
        logs.Tick();
        var home = logs.Watch.One.System!;
        // Finds the system five jumps out from home on an 8-jump map, which is the default radius.
        var system = MapLayout.SystemAt(Stargate.JumpsFrom(home, 8), home, 5);

        // PlaceTest returns the mark it planted, drawn and flashed for slot 0.
        var mark = logs.Watch.PlaceTest(0, system, 5, system + " hostile", logs.Now);
        Assert.Equal((system, true), (mark!.System, mark.Drawn));
        Assert.Equal(0, logs.Watch.Flash);
        Assert.Contains(mark, logs.Watch.One.Marks);

        // Removing the test mark also leaves LastIntel empty.
        logs.Watch.RemoveMarks([(0, system)]);
        Assert.Empty(logs.Watch.One.Marks);
        Assert.Equal("", logs.Watch.LastIntel);
    }

    [Fact]
    public void SettingsSurviveTheSettingsFile()
    {
        var settings = AppSettings.CreateDefault();
        settings.Channels = "North, South";
        settings.Two.Name = "Bravo";
        settings.Two.Radius = 3;
        settings.One.Muted = true;

        var json = System.Text.Json.JsonSerializer.Serialize(settings);
        // A round trip through JSON, then Clamp as a load would do.
        var back = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json)!;
        back.Clamp();

        Assert.Equal(["North", "South"], back.ChannelList());
        Assert.Equal(("Bravo", 3, true), (back.Two.Name, back.Character(1).Radius, back.One.Muted));
        // Serialising again gives the same text, so nothing is lost or reshaped.
        Assert.Equal(json, System.Text.Json.JsonSerializer.Serialize(back));
    }
}
