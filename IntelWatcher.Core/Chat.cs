using System.Text.RegularExpressions;

namespace IntelWatcher;

/// <summary>
/// Everything the watcher knows about EVE chat logs — the wire format and the
/// intel-bot grammar.
/// </summary>
public static partial class Chat
{
    /// <summary>How long after a report a bare "+n" still counts toward it.</summary>
    public const long PlusWindowMs = 5 * 60 * 1000;

    /// <summary>One log line's speaker and text, or null for channel headers/noise.</summary>
    public readonly record struct Line(string Speaker, string Body);

    /// <summary>Parses one chat-log line into a speaker and text.</summary>
    public static Line? ParseLine(string line)
    {
        // Trim removes the trailing \r, but not U+FEFF, so the byte order mark is stripped
        // separately.
        var cleaned = line.Trim().TrimStart('\uFEFF');
        // The speaker match is lazy, so it stops at the first " > "; any later ">" stays in the
        // body.
        var match = LinePattern().Match(cleaned);
        if (!match.Success) return null;
        return new Line(match.Groups[1].Value.Trim(), match.Groups[2].Value.Trim());
    }

    /// <summary>The channel listener named in an EVE chat-log header, or null when absent.</summary>
    public static string? ListenerName(string text) =>
        ListenerPattern().Match(text) is { Success: true } match
            ? match.Groups[1].Value.Trim() : null;

    /// <summary>The channel named in an EVE chat-log header, or null when absent.</summary>
    public static string? ChannelName(string text) =>
        ChannelPattern().Match(text) is { Success: true } match
            ? match.Groups[1].Value.Trim() : null;

    /// <summary>The newest Local system named anywhere in a resumed tail.</summary>
    public static string? LatestLocalSystem(string text)
    {
        string? latest = null;
        foreach (Match match in LocalChangePattern().Matches(text))
        {
            var token = match.Groups[1].Value;
            var candidates = Stargate.Match(token);
            // A token with a single match takes its canonical name; otherwise the raw token is
            // kept.
            latest = candidates is [var only] ? only : token;
        }
        return latest;
    }

