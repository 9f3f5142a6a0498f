/*
 * Checks Engine's rules for mark lists: which contacts are drawn, kept undrawn or dropped; how
 * counts, clears, spikes and relocation change a list; when marks expire; and how loud a beep is.
 * The Three watcher has a radius of 3, a five-minute lifetime and volume 80 with no ramp. Hit
 * sends one report to it at Now. Each call takes a list and returns a new outcome, so tests chain
 * the returned Marks into the next call.
 */
namespace IntelWatcher.Tests;

public class EngineTests
{
    static readonly Watcher Three = new(3, "flat", 5, 5, 5, 0, 80);
    const long Now = 1_000;

    /// <summary>
    /// The report's line is the system plus " red", and it carries no pilots.
    /// </summary>
    static Outcome Hit(List<Mark> marks, string system, int jumps, bool spike = false, int count = 1) =>
        Engine.AcceptContact(marks, Three, new ContactHit(system, count, system + " red", jumps, spike, null), Now);

    [Fact]
    public void ContactsAreDrawnWithinTheRadiusAndKeptQuietWithinTheMargin()
    {
        var near = Hit([], "HF3-TQ", 3);
        // Three jumps is on the radius, so the mark is drawn and played at volume 0.8. It expires
        // 5 × 60000 ms after Now.
        Assert.Equal((true, true, 0.8, Now + 5 * 60000), (near.Beep!.Drawn, near.Beep.Played, near.Beep.Volume, near.Beep.ExpiresAt));

        // Five jumps, two past the radius, is kept but not drawn and makes no beep.
        var margin = Hit([], "UYR-ZS", 5);
        Assert.Null(margin.Beep);
        Assert.False(Assert.Single(margin.Marks).Drawn);

        Assert.Empty(Hit([], "K7D-II", 6).Marks);
    }

    [Fact]
    public void SpikesAreDrawnToEightJumps()
    {
        // A spike is drawn at 8 jumps although the radius is 3. At 9 it is dropped.
        Assert.Equal(MarkKind.Spike, Hit([], "G-Q5JU", 8, spike: true).Beep!.Kind);
        Assert.Empty(Hit([], "4M-HGL", 9, spike: true).Marks);
    }

    [Fact]
    public void AStandingContactTakesOnlyALargerCount()
    {
        var first = Hit([], "HF3-TQ", 2, count: 2).Marks;
        // An equal count changes nothing, so the very same list instance comes back.
        Assert.Same(first, Hit(first, "HF3-TQ", 2, count: 2).Marks);
        var raised = Hit(first, "HF3-TQ", 2, count: 4);
        // A larger count updates the mark without sounding again.
        Assert.Null(raised.Beep);
        Assert.Equal(4, Assert.Single(raised.Marks).Count);
    }

    [Fact]
    public void ClearSupersedesADrawnMarkAndDropsAnUndrawnOne()
    {
        var marks = Hit(Hit([], "HF3-TQ", 2).Marks, "UYR-ZS", 5).Marks;
        // The system match ignores case. The drawn HF3-TQ mark becomes a Clear that shows the
        // clear's line until Now + ClearMs.
        var cleared = Engine.AcceptClear(marks, "hf3-tq", "HF3-TQ clr", Now);
        Assert.Equal((MarkKind.Clear, "HF3-TQ clr", Now + Engine.ClearMs), (cleared[0].Kind, cleared[0].Line, cleared[0].ExpiresAt));
        // Clearing the undrawn UYR-ZS mark removes it instead.
        Assert.Equal(["HF3-TQ"], Engine.AcceptClear(cleared, "UYR-ZS", "clr", Now).Select(mark => mark.System));
        // A clear for a system with no mark returns the list unchanged.
        Assert.Same(marks, Engine.AcceptClear(marks, "MIR-S1", "clr", Now));
    }

