using System.Text;

namespace IntelWatcher.Tests;

/// <summary>
/// A chat-log folder written by hand, read the way App.PollAsync reads it: Poll, Apply, then
/// Replay and InstallReplay when Apply hands back a transcript, then Expire.
/// </summary>
public sealed class Logs : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each instance, deleted by Dispose.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("intel").FullName;
    public LogTail Tail { get; } = new();
    public Watch Watch { get; }
    /// <summary>
    /// Starts above zero because Chat treats a time of 0 as no clock and would skip the plus
    /// window.
    /// </summary>
    public long Now { get; set; } = 1_000_000;

    public Logs(string channels = "North") =>
        Watch = new Watch(new AppSettings { Folder = Folder, Channels = channels, One = { Name = "Alpha" }, Two = { Name = "Bravo" } });

    /// <summary>Starts a log as the game does: a header naming the channel and listener, then the lines.</summary>
    public string Write(string channel, string listener, string stamp, params string[] lines) =>
        WriteIn(Encoding.Unicode, channel, listener, stamp, lines);

    public string WriteIn(Encoding encoding, string channel, string listener, string stamp, params string[] lines)
    {
        var path = Path.Combine(Folder, $"{channel}_{stamp}_{listener}.txt");
        // Written the way the game writes a header, so ChannelName and ListenerName find their
        // values.
        var header = $"\r\n---\r\n  Channel Name:    {channel}\r\n  Listener:        {listener}\r\n---\r\n";
        // Encoding.Unicode is UTF-16 little-endian, written with a byte order mark.
        File.WriteAllText(path, header + string.Concat(lines.Select(Line)), encoding);
        return path;
    }

    public static void Append(string path, params string[] lines) =>
        File.AppendAllText(path, string.Concat(lines.Select(Line)), Encoding.Unicode);

    public static string Line(string text) => $"[ 2026.12.10 12:00:00 ] {text}\r\n";

    public List<Chat.Line>? Tick()
    {
        var settings = Watch.Settings;
        // Polls with the same channels and names the app passes.
        var batch = Tail.Poll(settings.Folder, settings.ChannelList(), [settings.One.Name, settings.Two.Name]);
        var replay = Watch.Apply(batch, Now);
        if (replay is not null)
        {
            // The ! operators assume the poll placed both characters.
            var (one, two) = Watch.Replay(replay, Watch.One.System!, Watch.Two.System!);
            Watch.InstallReplay(replay, one, two, batch, Now);
        }
        // Expire runs last, so a clear past its time goes in the same tick.
        Watch.Expire(Now);
        return replay;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
