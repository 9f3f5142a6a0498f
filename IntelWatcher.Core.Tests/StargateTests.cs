/*
 * Checks how Stargate matches typed names, how it breaks ties by distance from home, and how it
 * counts jumps on the gate map within a limit.
 */
namespace IntelWatcher.Tests;

public class StargateTests
{
    [Fact]
    public void MatchReadsExactPrefixBuriedAndShortCodes()
    {
        // Case is ignored, and a trailing asterisk is dropped.
        Assert.Equal(["MIR-S1"], Stargate.Match("mir-s1*"));
        Assert.Equal(["1ZBD-EU"], Stargate.Match("1ZBD"));
        Assert.Equal(["E9KD-N", "E9K-TW"], Stargate.Match("E9K"));
        Assert.Equal(["V0DF-2"], Stargate.Match("VODF")); // dashes dropped, a zero read as O
        // F3TQ is found inside HF3-TQ once the dashes are dropped.
        Assert.Equal(["HF3-TQ"], Stargate.Match("F3TQ"));
        Assert.Equal(["E9K-TW"], Stargate.Match("-TW"));
        // A two-letter fragment matches nothing, though -TW does.
        Assert.Empty(Stargate.Match("TW"));
        Assert.Empty(Stargate.Match("1Z"));
        Assert.Empty(Stargate.Match(" "));
        Assert.True(Stargate.IsExact("uyr-zs"));
        Assert.False(Stargate.IsPrefix("1Z"));
        Assert.True(Stargate.IsPrefix("1ZB"));
    }

    [Fact]
    public void NearestToHomeSettlesNothingOnATie()
    {
        Assert.Equal("HF3-TQ", Stargate.Nearest(["UYR-ZS", "HF3-TQ"], "1ZBD-EU"));
        // Both are the same distance from home, so there is no choice.
        Assert.Null(Stargate.Nearest(["1ZF-PJ", "2IZ-K6"], "1ZBD-EU"));
        // A lone candidate is returned even when home is unknown, but not when home is empty.
        Assert.Equal("UYR-ZS", Stargate.Nearest(["UYR-ZS"], "Jita"));
        Assert.Null(Stargate.Nearest(["UYR-ZS"], ""));
        Assert.Null(Stargate.Nearest(["UYR-ZS", "HF3-TQ"], "Jita"));
    }

    [Fact]
    public void JumpsFromCountsTheShortestRouteWithinTheLimit()
    {
        var jumps = Stargate.JumpsFrom("1ZBD-EU", 3);
        Assert.Equal((0, 2, 3), (jumps["1ZBD-EU"], jumps["HF3-TQ"], jumps["T8H-66"])); // T8H-66 is three jumps round either side of a loop
        Assert.False(jumps.ContainsKey("UYR-ZS"));
        // A limit of 20 reaches E9K-TW at 11 jumps.
        Assert.Equal(11, Stargate.JumpsFrom("1ZBD-EU", 20)["E9K-TW"]);
        // An unknown system gives no distances.
        Assert.Empty(Stargate.JumpsFrom("Jita"));
        Assert.True(Stargate.Linked("HF3-TQ", "mir-s1"));
        Assert.False(Stargate.Linked("HF3-TQ", "UYR-ZS"));
    }
}