    [Fact]
    public void PlusPromotesAContactToASpike()
    {
        var contact = Hit([], "UYR-ZS", 5, count: 2).Marks;
        var spike = Engine.PromoteSpike(contact, Three, "UYR-ZS", 6, "+6", 5, Now);
        // The spike's line is the contact's line with the plus appended. At 5 jumps it is drawn,
        // under the spike range.
        Assert.Equal((MarkKind.Spike, 6, "UYR-ZS red +6", true), (spike.Beep!.Kind, spike.Beep.Count, spike.Beep.Line, spike.Beep.Drawn));

        var raised = Engine.PromoteSpike(spike.Marks, Three, "UYR-ZS", 9, "+9", 5, Now);
        Assert.Null(raised.Beep);
        Assert.Equal(9, raised.Marks[0].Count);

        // With no mark to promote, a new spike is made.
        var fresh = Engine.PromoteSpike([], Three, "HF3-TQ", 3, "+3", 2, Now);
        Assert.Equal((MarkKind.Spike, 3), (fresh.Beep!.Kind, fresh.Beep.Count));
    }

    [Fact]
    public void RelocationRedrawsEachMarkAndSoundsOneThatComesIntoRange()
    {
        // Leaves UYR-ZS undrawn at 5 jumps and HF3-TQ as a drawn Clear.
        var marks = Hit(Hit([], "UYR-ZS", 5).Marks, "HF3-TQ", 2).Marks;
        marks = Engine.AcceptClear(marks, "HF3-TQ", "clr", Now);
        var moved = Engine.Relocate(marks, Three, Stargate.JumpsFrom("MIR-S1", 10), Now);
        Assert.Equal([("UYR-ZS", 1, true), ("HF3-TQ", 1, true)], moved.Marks.Select(mark => (mark.System, mark.Jumps, mark.Drawn)));
        // Only UYR-ZS newly came into range, and a Clear never sounds, so UYR-ZS gives the beep.
        Assert.Equal("UYR-ZS", moved.Beep!.System);

        // UYR-ZS was already drawn, so moving onto it makes no beep.
        Assert.Null(Engine.Relocate(moved.Marks, Three, Stargate.JumpsFrom("UYR-ZS", 10), Now).Beep);
        Assert.DoesNotContain(Engine.Relocate(moved.Marks, Three, Stargate.JumpsFrom("E9K-TW", 10), Now).Marks, mark => mark.Kind != MarkKind.Clear);
        // At Now + ClearMs the Clear has lapsed, and Relocate drops it.
        Assert.Equal(["UYR-ZS"], Engine.Relocate(moved.Marks, Three, Stargate.JumpsFrom("MIR-S1", 10), Now + Engine.ClearMs).Marks.Select(mark => mark.System));
    }

    [Fact]
    public void MarksExpireAtTheirTime()
    {
        var marks = Hit([], "HF3-TQ", 2).Marks;
        Assert.Single(Engine.Expire(marks, marks[0].ExpiresAt - 1));
        // Expiry includes the boundary: a mark is gone at its ExpiresAt.
        Assert.Empty(Engine.Expire(marks, marks[0].ExpiresAt));
    }

    [Fact]
    public void VolumeRampsDownTowardTheEdgeButNotForSpikes()
    {
        var ramp = new Watcher(4, "flat", 5, 5, 5, 50, 100);
        // With radius 4 and ramp 50, loudness falls by 0.5 × jumps / 4. Two jumps gives 0.75, and
        // past the edge it stays at 0.5.
        Assert.Equal([1.0, 0.75, 0.5, 0.5], new[] { 0, 2, 4, 6 }.Select(jumps => Engine.Loudness(ramp, jumps, false)));
        // A spike is never ramped down.
        Assert.Equal(1.0, Engine.Loudness(ramp, 4, true));
        // With no ramp, the watcher's volume of 80 gives 0.8 at any distance.
        Assert.Equal(0.8, Engine.Loudness(Three, 3, false));
    }
}
