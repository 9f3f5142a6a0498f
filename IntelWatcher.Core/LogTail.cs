using System.Text;
using System.Text.RegularExpressions;

namespace IntelWatcher;

/// <summary>
/// One pass over the game's chat logs: the intel channels we are watching and the local system
/// each listener last reported. It reads only what it has not read before.
///
/// Every file read starts at the byte after the last one read, and a file only needs reading
/// again if it has grown.
/// </summary>
public sealed class LogTail
{
    /// <summary>How a log file is encoded. The game has written both UTF-16 and UTF-8.</summary>
    private enum Kind { Utf16, Utf8 }
    /// <summary>
    /// Per file, the byte just after the last complete line read.
    /// </summary>
    private readonly Dictionary<string, long> _offset = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Files whose past has been read once; a file leaves this set only when it shrinks or on
    /// Reset.
    /// </summary>
    private readonly HashSet<string> _primed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Stems the last pass followed. A file first seen under one of these is read as live;
    /// a file first seen under any other stem is handed over as history.</summary>
    private readonly HashSet<string> _watchedStems = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string? Channel, string? Listener)> _headers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Kind> _kind = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per Local file: its length at the last look, the bytes consumed, and the system found.
    /// </summary>
    private readonly Dictionary<string, (long Length, long Read, string? System)> _local = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The stamp is an underscore, 8 digits, an underscore and 6 digits, ending the name or
    /// followed by another underscore; Stem is the text before it and Owner the text after.
    /// </summary>
    private static readonly Regex Session = new(@"_(\d{8})_(\d{6})(?:_|$)", RegexOptions.Compiled);
    /// <summary>The channel a log file belongs to: its name up to the session stamp.</summary>
    public static string Stem(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        Match m = Session.Match(name);
        return m.Success ? name[..m.Index] : name;
    }

    /// <summary>Who wrote a log: the part of its name after the session stamp.</summary>
    public static string Owner(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        Match m = Session.Match(name);
        // Owner excludes the underscore after the stamp; a name with no stamp has no owner.
        return m.Success ? name[(m.Index + m.Length)..] : "";
    }

    /// <summary>The session a log file was started in: the date and time in its name. A session is a file.</summary>
    public static long SessionKey(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        Match m = Session.Match(name);
        // Both digit groups are joined into one number, date before time, so keys compare by date
        // first and then time.
        if (m.Success && long.TryParse(m.Groups[1].Value + m.Groups[2].Value, out long key)) return key;
        try { return File.GetLastWriteTimeUtc(path).Ticks; }                 // where a hand written file has no stamp
        catch (Exception) { return 0; }
    }

    /// <summary>Start again: nothing read so far matters.</summary>
    public void Reset()
    {
        _offset.Clear();
        _primed.Clear();
        _watchedStems.Clear();
        _headers.Clear();
        _kind.Clear();
        _local.Clear();
    }

    /// <summary>
    /// Reads the chosen folder once. For every chosen channel it follows the newest file of each
    /// pilot, and for every listener it reads the newest <c>Local</c> log that names that listener
    /// to find the system they are in. It also reports which intel files are live.
    /// </summary>
    public LogBatch Poll(string folder, IReadOnlyList<string> channels, IReadOnlyList<string> listeners)
    {
        var batch = new LogBatch();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            batch.Error = "Log folder can't be read";                // a folder path is not something to put in front of a person
            return batch;
        }

        string[] all;
        try
        {
            all = Directory.GetFiles(folder, "*.txt");
        }
        catch (Exception)
        {
            batch.Error = "Log folder can't be read";
            return batch;
        }

        batch.FileCount = all.Length;
        FillChannels(all, batch.ChannelNames);

        // A copy of the stems the last pass followed, taken before _watchedStems is rebuilt below;
        // a new file is sent to live or to history against it.
        var watched = new HashSet<string>(_watchedStems, StringComparer.OrdinalIgnoreCase);
        var active = new List<string>();
        var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string selected in channels)
        {
            // The newest file per channel stem and pilot. Intel.<Name> and <Name> both count
            // as the chosen channel.
            var newest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in all)
            {
                string stem = Stem(file);
                if (!StemMatches(selected, stem)) continue;
                long date = SessionKey(file);
                // Keyed by stem and owner, so each pilot's newest file is followed even when
                // several pilots log the same channel.
                string key = stem + "\n" + Owner(file);            // per pilot, so each pilot's own log is read
                // On equal keys the file listed later wins.
                if (!newest.TryGetValue(key, out string? kept) || date >= SessionKey(kept))
                    newest[key] = file;
            }
            foreach (string file in newest.Values)
            {
                string stem = Stem(file);
                // A file that fails to read still counts as active and its stem as followed; the
                // pass carries on with the next.
                try { FollowIntel(file, batch, watched.Contains(stem)); }
                catch (Exception) { batch.Error = "A log file can't be read"; }
                active.Add(file);
                stems.Add(stem);
            }
        }
        // A file can match more than one selected channel, as with Name and Intel.Name both
        // chosen, so repeats are removed.
        var live = active.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        batch.ActiveIntelFiles.AddRange(live);

        // Rebuilt from this pass alone: a channel dropped and chosen again later has the files it
        // has not yet read handed over as history.
        _watchedStems.Clear();
        foreach (string stem in stems) _watchedStems.Add(stem);

        // Local is per listener, per session: the freshest log that names the listener wins.
        var names = listeners.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string listener in names)
        {
            string? newest = null;
            long newestKey = long.MinValue;
            foreach (string file in all)
            {
                if (Path.GetFileName(file).StartsWith("Local_", StringComparison.OrdinalIgnoreCase))
                {
                    var (_, writer) = Header(file);
                    if (writer is not null && writer.Equals(listener, StringComparison.OrdinalIgnoreCase))
                    {
                        long session = SessionKey(file);
                        // >= so among equal keys the file listed later wins.
                        if (session >= newestKey) { newest = file; newestKey = session; }
                    }
                }
            }
            // A listener with no Local log is still reported, with Found false.
            if (newest is null) { batch.Locals.Add(new LocalHit(listener, null, null, false)); continue; }
            try
            {
                string? system = ReadLocalSystem(newest);
                batch.Locals.Add(new LocalHit(listener, system, Path.GetFileName(newest), system is not null));
            }
            catch (Exception)
            {
                batch.Error = "A log file can't be read";
                batch.Locals.Add(new LocalHit(listener, null, Path.GetFileName(newest), false));
            }
        }

        // A read error already set is kept; an empty folder is only an error when some channel or
        // listener was asked for.
        if (batch.Error is null && all.Length == 0 && (channels.Count > 0 || names.Count > 0))
            batch.Error = "Log Chat to File looks off";              // no logs at all, so the game is not writing them here
        else if (batch.Error is null && channels.Count > 0 && live.Count == 0 && all.Length > 0)
            batch.Error = "No intel file for that channel";
        return batch;
    }

    /// <summary>
    /// The channels in a folder, newest session first, so a dialog can offer them as choices.
    /// </summary>
    public static IReadOnlyList<string> ChannelsIn(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return Array.Empty<string>();
        string[] all;
        try { all = Directory.GetFiles(folder, "*.txt"); }
        catch (Exception) { return Array.Empty<string>(); }
        var names = new List<string>();
        FillChannels(all, names);
        return names;
    }

    private static void FillChannels(IEnumerable<string> files, ICollection<string> into)
    {
        // Newest session per name, and Local is not a channel.
        var newest = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            string name = Stem(file);
            // Files whose whole name is a stamp have an empty stem and offer no channel.
            if (name.Length == 0 || name.Equals("Local", StringComparison.OrdinalIgnoreCase)) continue;
            long date = SessionKey(file);
            if (!newest.TryGetValue(name, out long seen) || date > seen) newest[name] = date;
        }
        foreach (string name in newest.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => pair.Key))
            into.Add(name);
    }

    /// <summary>
    /// Whether a log belongs to the selected channel, by its file name or by the channel name in its header,
    /// with or without the <c>Intel.</c> prefix.
    /// </summary>
    public static bool ChannelMatches(string selected, string stem, string? header) =>
        stem.Equals(selected, StringComparison.OrdinalIgnoreCase)
            || header is not null && header.Equals(selected, StringComparison.OrdinalIgnoreCase)
            || stem.Equals("Intel." + selected, StringComparison.OrdinalIgnoreCase)
            || header is not null && selected.Equals("Intel." + header, StringComparison.OrdinalIgnoreCase);

    /// <summary>The file's own name is the channel it is: <c>Intel.&lt;Name&gt;</c> and <c>&lt;Name&gt;</c> both match.</summary>
    private static bool StemMatches(string selected, string stem) =>
        stem.Equals(selected, StringComparison.OrdinalIgnoreCase)
            || stem.Equals("Intel." + selected, StringComparison.OrdinalIgnoreCase)
            || selected.Equals("Intel." + stem, StringComparison.OrdinalIgnoreCase);

    private void FollowIntel(string file, LogBatch batch, bool liveIfNew)
    {
        // A file seen for the first time has its whole past read once, then only what is added.
        if (!_primed.Contains(file))
        {
            // The first sweep of a file: its whole past.
            string past = ReadComplete(file, 0, out long end);
            _offset[file] = end;
            _primed.Add(file);
            var lines = Lines(past);
            if (liveIfNew)
                foreach (Chat.Line line in lines)                    // a channel already being watched: its new file is live
                {
                    batch.Live.Add(line);
                    batch.LiveFiles.Add(file);
                }
            else batch.ReplacedHistories.Add((file, lines));         // a newly chosen channel: its past is history
            return;
        }

        long length = new FileInfo(file).Length;
        long offset = _offset.GetValueOrDefault(file);

        // _kind is dropped too, so the restarted file's encoding is detected afresh.
        if (length < offset)                                         // the file got smaller: a new session under the same name, or a cleared log
        {
            _primed.Remove(file);
            _kind.Remove(file);
            FollowIntel(file, batch, liveIfNew);                     // read it from the top
            return;
        }
        if (length == offset) return;                                // nothing added

        string text = ReadComplete(file, offset, out long consumed);
        _offset[file] = consumed;
        foreach (Chat.Line line in Lines(text))
        {
            batch.Live.Add(line);
            batch.LiveFiles.Add(file);
        }
    }

    /// <summary>The parseable lines of a piece of log: EVE's one-line header and the blank left after the last newline both parse to nothing.</summary>
    private static List<Chat.Line> Lines(string text)
    {
        var lines = new List<Chat.Line>();
        foreach (string raw in text.Split('\n'))
        {
            if (Chat.ParseLine(raw) is { Body.Length: > 0 } line) lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// The system a chat log says its pilot is in. Only what was added since the last read is parsed;
    /// if nothing new names a system, the one found before is kept. A file that shrank is read from the beginning.
    /// </summary>
    private string? ReadLocalSystem(string file)
    {
        long length = new FileInfo(file).Length;
        _local.TryGetValue(file, out var cached);
        // Nothing grew since the last read: the system found then still stands.
        if (cached.Length == length && cached.Read >= length) return cached.System;

        // A shrunk file is read from byte 0, and the system found before is forgotten.
        long offset = length < cached.Read ? 0 : cached.Read;
        string? last = offset == 0 ? null : cached.System;
        string text = ReadComplete(file, offset, out long consumed);
        // Not one complete line yet: nothing to remember, so it is read again next time.
        if (length > text.Length && offset == 0 && text.IndexOf('\n') < 0) return null;

        string? system = Chat.LatestLocalSystem(text) ?? last;
        _local[file] = (length, consumed, system);
        return system;
    }

    /// <summary>
    /// Reads a log from <paramref name="start"/> to the last complete line, sharing the file with the
    /// game that is still writing it. A partly written last line is held back - <paramref name="consumed"/>
    /// stays before it, and it is read whole next time round.
    /// </summary>
    private string ReadComplete(string path, long start, out long consumed)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (source.Length < start) start = 0;                        // the file started again under the same name
        return KindOf(path, source) == Kind.Utf8 ? ReadUtf8(source, start, out consumed) : ReadUtf16(source, start, out consumed);
    }

    private Kind KindOf(string path, FileStream stream)
    {
        if (_kind.TryGetValue(path, out Kind known)) return known;

        // At most the first 8192 bytes are sampled, and the position is put back to 0 for the
        // caller.
        int sample = (int)Math.Min(8192, stream.Length);
        byte[] head = new byte[sample];
        int read = stream.Read(head, 0, sample);
        stream.Position = 0;
        Kind kind = Detect(head, read);
        // Cached only once bytes were read, so an empty file is detected again when it has
        // content.
        if (read > 0) _kind[path] = kind;
        return kind;
    }

    private static string ReadUtf16(FileStream stream, long start, out long consumed)
    {
        stream.Position = start;
        // One read takes at most int.MaxValue bytes; consumed stops before anything left, so the
        // rest is read next pass.
        int bytes = (int)Math.Min(int.MaxValue, stream.Length - start);
        byte[] buffer = new byte[bytes];
        int read = stream.Read(buffer, 0, bytes);

        // The byte order mark is looked for only at the start of the file.
        int skip = start == 0 && read >= 2 && buffer[0] == 0xFF && buffer[1] == 0xFE ? 2 : 0;
        // An odd trailing byte is half a character: with skip 2 and 7 bytes read, count is 2 + 5 /
        // 2 * 2 = 6.
        int count = skip + (read - skip) / 2 * 2;                    // a line the writer has not finished is kept for the next look
        if (count <= skip) { consumed = start == 0 ? skip : start; return ""; }

        string text = Encoding.Unicode.GetString(buffer, skip, count - skip);
        int newline = text.LastIndexOf('\n');
        if (newline < 0) { consumed = start == 0 ? skip : start; return ""; }

        string complete = text[..(newline + 1)];
        consumed = (start == 0 ? skip : start) + Encoding.Unicode.GetByteCount(complete);
        return complete;
    }

    /// <summary>A UTF-8 log's complete lines, in the same terms as <see cref="ReadUtf16"/>.</summary>
    private static string ReadUtf8(FileStream stream, long start, out long consumed)
    {
        stream.Position = start;
        int bytes = (int)Math.Min(int.MaxValue, stream.Length - start);
        byte[] buffer = new byte[bytes];
        int read = stream.Read(buffer, 0, bytes);

        int skip = start == 0 && read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF ? 3 : 0;
        int newline = -1;                                            // a line the writer has not finished is kept for the next look
        // A newline byte never occurs inside a multi-byte UTF-8 character, so cutting after the
        // last one never splits a character.
        for (int i = read - 1; i >= skip; i--)
        {
            if (buffer[i] != '\n') continue;
            newline = i;
            break;
        }
        if (newline < 0) { consumed = start == 0 ? skip : start; return ""; }

        // With a byte order mark start is 0 and newline already counts its three bytes, so
        // consumed covers them too.
        consumed = start + newline + 1;                              // up to and including the newline byte
        return Encoding.UTF8.GetString(buffer, skip, newline - skip + 1);
    }

    /// <summary>The channel a log file says it is, and who wrote it: read from its first bytes only.</summary>
    private (string? Channel, string? Listener) Header(string path)
    {
        // Once cached, a header is not read again until Reset.
        if (_headers.TryGetValue(path, out var seen)) return seen;

        string? text;
        long bytes = 0;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            bytes = stream.Length;
            int sample = (int)Math.Min(8192, bytes);
            byte[] head = new byte[sample];
            int read = stream.Read(head, 0, sample);
            Kind kind = _kind.TryGetValue(path, out Kind known) ? known : Detect(head, read);
            if (read > 0) _kind[path] = kind;
            text = kind == Kind.Utf8 ? Utf8Prefix(head, read) : Utf16Prefix(head, read);
        }
        catch (Exception) { return (null, null); }

        var header = (Chat.ChannelName(text), Chat.ListenerName(text));
        if (header.Item1 is not null || bytes > 512) _headers[path] = header;    // a small file without a channel name may still be getting its header
        return header;
    }

    /// <summary>Decodes up to the last even byte, so a character cut in half is not misread as another one.</summary>
    private static string Utf16Prefix(byte[] buffer, int read)
    {
        int skip = read >= 2 && buffer[0] == 0xFF && buffer[1] == 0xFE ? 2 : 0;
        int count = skip + (read - skip) / 2 * 2;
        return count <= skip ? "" : Encoding.Unicode.GetString(buffer, skip, count - skip);
    }

    /// <summary>A UTF-8 log may carry a byte order mark; read past it rather than into the header.</summary>
    private static string Utf8Prefix(byte[] buffer, int read)
    {
        int skip = read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF ? 3 : 0;
        return skip >= read ? "" : Encoding.UTF8.GetString(buffer, skip, read - skip);
    }

    private static Kind Detect(byte[] buffer, int read)
    {
        if (read >= 2 && buffer[0] == 0xFF && buffer[1] == 0xFE) return Kind.Utf16;
        if (read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF) return Kind.Utf8;

        int odd = 0, pairs = read / 2;
        // Text of single-byte characters in UTF-16LE has a zero at every odd index; more than a
        // third zero over more than 8 pairs counts as UTF-16, and a read of 17 bytes or fewer as
        // UTF-8.
        for (int i = 1; i < read; i += 2) if (buffer[i] == 0) odd++;
        return pairs > 8 && odd > pairs / 3 ? Kind.Utf16 : Kind.Utf8;
    }
}
