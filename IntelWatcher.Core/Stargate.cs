/*
 * Resolves typed words to star systems and measures jumps between them, then keeps the watch state
 * for two characters and turns each intel line into marks on their maps. Stargate reads an
 * embedded JSON file of names and edges once, in its static constructor, into lookup tables and an
 * undirected adjacency list that Match, Nearest and JumpsFrom query. Watch.Apply takes each log
 * reading: it refreshes the per-file transcript, settles each character's system through SetSystem
 * (which relocates marks), and either returns a rebuilt transcript or feeds the live lines to
 * Ingest. Ingest passes every line to both Slots through ApplyLine, which classifies it with the
 * slot's per-speaker state and calls Engine to update marks, recording beeps in Heard, Flash and
 * AlertGeneration.
 */
namespace IntelWatcher;

/// The stargate map, and everything said about it. Built once from the data file embedded in the program.
public static class Stargate
{
    /// <summary>
    /// A system's id is its position in the JSON "names" array; Adjacent is indexed by the same
    /// ids.
    /// </summary>
    static readonly string[] Names;
    static readonly List<int>[] Adjacent;
    /// <summary>
    /// Upper-case name to the name as spelt in the file; a later duplicate overwrites an earlier
    /// one, as in Ids.
    /// </summary>
    static readonly Dictionary<string, string> Exact = new(StringComparer.Ordinal);
    /// <summary>
    /// Upper-case starts of three characters up to one short of the whole name, to every name
    /// sharing them. For "1ZBD-EU" the keys are 1ZB, 1ZBD, 1ZBD- and 1ZBD-E.
    /// </summary>
    static readonly Dictionary<string, string[]> Prefix = new(StringComparer.Ordinal);
    /// <summary>
    /// Every folded substring of four or more characters, the whole folded name included, to the
    /// names containing it.
    /// </summary>
    static readonly Dictionary<string, string[]> Buried = new(StringComparer.Ordinal);
    /// <summary>
    /// Folded substrings of exactly two or three characters. Match consults these only for words
    /// typed with a dash.
    /// </summary>
    static readonly Dictionary<string, string[]> Short = new(StringComparer.Ordinal);
    static readonly Dictionary<string, int> Ids = new(StringComparer.OrdinalIgnoreCase);

    static Stargate()
    {
        // A missing resource or bad JSON fails the type initializer, so every later use of
        // Stargate throws.
        using var stream = typeof(Stargate).Assembly.GetManifestResourceStream("stargate.json")
            ?? throw new InvalidOperationException("The stargate map is missing from the program.");
        using var document = System.Text.Json.JsonDocument.Parse(stream);
        var root = document.RootElement;
        var names = root.GetProperty("names");
        Names = new string[names.GetArrayLength()];
        var index = 0;
        // A null entry becomes an empty name, which still takes an id.
        foreach (var name in names.EnumerateArray()) Names[index++] = name.GetString() ?? "";

        var prefix = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var buried = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var shortCodes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        Adjacent = new List<int>[Names.Length];
        for (var id = 0; id < Names.Length; id++)
        {
            // Every list must exist before the edge loop, because an edge may name any id.
            Adjacent[id] = [];
            var name = Names[id];
            Ids[name] = id;
            var upper = name.ToUpperInvariant();
            Exact[upper] = name;
            // Stops short of the full length, which Exact already covers. Names of three
            // characters or fewer get no prefix keys.
            for (var length = 3; length < upper.Length; length++) Add(prefix, upper[..length], name);

            var folded = Fold(upper);
            for (var start = 0; start < folded.Length; start++)
            {
                for (var size = 2; size <= 3 && start + size <= folded.Length; size++)
                    Add(shortCodes, folded.Substring(start, size), name);
                for (var end = start + 4; end <= folded.Length; end++)
                    Add(buried, folded[start..end], name);
            }
        }
        // The lists are frozen into arrays, and Match hands back these same arrays on every call.
        foreach (var (key, value) in prefix) Prefix[key] = value.ToArray();
        foreach (var (key, value) in buried) Buried[key] = value.ToArray();
        foreach (var (key, value) in shortCodes) Short[key] = value.ToArray();

        // Each edge is a pair of ids and is added both ways. An id beyond the names array throws
        // here, failing the constructor.
        foreach (var edge in root.GetProperty("edges").EnumerateArray())
        {
            var a = edge[0].GetInt32();
            var b = edge[1].GetInt32();
            Adjacent[a].Add(b);
            Adjacent[b].Add(a);
        }
    }

