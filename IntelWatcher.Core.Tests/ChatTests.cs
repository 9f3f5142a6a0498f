/*
 * Checks how Chat turns intel lines into actions, and how it reads raw log lines and headers. Each
 * Say call runs Chat.Classify against the home system 1ZBD-EU and empties the pilot list, so whole
 * action records can be compared with Assert.Equal. A Speaker passed to several calls keeps what
 * that speaker last reported and when, so the order of calls inside a test matters.
 */
namespace IntelWatcher.Tests;

public class ChatTests
{
    const string Home = "1ZBD-EU";

    /// <summary>Classifies a line; the pilots are left out, so that actions compare as records.</summary>
    static IntelAction Say(string body, Speaker? speaker = null, long now = 0) =>
        Chat.Classify(body, speaker ?? new Speaker(), Home, now) with { Pilots = [] };

    [Fact]
    public void ContactCountsTheOtherWordsOrTakesThePlus()
    {
        // With no plus, the headcount is the number of words besides the system. "Red Pilot" gives
        // 2, and a bare system still counts as 1.
        Assert.Equal(new IntelAction.Contact("HF3-TQ", 2, "HF3-TQ Red Pilot"), Say("HF3-TQ Red Pilot"));
        Assert.Equal(new IntelAction.Contact("HF3-TQ", 1, "HF3-TQ"), Say("HF3-TQ"));
        // A plus figure turns the report into a spike, with that figure as its count.
        Assert.Equal(new IntelAction.Spike("HF3-TQ", 3, "HF3-TQ Red +3"), Say("HF3-TQ Red +3"));
        // 5000000000 is past the int range, so it is not read as a plus. The line falls back to a
        // word count of 2.
        Assert.Equal(new IntelAction.Contact("HF3-TQ", 2, "HF3-TQ Titan +5000000000"), Say("HF3-TQ Titan +5000000000")); // no headcount
    }

    [Fact]
    public void LocationPrefersExactThenPrefixThenBuriedAndTheLastMention()
    {
        // Both 2IZ and HF3 are prefixes, and the later mention wins.
        Assert.Equal("HF3-TQ", ((IntelAction.Contact)Say("from 2IZ to HF3")).System);
        Assert.Equal("UYR-ZS", ((IntelAction.Contact)Say("MIR-S1 | UYR-ZS")).System);
        // An exact name beats a prefix, even a later one.
        Assert.Equal("MIR-S1", ((IntelAction.Contact)Say("MIR-S1 Bob UYR")).System);
        Assert.Equal("1ZBD-EU", ((IntelAction.Contact)Say("1ZBD neut")).System);
        Assert.Equal("E9KD-N", ((IntelAction.Contact)Say("E9K red")).System); // two share the start: the nearer
        // Two characters are too short to be a prefix, so the line has no system.
        Assert.IsType<IntelAction.Ignore>(Say("1Z red"));
        Assert.IsType<IntelAction.Ignore>(Say("hello all"));
    }

    [Fact]
    public void SpikeTakesTheNamedOrLastReportedSystem()
    {
        var bob = new Speaker();
        // A named system with no plus gives a spike with count 0.
        Assert.Equal(new IntelAction.Spike("MIR-S1", 0, "MIR-S1 spike"), Say("MIR-S1 spike", bob));
        // With no system named, the spike goes to the system the same speaker last reported.
        Assert.Equal(new IntelAction.Spike("MIR-S1", 5, "spiking +5"), Say("spiking +5", bob));
        // A fresh speaker has no report to fall back on.
        Assert.IsType<IntelAction.Ignore>(Say("spike"));
    }

    [Fact]
    public void PlusCountsOnlyWhileTheSpeakersReportIsFresh()
    {
        var bob = new Speaker();
        Say("HF3-TQ Red", bob, 1000);
        // The plus is still counted exactly at the end of the window.
        Assert.Equal(new IntelAction.Plus(2, "+2"), Say("+2", bob, 1000 + Chat.PlusWindowMs));
        // Well past the window, the plus is dropped.
        Assert.IsType<IntelAction.Ignore>(Say("+3", bob, 1001 + 2 * Chat.PlusWindowMs));
        Assert.IsType<IntelAction.Ignore>(Say("+2"));
        // A plus too large for an int is ignored, even while the report is fresh.
        Assert.IsType<IntelAction.Ignore>(Say("+5000000000", bob, 1000));

        // After the speaker's own clear, a plus has no live report to add to.
        Say("HF3-TQ clr", bob, 5000);
        Assert.IsType<IntelAction.Ignore>(Say("+2", bob, 5000));
    }