    /// <summary>
    /// Classifies one chat line.
    ///
    /// State is per speaker: "<system> cl" and bare "no one" update the system the
    /// speaker was last heard in, and a jump carries them to the next.
    ///
    /// Spike tracking rule: any chat containing "spike"/"spiking" reports a spike in the
    /// located system. A lone "+n" only counts when the speaker's last intel report is
    /// still fresh (within PlusWindowMs).
    /// </summary>
    public static IntelAction Classify(string body, Speaker speaker, string home, long now = 0)
    {
        // Linked names and the member list that follows count too: a pilot does not
        // stop being present because his name was clickable.
        var pilots = Pilots(body);
        // Pilots are read from the raw body first, because stripping the tags keeps only the link
        // text.
        var display = UrlTagPattern().Replace(body.Trim(), "");
        // A '?' anywhere, a link, or a killmail makes the whole line ignored, as does a blank
        // line.
        if (display.Length == 0 || display.Contains('?') || LinkPattern().IsMatch(display))
            return new IntelAction.Ignore();

        // A bare "+n" is checked before anything else; nine digits at most keeps int.Parse below
        // int.MaxValue.
        var plusOnly = PlusOnlyPattern().Match(display);
        if (plusOnly.Success)
        {
            if (!Fresh(speaker, now)) return new IntelAction.Ignore();
            speaker.LastWasSpike = true;
            // A plus renews ReportedAt, so each one extends the window; a time of 0 leaves the
            // time unchanged.
            if (now != 0) speaker.ReportedAt = now;
            return new IntelAction.Plus(int.Parse(plusOnly.Groups[1].Value), display);
        }

        var jumped = JumpedPattern().Match(display);
        if (jumped.Success)
        {
            // Read before ForgetReport and Remember overwrite the speaker's state.
            var from = speaker.LastSystem;
            var to = ResolveToken(jumped.Groups[1].Value, home);
            // If the destination does not resolve, the speaker keeps LastSystem but has no report
            // left.
            ForgetReport(speaker);
            if (to != null) Remember(speaker, to, now, spike: false);
            return new IntelAction.Move(from, to, display) { Pilots = pilots };
        }

        if (NoOnePattern().IsMatch(display))
        {
            var system = Locate(display, home);
            ForgetReport(speaker);
            if (system == null) return new IntelAction.ClearLast(display);
            speaker.LastSystem = system;
            return new IntelAction.Clear(system, display);
        }

        if (SpikePattern().IsMatch(display))
        {
            // Falls back to the named system, then the reported one, then the last one heard.
            var system = Locate(display, home) ?? speaker.ReportedSystem ?? speaker.LastSystem;
            if (system == null) return new IntelAction.Ignore();
            var plus = PlusPattern().Match(display);
            Remember(speaker, system, now, spike: true);
            // A spike with no "+n" has a count of 0.
            return new IntelAction.Spike(system, plus.Success ? int.Parse(plus.Groups[1].Value) : 0, display)
            { Pilots = pilots };
        }

        // "<system> cl" — the speaker left that system.
        var onlyClear = OnlyClearPattern().Match(display);
        if (onlyClear.Success)
        {
            // "cl" is not one of the clear words, so this two-word form is the only way it clears.
            var system = ResolveToken(onlyClear.Groups[1].Value, home);
            ForgetReport(speaker);
            if (system == null) return new IntelAction.Ignore();
            speaker.LastSystem = system;
            return new IntelAction.Clear(system, display);
        }

        // Location first, then "clr/clear/clearing/nv": a clear word clears the named
        // system, or the last one when no system is named.
        var located = Locate(display, home);
        // "nv" counts as a clear word, and so does "clr".
        var clearWord = HasClearWord(display) || ClearNvPattern().IsMatch(display);
        if (clearWord && located != null)
        {
            speaker.LastSystem = located;
            ForgetReport(speaker);
            return new IntelAction.Clear(located, display);
        }

        if (clearWord)
        {
            ForgetReport(speaker);
            return new IntelAction.ClearLast(display);
        }

        // Anything past this point needs a located system.
        if (located == null) return new IntelAction.Ignore();

        if (PlusPattern().IsMatch(display))
        {
            // The first "+n" in the line is the count.
            var count = int.Parse(PlusPattern().Match(display).Groups[1].Value);
            Remember(speaker, located, now, spike: true);
            return new IntelAction.Spike(located, count, display) { Pilots = pilots };
        }

        Remember(speaker, located, now, spike: false);
        return new IntelAction.Contact(located, Headcount(display, located), display) { Pilots = pilots };
    }

    /// <summary>
    /// Every pilot linked with a <c>showinfo:&lt;type&gt;//&lt;id&gt;</c> tag whose type
    /// names a character (1373–1386 or 34574), each id once.
    /// </summary>
    public static IReadOnlyList<PilotLink> Pilots(string body)
    {
        var result = new List<PilotLink>();
        foreach (Match match in ShowinfoPattern().Matches(body))
        {
            // TryParse skips digit runs too long for int or long instead of throwing.
            if (!int.TryParse(match.Groups[1].Value, out var type) || !CharacterType(type)) continue;
            if (!long.TryParse(match.Groups[2].Value, out var id)) continue;
            var name = match.Groups[3].Value.Trim();
            // Blank names and repeated ids are skipped; the first name given for an id is kept.
            if (name.Length == 0 || result.Any(pilot => pilot.Id == id)) continue;
            result.Add(new PilotLink(name, id));
        }
        return result;
    }

    /// <summary>showinfo type ids that name a character.</summary>
    private static bool CharacterType(int type) =>
        type is >= 1373 and <= 1386 or 34574;

    /// <summary>True when the speaker's last report was recent enough to correct.</summary>
    private static bool Fresh(Speaker speaker, long now) =>
        speaker.ReportedSystem != null
        && (now == 0 || speaker.ReportedAt == 0 || now - speaker.ReportedAt <= PlusWindowMs);

    /// <summary>
    /// ReportedAt stays as it was when now is 0.
    /// </summary>
    private static void Remember(Speaker speaker, string system, long now, bool spike)
    {
        speaker.LastSystem = system;
        speaker.LastWasSpike = spike;
        speaker.ReportedSystem = system;
        if (now != 0) speaker.ReportedAt = now;
    }