    static void Add(Dictionary<string, List<string>> map, string key, string name)
    {
        // Keeps each name once per key, in id order.
        if (!map.TryGetValue(key, out var list)) map[key] = [name];
        else if (!list.Contains(name)) list.Add(name);
    }

    /// Stripped of dashes, with zeros read as O, so dashes and look-alike characters do not stand
    /// between a typed abbreviation and the system it names.
    static string Fold(string upper) => upper.Replace("-", "", StringComparison.Ordinal).Replace('0', 'O');

    /// <summary>
    /// An unknown name yields 0, the same value as the first system's id.
    /// </summary>
    public static int IdOf(string name) => Ids.TryGetValue(name, out var id) ? id : 0;
    /// <summary>
    /// False when either name is unknown.
    /// </summary>
    public static bool Linked(string left, string right) =>
        Ids.TryGetValue(left, out var a) && Ids.TryGetValue(right, out var b) && Adjacent[a].Contains(b);

    /// Every system the word might be meant to be.
    public static IReadOnlyList<string> Match(string token)
    {
        // Whitespace is trimmed before trailing asterisks, so " 1ZBD* " becomes "1ZBD". The first
        // table that hits wins: exact, then prefix, then buried, then short.
        var key = token.Trim().TrimEnd('*').ToUpperInvariant();
        if (key.Length == 0) return [];
        if (Exact.TryGetValue(key, out var name)) return [name];
        // Prefix keys are unfolded, so "1ZBD" reaches 1ZBD-EU here before the folded tables are
        // tried.
        if (key.Length >= 3 && Prefix.TryGetValue(key, out var starts)) return starts;
        var folded = Fold(key);
        if (folded.Length >= 4 && Buried.TryGetValue(folded, out var inside)) return inside;
        // A two- or three-character word counts only if typed with a dash: "ZB-" folds to "ZB" and
        // is looked up, while "ZB" alone returns nothing.
        if (token.Contains('-'))
        {
            if (folded.Length is >= 2 and <= 3 && Short.TryGetValue(folded, out var shortMatch)) return shortMatch;
        }
        return [];
    }

    /// The word spelt as a whole system name.
    public static bool IsExact(string token) => Exact.ContainsKey(token.Trim().TrimEnd('*').ToUpperInvariant());
    /// A start of a name rather than the whole of one: "1ZBD" reads as 1ZBD-EU, never as 1ZBD;
    /// short of the three letters two systems share a start, and typing "1Z" must settle nothing.
    public static bool IsPrefix(string token)
    {
        // The same normalisation as Match, so IsPrefix agrees with Match's prefix step.
        var key = token.Trim().TrimEnd('*').ToUpperInvariant();
        return key.Length >= 3 && Prefix.ContainsKey(key);
    }

    /// Which of the candidate systems is the nearest to home.
    public static string? Nearest(IReadOnlyList<string> candidates, string home)
    {
        // A single candidate is returned as is, before home or the candidate is checked against
        // the map.
        if (string.IsNullOrWhiteSpace(home) || candidates.Count == 0) return null;
        if (candidates.Count == 1) return candidates[0];
        if (!Ids.TryGetValue(home, out var from)) return null;
        var remaining = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Candidates unknown to the map are dropped. The dictionary ignores case, so spellings
        // differing only in case collapse into one entry; -1 marks one not reached yet.
        foreach (var candidate in candidates) if (Ids.ContainsKey(candidate)) remaining[candidate] = -1;
        if (remaining.Count == 0) return null;

        var distance = new Dictionary<int, int> { [from] = 0 };
        var queue = new Queue<int>();
        queue.Enqueue(from);
        var left = remaining.Count;
        // A breadth-first search from home, which stops once every known candidate has a distance.
        while (queue.Count > 0 && left > 0)
        {
            var node = queue.Dequeue();
            var steps = distance[node];
            // Each node is dequeued once, so a candidate records its shortest distance.
            if (remaining.TryGetValue(Names[node], out var known) && known < 0)
            {
                remaining[Names[node]] = steps;
                left--;
            }
            foreach (var next in Adjacent[node])
            {
                if (distance.ContainsKey(next)) continue;
                distance[next] = steps + 1;
                queue.Enqueue(next);
            }
        }
        string? answer = null;
        var fewest = int.MaxValue;
        var tied = false;
        // A candidate never reached keeps -1 and is skipped. Any tie at the fewest jumps gives
        // null: A at 2 and B at 2 yields null, while A at 1 and B at 3 yields A.
        foreach (var (name, steps) in remaining)
        {
            if (steps < 0) continue;
            if (steps < fewest) { answer = name; fewest = steps; tied = false; }
            else if (steps == fewest && !string.Equals(name, answer, StringComparison.OrdinalIgnoreCase)) tied = true;
        }
        return tied ? null : answer;
    }