    [Fact]
    public void ClearNamesItsSystemOrTheLastOne()
    {
        var bob = new Speaker();
        // clr, cl and nv all read as clears.
        Assert.Equal(new IntelAction.Clear("HF3-TQ", "HF3-TQ clr"), Say("HF3-TQ clr", bob));
        Assert.Equal(new IntelAction.Clear("MIR-S1", "MIR-S1 cl"), Say("MIR-S1 cl", bob));
        Assert.Equal(new IntelAction.Clear("UYR-ZS", "UYR-ZS nv"), Say("UYR-ZS nv", bob));
        // The speaker remembers the last cleared system.
        Assert.Equal("UYR-ZS", bob.LastSystem);
        // With no system named, the clear goes to the speaker's last system as ClearLast.
        Assert.Equal(new IntelAction.ClearLast("clear"), Say("clear", bob));
        Assert.Equal(new IntelAction.ClearLast("no one ind"), Say("no one ind", bob));
    }

    [Fact]
    public void JumpMovesTheSpeakerOn()
    {
        var bob = new Speaker();
        Say("HF3-TQ Red", bob);
        // The move runs from the speaker's reported system to the one named in the line.
        Assert.Equal(new IntelAction.Move("HF3-TQ", "MIR-S1", "Red jumped to MIR-S1"), Say("Red jumped to MIR-S1", bob));
        Assert.Equal(("MIR-S1", "MIR-S1"), (bob.LastSystem, bob.ReportedSystem));
    }

    [Fact]
    public void LinksAndQuestionsAreIgnored()
    {
        // A question, a pasted link or a linked killmail is not a report.
        Assert.IsType<IntelAction.Ignore>(Say("HF3-TQ?"));
        Assert.IsType<IntelAction.Ignore>(Say("HF3-TQ https://zkillboard.com/kill/1/"));
        Assert.IsType<IntelAction.Ignore>(Say("<url=showinfo:5//30000001>HF3-TQ</url> killmail"));
        Assert.IsType<IntelAction.Ignore>(Say("   "));
    }

    [Fact]
    public void LinkedPilotsAreKeptOnceEachAndOnlyCharacters()
    {
        var body = "HF3-TQ <url=showinfo:1375//91>Bad Guy</url> <url=showinfo:1375//91>Bad Guy</url> " +
            "<url=showinfo:34574//92>Worse</url> <url=showinfo:587//93>Rifter</url>";
        // Classify is called directly here, because Say would empty the pilots.
        var action = Assert.IsType<IntelAction.Contact>(Chat.Classify(body, new Speaker(), Home));
        // The repeated link is kept once, and the last link is not taken as a pilot.
        Assert.Equal([new PilotLink("Bad Guy", 91), new PilotLink("Worse", 92)], action.Pilots);
    }

    [Fact]
    public void LogLinesAndHeadersAreRead()
    {
        // ParseLine drops the byte order mark, the bracketed stamp and the trailing carriage
        // return. It then splits the speaker from the body at " > ".
        Assert.Equal(new Chat.Line("Bob Smith", "HF3-TQ red"), Chat.ParseLine("\uFEFF[ 2026.12.10 12:00:00 ] Bob Smith > HF3-TQ red\r"));
        // Header lines are not chat lines.
        Assert.Null(Chat.ParseLine("  Channel Name:    North"));
        Assert.Equal(("North", "Alpha"), (Chat.ChannelName("  Channel Name:    North\r\n"), Chat.ListenerName("  Listener:  Alpha\r\n")));
        // The last channel-change line wins, and the name comes back in its upper-case form.
        Assert.Equal("MIR-S1", Chat.LatestLocalSystem("Local : HF3-TQ\nChannel changed to Local : HF3-TQ\nChannel changed to Local : mir-s1\n"));
    }
}