    /// <summary>
    /// LastSystem is kept, so ClearLast and the spike fallback can still use it.
    /// </summary>
    private static void ForgetReport(Speaker speaker)
    {
        speaker.LastWasSpike = false;
        speaker.ReportedSystem = null;
        speaker.ReportedAt = 0;
    }

    /// <summary>
    /// Picks the system a report names: exact stargate names beat prefixes beat
    /// contains, and within each rank the last mention in the line wins — so
    /// "from 2IZ to HF3" is HF3 and "MIR-S1 | UYR-ZS" is UYR-ZS. Genuine ties
    /// between distinct systems fall back to the nearest to home.
    /// </summary>
    private static string? Locate(string body, string home)
    {
        List<string>? exact = null;
        List<string>? prefix = null;
        List<string>? contains = null;
        List<string>? prefixAmbiguous = null;
        List<string>? containsAmbiguous = null;
        // A null separator array splits on any whitespace.
        foreach (var token in StripGates(body).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var bare = Bare(token);
            // Tokens that open with "(" are skipped here, even though Bare would strip the
            // parenthesis.
            if (bare.Length == 0 || token.StartsWith('(')) continue;
            var hits = Stargate.Match(bare);
            if (hits.Count == 0) continue;
            if (Stargate.IsExact(bare))
            {
                (exact ??= new List<string>()).Add(hits[0]);
            }
            else if (Stargate.IsPrefix(bare))
            {
                AddHits(hits, ref prefix, ref prefixAmbiguous);
            }
            else
            {
                AddHits(hits, ref contains, ref containsAmbiguous);
            }
        }

        // A single prefix match beats an ambiguous one, and an ambiguous prefix beats any contains
        // match.
        if (exact is { Count: > 0 }) return exact[^1];
        if (prefix is { Count: > 0 }) return prefix[^1];
        // When Nearest finds a tie it returns null, and contains matches are not tried.
        if (prefixAmbiguous is { Count: > 0 }) return Stargate.Nearest(prefixAmbiguous, home);
        if (contains is { Count: > 0 }) return contains[^1];
        return containsAmbiguous is { Count: > 0 } ? Stargate.Nearest(containsAmbiguous, home) : null;
    }

    /// <summary>A single hit joins the unique list; several hits join the ambiguous pool, each once.</summary>
    private static void AddHits(IReadOnlyList<string> hits, ref List<string>? unique, ref List<string>? ambiguous)
    {
        // Repeats are kept in the unique list, so the last mention in the line wins.
        if (hits.Count == 1)
        {
            (unique ??= new List<string>()).Add(hits[0]);
            return;
        }
        ambiguous ??= new List<string>();
        foreach (var hit in hits)
            if (!ambiguous.Contains(hit, StringComparer.OrdinalIgnoreCase)) ambiguous.Add(hit);
    }

    /// <summary>
    /// Resolves a whole token (after a "from"/"to" marker) to a system name; several
    /// candidates fall back to the nearest to home.
    /// </summary>
    private static string? ResolveToken(string token, string home)
    {
        var candidates = Stargate.Match(Bare(token));
        if (candidates.Count == 0) return null;
        if (candidates.Count == 1) return candidates[0];
        return Stargate.Nearest(candidates, home);
    }

    /// <summary>
    /// Turns "(mir-s1*)" into "mir-s1".
    /// </summary>
    private static string Bare(string token) =>
        token.Trim().Trim('(', ')').TrimEnd('*');

    private static string StripGates(string body)
    {
        // The "on/at X gate" form is removed first so its "on" or "at" goes with it; a gate names
        // where the hostile is heading, not where it is.
        var text = GateNamedPattern().Replace(body, " ");
        return GatePattern().Replace(text, " ");
    }