    /// How far away every system is, within <paramref name="max"/> jumps.
    public static Dictionary<string, int> JumpsFrom(string home, int max = 8)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // An unknown home gives an empty result.
        if (!Ids.TryGetValue(home, out var start)) return result;
        var distance = new Dictionary<int, int> { [start] = 0 };
        var queue = new Queue<int>();
        queue.Enqueue(start);
        // Home is included at 0 jumps. Keys take the map's spelling, but lookups ignore case.
        result[Names[start]] = 0;
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            var steps = distance[node];
            // Systems exactly max jumps away are recorded but not expanded. With max 8, a system
            // nine jumps out is absent.
            if (steps >= max) continue;
            foreach (var next in Adjacent[node])
            {
                if (distance.ContainsKey(next)) continue;
                distance[next] = steps + 1;
                result[Names[next]] = steps + 1;
                queue.Enqueue(next);
            }
        }
        return result;
    }
}

/// One watched account as the engine sees it: the file it writes and how it earns a current system.
public sealed class Slot
{
    public string? System { get; set; }
    public string? LocalFile { get; set; }
    public string? Warn { get; set; }
    public List<Mark> Marks { get; set; } = [];
    /// <summary>
    /// Creates a Speaker on first use and keeps it. Names are compared case-sensitively.
    /// </summary>
    public Speaker SpeakerFor(string name) => _speakers.TryGetValue(name, out var kept) ? kept : _speakers[name] = new Speaker();
    public void ClearSpeakers() => _speakers.Clear();
    public void ReplaceSpeakers(Dictionary<string, Speaker> speakers)
    {
        _speakers.Clear();
        // Takes the given Speaker objects themselves, not copies.
        foreach (var (key, value) in speakers) _speakers[key] = value;
    }
    readonly Dictionary<string, Speaker> _speakers = new(StringComparer.Ordinal);
}

/// Watch state and every rule applied to it: what was heard, which files are followed, the
/// system under each character and the marks planted on the two maps.
public sealed class Watch
{
    /// <summary>
    /// Lines heard, per intel file path, with paths compared without regard to case.
    /// </summary>
    private readonly Dictionary<string, List<Chat.Line>> _transcript = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ingest drops a line whose body equals the previous one, whoever sent it.
    /// </summary>
    private string _lastBody = "";
    public Slot One { get; } = new();
    public Slot Two { get; } = new();
    public IReadOnlyList<string> IntelFiles { get; private set; } = [];
    public IReadOnlyList<string> ChannelNames { get; private set; } = [];
    public string LastIntel { get; private set; } = "";
    public string? LogError { get; private set; }
    public int LogCount { get; private set; }
    /// <summary>
    /// Each beep is appended here; nothing in Watch clears it.
    /// </summary>
    public List<(int Index, double Volume, bool Spike)> Heard { get; } = [];
    /// <summary>
    /// Index of the map an alert belongs to, set only while both characters are open.
    /// </summary>
    public int? Flash { get; private set; }
    public int AlertGeneration { get; private set; }
    public bool Running { get; private set; } = true;

    public Watch(AppSettings settings) => Settings = settings;
    public AppSettings Settings { get; }
    /// <summary>
    /// Any index other than 1 gives One.
    /// </summary>
    public Slot SlotAt(int index) => index == 1 ? Two : One;
    public int OpenCount()
    {
        var open = 0;
        if (Settings.One.Open) open++;
        if (Settings.Two.Open) open++;
        return open;
    }
    public void Stop() { Running = false; Flash = null; }
    public void Start() { Running = true; }
    public void ClearFlash() => Flash = null;

