/*
 * Checks Watch, which holds both character slots, classifies each chat line it takes in once, and
 * turns it into marks and sounds for each slot. Placed puts Alpha in 1ZBD-EU and Bravo in MIR-S1
 * through one Apply. Heard gathers sounds as slot, volume and spike flag, and the app then plays
 * them.
 */
namespace IntelWatcher.Tests;

public class WatchTests
{
    const long Now = 1_000_000;

    static Watch Placed()
    {
        // These settings name no folder, so positions come only from the batch.
        var watch = new Watch(new AppSettings { One = { Name = "Alpha" }, Two = { Name = "Bravo" } });
        watch.Apply(BothPlaced(), Now);
        return watch;
    }

    /// <summary>A poll that finds Alpha in 1ZBD-EU and Bravo in MIR-S1.</summary>
    static LogBatch BothPlaced() =>
        new() { Locals = { new LocalHit("Alpha", "1ZBD-EU", "a.txt", true), new LocalHit("Bravo", "MIR-S1", "b.txt", true) } };

    [Fact]
    public void PausedOrMutedCharactersStayQuiet()
    {
        var watch = Placed();
        watch.Settings.Two.Muted = true;
        // Bravo is muted, so only Alpha's slot marks and sounds.
        watch.Ingest("Bob", "HF3-TQ red", Now);
        Assert.Equal([(0, 0.7, false)], watch.Heard);
        Assert.Empty(watch.Two.Marks);

        // Once the watch is stopped, new lines and test marks are refused.
        watch.Stop();
        watch.Ingest("Bob", "UYR-ZS red", Now);
        Assert.Single(watch.One.Marks);
        Assert.Null(watch.PlaceTest(0, "UYR-ZS", 4, "test", Now));
    }

    [Fact]
    public void ARepeatedLineIsTakenOnce()
    {
        var watch = Placed();
        watch.Ingest("Bob", "HF3-TQ red +2", Now);
        // The same body from Ann is dropped as a repeat, so her speaker state stays empty.
        watch.Ingest("Ann", "HF3-TQ red +2", Now);
        watch.Ingest("Ann", "+5", Now);
        Assert.Equal(2, Assert.Single(watch.One.Marks).Count); // Ann's line was Bob's again, so her "+5" has no report
    }

    [Fact]
    public void ClearWithoutASystemClearsTheSpeakersLastReport()
    {
        var watch = Placed();
        watch.Ingest("Bob", "HF3-TQ red", Now);
        // A bare clr clears Bob's last report and becomes the latest intel.
        watch.Ingest("Bob", "clr", Now);
        Assert.Equal(MarkKind.Clear, Assert.Single(watch.One.Marks).Kind);
        Assert.Equal("clr", watch.LastIntel);
    }

    [Fact]
    public void AJumpClearsWhereTheHostileWasAndReportsWhereItWent()
    {
        var watch = Placed();
        watch.Ingest("Bob", "HF3-TQ red", Now);
        watch.Ingest("Bob", "red jumped to 2IZ-K6", Now);
        // The old system turns Clear, and the new one gets a hostile mark.
        Assert.Equal([("HF3-TQ", MarkKind.Clear), ("2IZ-K6", MarkKind.Hostile)], watch.One.Marks.Select(mark => (mark.System, mark.Kind)));
    }

    [Fact]
    public void ARadiusChangeRedrawsTheMarks()
    {
        var watch = Placed();
        watch.Ingest("Bob", "UYR-ZS red", Now);
        // UYR-ZS is 5 jumps from Alpha. At radius 3 it is kept but not drawn.
        watch.Settings.One.Radius = 3;
        watch.Relocate(0, Now);
        Assert.False(Assert.Single(watch.One.Marks).Drawn);
        watch.Settings.One.Radius = 1;
        // At radius 1 it falls outside the margin and is dropped.
        watch.Relocate(0, Now);
        Assert.Empty(watch.One.Marks);

        watch.Heard.Clear(); // what the app has played
        watch.Settings.One.Radius = 3;
        watch.Ingest("Bob", "UYR-ZS neut", Now);
        watch.Settings.One.Radius = 5;
        // At radius 5 the mark comes into range, but the sound is queued only on the next Apply.
        watch.Relocate(0, Now);
        watch.Apply(BothPlaced(), Now);
        Assert.Equal([(0, 0.7, false)], watch.Heard); // the next poll still sounds it
    }

    [Fact]
    public void ANameWithNoLocalLogIsWarnedAndLosesItsSystem()
    {
        var watch = Placed();
        watch.Settings.Two.Name = "Charlie";
        // This poll has no entry for Charlie.
        watch.Apply(new LogBatch { Locals = { new LocalHit("Alpha", "1ZBD-EU", "a.txt", true) } }, Now);
        Assert.Equal((null, "No Local file for that name"), (watch.Two.System, watch.Two.Warn));

        watch.Settings.One.Name = " ";
        // A blank name gives no system, even though Alpha's log exists.
        watch.Apply(new LogBatch { Locals = { new LocalHit("Alpha", "1ZBD-EU", "a.txt", true) } }, Now);
        Assert.Null(watch.One.System);
    }

    [Fact]
    public void ATestMarkOnAClosedMapIsSoundedButNotPlaced()
    {
        var watch = Placed();
        watch.Settings.Two.Open = false;
        // With Two's map closed, slot 0 still takes the test.
        Assert.NotNull(watch.PlaceTest(0, "HF3-TQ", 2, "test", Now));
        Assert.Null(watch.Flash);
        // Slot 1 sounds but plants nothing.
        Assert.NotNull(watch.PlaceTest(1, "HF3-TQ", 1, "test", Now));
        Assert.Empty(watch.Two.Marks);
    }
}
