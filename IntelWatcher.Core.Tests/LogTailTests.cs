/*
 * Checks LogTail.Poll, which scans the folder for intel logs of the listed channels and Local logs
 * of the listed characters. It returns one batch per call. The tail keeps read positions between
 * polls. Lines already in a file when it is first seen come back as replaced history, and later
 * complete lines come back as live. The tests cover encodings, half-written lines, shrunk files,
 * new sessions, error texts and the static file-name helpers.
 */
using System.Text;

namespace IntelWatcher.Tests;

public class LogTailTests
{
    /// <summary>
    /// The session stamp used in the file names below.
    /// </summary>
    const string Stamp = "20261210_120000";

    static IEnumerable<string> Bodies(IEnumerable<Chat.Line> lines) => lines.Select(line => line.Body);

    [Fact]
    public void ReadsUtf16AndUtf8LogsWithOrWithoutAByteOrderMark()
    {
        using var logs = new Logs();
        // UTF-16 without a byte order mark; Write would otherwise use UTF-16 with one.
        logs.WriteIn(new UnicodeEncoding(false, false), "North", "Alpha", Stamp, "Bob > HF3-TQ red");
        // A file for the channel Intel.South is taken for the listed South.
        logs.WriteIn(new UTF8Encoding(false), "Intel.South", "Alpha", Stamp, "Ann > MIR-S1 red");
        var local = logs.WriteIn(Encoding.UTF8, "Local", "Alpha", Stamp, "EVE System > Channel changed to Local : UYR-ZS");

        var batch = logs.Tail.Poll(logs.Folder, ["North", "South"], ["Alpha"]);
        // Lines already in the files at the first poll are history, not live.
        Assert.Equal(["HF3-TQ red", "MIR-S1 red"], Bodies(batch.ReplacedHistories.SelectMany(history => history.Lines)));
        // The Local file's last channel change gives Alpha's system, and only the file name is
        // reported.
        Assert.Equal(new LocalHit("Alpha", "UYR-ZS", Path.GetFileName(local), true), Assert.Single(batch.Locals));
    }

    [Fact]
    public void AHalfWrittenLineWaitsForItsEnd()
    {
        using var logs = new Logs();
        var intel = logs.Write("North", "Alpha", Stamp);
        // The first poll takes in the empty file, so later lines are live.
        logs.Tail.Poll(logs.Folder, ["North"], []);

        File.AppendAllText(intel, "[ 2026.12.10 12:00:00 ] Bob > HF3-T", Encoding.Unicode);
        // The line has no end yet, so nothing is read.
        Assert.Empty(logs.Tail.Poll(logs.Folder, ["North"], []).Live);
        File.AppendAllText(intel, "Q red\r\n", Encoding.Unicode);
        // Once the line is ended, both halves come back as one body.
        Assert.Equal(["HF3-TQ red"], Bodies(logs.Tail.Poll(logs.Folder, ["North"], []).Live));
    }

    [Fact]
    public void AFileThatShrankIsReadAgainFromTheTop()
    {
        using var logs = new Logs();
        logs.Write("North", "Alpha", Stamp, "Bob > HF3-TQ red", "Bob > HF3-TQ clr");
        logs.Write("Local", "Alpha", Stamp, "EVE System > Channel changed to Local : UYR-ZS", "Bob > o7");
        // Records read positions past both files' contents.
        logs.Tail.Poll(logs.Folder, ["North"], ["Alpha"]);

        // Rewriting with less text leaves each file shorter than its saved position, so it is read
        // from the start.
        logs.Write("North", "Alpha", Stamp, "Ann > MIR-S1 red");
        logs.Write("Local", "Alpha", Stamp, "EVE System > Channel changed to Local : HF3-TQ");
        var batch = logs.Tail.Poll(logs.Folder, ["North"], ["Alpha"]);
        // Only the new content comes back, and it comes back as live.
        Assert.Equal(["MIR-S1 red"], Bodies(batch.Live));
        Assert.Equal("HF3-TQ", batch.Locals[0].System);
    }

    [Fact]
    public void ANewChannelIsHistoryAndANewSessionOfAWatchedOneIsLive()
    {
        using var logs = new Logs();
        logs.Write("North", "Alpha", Stamp, "Bob > HF3-TQ red");
        logs.Write("South", "Alpha", Stamp, "Ann > MIR-S1 red");
        // South isn't listed yet, so only North is read.
        var first = logs.Tail.Poll(logs.Folder, ["North"], []);
        Assert.Equal(["HF3-TQ red"], Bodies(Assert.Single(first.ReplacedHistories).Lines));
        Assert.Empty(first.Live);

        // A later stamp starts a new North session.
        var next = logs.Write("North", "Alpha", "20261210_130000", "Bob > UYR-ZS red");
        var batch = logs.Tail.Poll(logs.Folder, ["North", "South"], []);
        // A new session of a channel already watched is live from its first line.
        Assert.Equal(["UYR-ZS red"], Bodies(batch.Live));
        // South, newly listed, is read as history.
        Assert.Equal(["MIR-S1 red"], Bodies(Assert.Single(batch.ReplacedHistories).Lines));
        // The newest session is the active intel file.
        Assert.Equal(next, batch.ActiveIntelFiles[0]);
    }

    [Fact]
    public void ErrorsSayWhatIsWrong()
    {
        using var logs = new Logs();
        var tail = new LogTail();
        // A folder that doesn't exist.
        Assert.Equal("Log folder can't be read", tail.Poll(Path.Combine(logs.Folder, "gone"), ["North"], []).Error);
        // An empty folder with channels wanted.
        Assert.Equal("Log Chat to File looks off", tail.Poll(logs.Folder, ["North"], []).Error);
        // Wanting no channels is not an error.
        Assert.Null(tail.Poll(logs.Folder, [], []).Error);

        logs.Write("Local", "Alpha", Stamp);
        var batch = tail.Poll(logs.Folder, ["North"], ["Alpha", "Bravo"]);
        // The folder has logs now, but none for North.
        Assert.Equal("No intel file for that channel", batch.Error);
        // Alpha's Local file has no channel change, so its system is null. Bravo has no file at
        // all.
        Assert.Equal([new LocalHit("Alpha", null, $"Local_{Stamp}_Alpha.txt", false), new LocalHit("Bravo", null, null, false)], batch.Locals);
    }

    [Fact]
    public void ChannelsInListsTheNewestSessionFirstAndLeavesOutLocal()
    {
        using var logs = new Logs();
        logs.Write("North", "Alpha", "20261210_120000");
        logs.Write("South", "Alpha", "20261211_120000");
        logs.Write("North", "Bravo", "20261209_120000");
        logs.Write("Local", "Alpha", "20261212_120000");
        // Newest session first, each channel once, with Local left out.
        Assert.Equal(["South", "North"], LogTail.ChannelsIn(logs.Folder));
        Assert.Empty(LogTail.ChannelsIn(Path.Combine(logs.Folder, "gone")));
        // Stem takes the channel from a path, Owner takes the listener, and SessionKey turns the
        // stamp's digits into a number.
        Assert.Equal(("North", "Alpha", 20261210120000L), (LogTail.Stem("x/North_20261210_120000_Alpha.txt"), LogTail.Owner("North_20261210_120000_Alpha.txt"), LogTail.SessionKey("North_20261210_120000_Alpha.txt")));
    }
}