    /// Apply one reading of the logs. Returns the whole transcript when it has been rewritten,
    /// which needs redrawing from scratch, and null otherwise.
    public List<Chat.Line>? Apply(LogBatch batch, long now)
    {
        LogError = batch.Error;
        LogCount = batch.FileCount;
        IntelFiles = batch.ActiveIntelFiles.Select(file => System.IO.Path.GetFileName(file) ?? file).ToList();
        ChannelNames = batch.ChannelNames.ToList();

        var replaced = false;
        // A replaced history, or a file that is no longer active, forces the whole transcript to
        // be rebuilt.
        foreach (var (file, history) in batch.ReplacedHistories)
        {
            _transcript[file] = history;
            replaced = true;
        }
        var active = new HashSet<string>(batch.ActiveIntelFiles, StringComparer.OrdinalIgnoreCase);
        // ToList snapshots the keys so entries can be removed during the loop.
        foreach (var file in _transcript.Keys.ToList())
        {
            if (active.Contains(file)) continue;
            _transcript.Remove(file);
            replaced = true;
        }

        // Each character's system comes from the Local file whose listener matches its name,
        // ignoring case.
        for (var slot = 0; slot < 2; slot++)
        {
            var wanted = Settings.Character(slot).Name.Trim();
            var hit = batch.Locals.FirstOrDefault(item => item.Listener.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (wanted.Length == 0)
            {
                SetSystem(slot, null, null, now, ref replaced);
                SlotAt(slot).Warn = "No Local file for that name";
            }
            else if (batch.Locals.Count == 0)
            {
                if (batch.Error != null) SetSystem(slot, null, null, now, ref replaced);
            }
            else if (!wanted.Equals(hit.Listener, StringComparison.OrdinalIgnoreCase))
            {
                SetSystem(slot, null, null, now, ref replaced);
                SlotAt(slot).Warn = "No Local file for that name";
            }
            else
            {
                // When the match is not Found, the warning is set but the reported system is still
                // applied.
                SlotAt(slot).Warn = hit.Found ? null : "No Local file for that name";
                SetSystem(slot, hit.System, hit.File, now, ref replaced);
            }
        }
        // When anything was rewritten, this reading's live lines are not ingested here;
        // InstallReplay is the method that runs them after speakers are rebuilt.
        if (replaced) return Transcript();
        ApplyLive(batch, now);
        return null;
    }

    /// Put a recorded session in place of what the slots had heard.
    public void InstallReplay(List<Chat.Line> lines, Dictionary<string, Speaker> one, Dictionary<string, Speaker> two, LogBatch batch, long now)
    {
        // Speakers are replaced before ApplyLive, so live lines are classified against the
        // replayed state.
        One.ReplaceSpeakers(one);
        Two.ReplaceSpeakers(two);
        // Seeds the duplicate filter with the last replayed body, so a repeat of it in the live
        // lines is dropped.
        _lastBody = lines.Count == 0 ? "" : lines[^1].Body;
        ApplyLive(batch, now);
    }

    /// Everything in `lines` run through the live path with replay off.
    public static (Dictionary<string, Speaker> One, Dictionary<string, Speaker> Two) Replay(List<Chat.Line> lines, string homeOne, string homeTwo) =>
        (ReplaySlot(lines, homeOne), ReplaySlot(lines, homeTwo));

    /// <summary>
    /// Only classifies lines, with time 0, to rebuild speaker state. No marks or alerts are
    /// produced, and ClearLast resets LastSystem as ApplyLine does.
    /// </summary>
    static Dictionary<string, Speaker> ReplaySlot(List<Chat.Line> lines, string home)
    {
        var speakers = new Dictionary<string, Speaker>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            if (!speakers.TryGetValue(line.Speaker, out var kept)) speakers[line.Speaker] = kept = new Speaker();
            if (Chat.Classify(line.Body, kept, home, 0) is IntelAction.ClearLast) kept.LastSystem = null;
        }
        return speakers;
    }