    /// <summary>
    /// The headcount in a pilot count chat: the first (+n), otherwise the number of
    /// other words that are not this system, a stop word or a clear word, never less than one.
    /// </summary>
    private static int Headcount(string body, string system)
    {
        // An explicit "+n" overrides the word count.
        var plus = PlusPattern().Match(body);
        if (plus.Success) return int.Parse(plus.Groups[1].Value);

        var count = 0;
        // Text in parentheses is dropped before counting.
        var text = ParensPattern().Replace(body, " ");
        foreach (var token in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var bare = Bare(token);
            // Single letters and stop words are not counted as pilots.
            if (bare.Length < 2 || Stop(bare)) continue;
            var candidates = Stargate.Match(bare);
            // Only a token with a single match is compared with the system; ambiguous tokens count
            // as pilots.
            var canonical = candidates is { Count: 1 } ? candidates[0] : null;
            if (string.Equals(canonical, system, StringComparison.OrdinalIgnoreCase)) continue;
            if (ClearWord(bare) || bare.Equals("nv", StringComparison.OrdinalIgnoreCase)
                || bare.Equals("spike", StringComparison.OrdinalIgnoreCase)
                || bare.Equals("spiking", StringComparison.OrdinalIgnoreCase)) continue;
            count++;
        }
        // Never below one: a bare "HF3-TQ" gives 1, and "HF3-TQ Red Pilot" gives 2.
        return Math.Max(1, count);
    }

    private static bool HasClearWord(string body) =>
        body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Any(token => ClearWord(Bare(token)));

    private static bool ClearWord(string bare) =>
        bare.Equals("clr", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("clear", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("clearing", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("crl", StringComparison.OrdinalIgnoreCase);

    private static bool Stop(string bare) =>
        bare.Equals("in", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("on", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("at", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("and", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("the", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("of", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("to", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("a", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("an", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("from", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("is", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("are", StringComparison.OrdinalIgnoreCase)
        || bare.Equals("out", StringComparison.OrdinalIgnoreCase);

    // --- compiled regexes ---

    [GeneratedRegex(@"^\[\s*[^\]]+\]\s+(.+?)\s+>\s*(.*)$")]
    private static partial Regex LinePattern();

    [GeneratedRegex(@"Listener:\s*(.+)", RegexOptions.IgnoreCase)]
    private static partial Regex ListenerPattern();

    [GeneratedRegex(@"Channel Name:\s*(.+)", RegexOptions.IgnoreCase)]
    private static partial Regex ChannelPattern();

    [GeneratedRegex(@"Channel changed to Local\s*:\s*(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex LocalChangePattern();

    [GeneratedRegex(@"</?url[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex UrlTagPattern();

    [GeneratedRegex(@"<url=showinfo:(\d+)//(\d+)[^>]*>([^<]*)</url>", RegexOptions.IgnoreCase)]
    private static partial Regex ShowinfoPattern();

    [GeneratedRegex(@"https?:|zkillboard|\bkillmail\b", RegexOptions.IgnoreCase)]
    private static partial Regex LinkPattern();

    /// <summary>
    /// The whole line must be a plus and its digits, one to nine of them.
    /// </summary>
    [GeneratedRegex(@"^\+\s*(\d{1,9})$")]
    private static partial Regex PlusOnlyPattern();

    /// <summary>
    /// (?!\d) stops a ten-digit run from matching its first nine digits.
    /// </summary>
    [GeneratedRegex(@"\+\s*(\d{1,9})(?!\d)")]
    private static partial Regex PlusPattern();

    [GeneratedRegex(@"\bjumped to\s+(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex JumpedPattern();

    [GeneratedRegex(@"no one\s+(ind|col|unknown)", RegexOptions.IgnoreCase)]
    private static partial Regex NoOnePattern();

    [GeneratedRegex(@"\bspik(?:e|ing)\b", RegexOptions.IgnoreCase)]
    private static partial Regex SpikePattern();

    /// <summary>
    /// Anchored at both ends: exactly one token followed by "cl".
    /// </summary>
    [GeneratedRegex(@"^(\S+)\s+cl$", RegexOptions.IgnoreCase)]
    private static partial Regex OnlyClearPattern();

    [GeneratedRegex(@"\bnv\b", RegexOptions.IgnoreCase)]
    private static partial Regex ClearNvPattern();

    [GeneratedRegex(@"\b(?:on|at)\s+\S+\s+gate\b", RegexOptions.IgnoreCase)]
    private static partial Regex GateNamedPattern();

    [GeneratedRegex(@"\b\S+\s+gate\b", RegexOptions.IgnoreCase)]
    private static partial Regex GatePattern();

    [GeneratedRegex(@"\([^)]*\)")]
    private static partial Regex ParensPattern();
}