    private void ApplyLive(LogBatch batch, long now)
    {
        for (var index = 0; index < batch.Live.Count; index++)
        {
            var line = batch.Live[index];
            // LiveFiles runs parallel to Live. A line without a file is still ingested but kept in
            // no transcript.
            var file = index < batch.LiveFiles.Count ? batch.LiveFiles[index] : "";
            if (file.Length > 0)
            {
                if (!_transcript.TryGetValue(file, out var history)) _transcript[file] = history = [];
                history.Add(line);
            }
            Ingest(line.Speaker, line.Body, now);
        }
    }

    /// One intel line, by whoever sent it.
    public void Ingest(string speakerName, string body, long now)
    {
        // Stopped watches ignore lines entirely, so no speaker state is updated while paused.
        if (!Running || body == _lastBody) return;
        _lastBody = body;
        for (var index = 0; index < 2; index++) ApplyLine(index, speakerName, body, now, true);
    }

    public void Expire(long now)
    {
        One.Marks = Engine.Expire(One.Marks, now);
        Two.Marks = Engine.Expire(Two.Marks, now);
    }

    public void Relocate(int index, long now)
    {
        var slot = SlotAt(index);
        if (slot.System == null) return;
        var character = Settings.Character(index);
        // Marks are re-measured against distances up to 10 jumps from the new system.
        var outcome = Engine.Relocate(slot.Marks, character.ToWatcher(), Stargate.JumpsFrom(slot.System, 10), now);
        if (!Live(index))
        {
            // Dim, mute or pause: these move with us but stay quiet.
            slot.Marks = outcome.Beep == null
                ? outcome.Marks
                : outcome.Marks.Select(mark => mark.System.Equals(outcome.Beep.System, StringComparison.OrdinalIgnoreCase) ? mark with { Drawn = false, Played = false } : mark).ToList();
            return;
        }
        // Only a live character's relocation beeps and is recorded.
        slot.Marks = outcome.Marks;
        if (outcome.Beep != null) NoteBeep(index, outcome.Beep.Volume, outcome.Beep.Kind == MarkKind.Spike);
    }

    /// Put a contact on the map as though it had been reported in local.
    public Mark? PlaceTest(int index, string system, int jumps, string line, long now)
    {
        if (!Running) return null;
        var slot = SlotAt(index);
        // Any existing mark on that system is dropped first, so the test mark replaces it rather
        // than merging. It is a single non-spike contact with no pilots.
        var outcome = Engine.AcceptContact(slot.Marks.Where(mark => !mark.System.Equals(system, StringComparison.OrdinalIgnoreCase)).ToList(),
            Settings.Character(index).ToWatcher(), new ContactHit(system, 1, line, jumps, false, null), now);
        // A closed character's marks stay unchanged, yet its beep is still returned and
        // AlertGeneration still rises.
        if (Settings.Character(index).Open) slot.Marks = outcome.Marks;
        LastIntel = line;
        AlertGeneration++;
        if (outcome.Beep != null && OpenCount() > 1 && Settings.Character(index).Open) Flash = index;
        return outcome.Beep;
    }

    public void RemoveMarks(IReadOnlyList<(int Index, string System)> planted)
    {
        // The pairs are grouped by character, and each character loses its marks on the named
        // systems.
        foreach (var index in planted.Select(item => item.Index).Distinct())
        {
            var names = planted.Where(item => item.Index == index).Select(item => item.System).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var slot = SlotAt(index);
            slot.Marks = slot.Marks.Where(mark => !names.Contains(mark.System)).ToList();
        }
        LastIntel = "";
    }

    private void SetSystem(int index, string? system, string? file, long now, ref bool rebuild)
    {
        var slot = SlotAt(index);
        // The comparison ignores case, so a change only in case neither rebuilds nor relocates.
        var changed = !string.Equals(slot.System, system, StringComparison.OrdinalIgnoreCase);
        slot.System = system;
        // The file is updated even when the system is unchanged.
        slot.LocalFile = file;
        if (!changed) return;
        rebuild = true;
        // Relocate reads slot.System, so the assignment above must come first. A null system
        // clears nothing here.
        if (system != null) Relocate(index, now);
    }
    private List<Chat.Line> Transcript()
    {
        var lines = new List<Chat.Line>();
        // Files are concatenated in LogTail.SessionKey order, not in dictionary order.
        foreach (var file in _transcript.Keys.OrderBy(LogTail.SessionKey)) lines.AddRange(_transcript[file]);
        return lines;
    }
    private void ApplyLine(int index, string speakerName, string body, long now, bool alert)
    {
        var slot = SlotAt(index);
        var speaker = slot.SpeakerFor(speakerName);
        // Classify runs for every line, live or not, so speaker state keeps pace even while muted.
        var action = Chat.Classify(body, speaker, slot.System, now);
        if (action is IntelAction.Ignore || !alert) return;
        if (action is IntelAction.ClearLast clearLast)
        {
            // Taken whether or not this character watches.
            var last = speaker.LastSystem;
            // The speaker's last system is consumed even when the mark it refers to is not
            // cleared.
            speaker.LastSystem = null;
            if (!Live(index) || slot.System == null || last == null) return;
            if (action is not IntelAction.Plus) LastIntel = clearLast.Raw;
            slot.Marks = Engine.AcceptClear(slot.Marks, last, clearLast.Raw, now);
            return;
        }
        // LastIntel is updated before the Live check, so a muted or closed character still shows
        // the last report.
        if (action is not IntelAction.Plus) LastIntel = action.Raw;
        if (!Live(index) || slot.System == null) return;
        // Contacts more than 10 jumps away, or in unknown systems, are dropped by TakeContact and
        // Promote.
        var distance = Stargate.JumpsFrom(slot.System, 10);
        switch (action)
        {
            case IntelAction.Contact contact: TakeContact(index, contact.System, contact.Count, contact.Raw, false, contact.Pilots, distance, now); break;
            case IntelAction.Spike spike: TakeContact(index, spike.System, spike.Count, spike.Raw, true, spike.Pilots, distance, now); break;
            case IntelAction.Clear clear: slot.Marks = Engine.AcceptClear(slot.Marks, clear.System, clear.Raw, now); break;
            case IntelAction.Move move:
                // A move clears its origin, then reports a single contact at its destination.
                if (move.From != null) slot.Marks = Engine.AcceptClear(slot.Marks, move.From, move.Raw, now);
                if (move.To != null) TakeContact(index, move.To, 1, move.Raw, false, move.Pilots, distance, now);
                break;
            case IntelAction.Plus plus:
                // A plus applies to the system the same speaker last reported, and does nothing
                // when there is none.
                if (speaker.ReportedSystem != null) Promote(index, speaker.ReportedSystem, plus.Count, plus.Raw, distance, now);
                break;
        }
    }
    private void TakeContact(int index, string system, int count, string line, bool spike, IReadOnlyList<PilotLink> pilots, Dictionary<string, int> distance, long now)
    {
        if (!distance.TryGetValue(system, out var jumps)) return;
        var slot = SlotAt(index);
        var outcome = Engine.AcceptContact(slot.Marks, Settings.Character(index).ToWatcher(), new ContactHit(system, count, line, jumps, spike, pilots), now);
        slot.Marks = outcome.Marks;
        if (outcome.Beep != null) NoteBeep(index, outcome.Beep.Volume, outcome.Beep.Kind == MarkKind.Spike);
    }
    private void Promote(int index, string system, int count, string line, Dictionary<string, int> distance, long now)
    {
        if (!distance.TryGetValue(system, out var jumps)) return;
        var slot = SlotAt(index);
        var outcome = Engine.PromoteSpike(slot.Marks, Settings.Character(index).ToWatcher(), system, count, line, jumps, now);
        slot.Marks = outcome.Marks;
        if (outcome.Beep != null) NoteBeep(index, outcome.Beep.Volume, true);
    }
    private void NoteBeep(int index, double volume, bool spike)
    {
        // Every beep bumps the generation and is queued in Heard with its volume and whether it
        // was a spike.
        AlertGeneration++;
        Heard.Add((index, volume, spike));
        if (OpenCount() > 1) Flash = index; // say which map the alert was for, not just that one fired
    }
    /// <summary>
    /// Alerts need the watch running and the character open and not muted.
    /// </summary>
    private bool Live(int index) { var c = Settings.Character(index); return Running && c.Open && !c.Muted; }
}
