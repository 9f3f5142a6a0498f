/*
 * Keeps one list of marks per watched system and rewrites it as reports, clears, distance changes
 * and time arrive. Each call takes the current list and returns a new list, or the same instance
 * when nothing changes. Calls that can start a sound wrap the list in an Outcome with the mark to
 * play, if any. Systems are matched case-insensitively. Spikes reach a fixed 8 jumps, and other
 * marks reach the watcher's radius.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IntelWatcher;

public static class Engine
{
    /// <summary>
    /// a clear stays for 8 seconds on the same millisecond clock as now
    /// </summary>
    public const int ClearMs = 8000;

    //  volume lerps from the top of the near ring to the bottom of the far one across the sphere
    public static double Loudness(Watcher watcher, int jumps, bool spike)
    {
        var top = watcher.Volume / 100d;
        // the radius check also keeps the division below from dividing by zero
        if (spike || watcher.Ramp == 0 || watcher.Radius <= 0)
        {
            return top;
        }
        // Volume 80, Ramp 50, Radius 10, 5 jumps gives top 0.8, bottom 0.4, position 0.5, so 0.6;
        // beyond the radius the position clamps at 1
        var position = Math.Min(1d, jumps / (double)watcher.Radius);
        var bottom = top * (1 - watcher.Ramp / 100d);
        return top + (bottom - top) * position;
    }

    public static Outcome AcceptContact(List<Mark> marks, Watcher watcher, ContactHit hit, long now)
    {
        // out of reach the list comes back untouched and nothing plays
        if (!Keep(hit.Jumps, watcher, hit.Spike))
        {
            return new Outcome(marks, null);
        }
        // kept but outside the drawn range is stored silently - radius 5 keeps 7 jumps undrawn
        var drawn = hit.Spike ? hit.Jumps <= 8 : hit.Jumps <= watcher.Radius;

        // clears are skipped, so a contact on a clearing system replaces the clear rather than
        // updating it
        var existing = marks.Find(mark => mark.System.Equals(hit.System, StringComparison.OrdinalIgnoreCase) && mark.Kind != MarkKind.Clear);
        if (existing is not null && !hit.Spike)
        {
            // an update never plays; an equal or lower count changes nothing, and pilots are kept
            // unless the new list is non-empty
            return hit.Count <= existing.Count
                ? new Outcome(marks, null)
                : new Outcome(marks.Select(mark => mark.System.Equals(hit.System, StringComparison.OrdinalIgnoreCase) ? mark with { Count = hit.Count, Line = hit.Line, Pilots = hit.Pilots is { Count: > 0 } ? hit.Pilots : mark.Pilots } : mark).ToList(), null);
        }

        var mark = new Mark(hit.System, hit.Spike ? MarkKind.Spike : MarkKind.Hostile, hit.Line, hit.Count, hit.Jumps, hit.Jumps, drawn, false, Loudness(watcher, hit.Jumps, hit.Spike), now + LingerMs(watcher, hit.Jumps, hit.Spike), hit.Pilots ?? []);

        // any earlier mark for the system, a clear included, goes, so the new mark stands alone
        var kept = marks.Where(item => !item.System.Equals(hit.System, StringComparison.OrdinalIgnoreCase)).ToList();
        // an undrawn mark can still play later when Relocate brings it into range
        if (!drawn)
        {
            kept.Add(mark);
            return new Outcome(kept, null);
        }
        // marking it played stops Relocate from playing it again
        mark = mark with { Played = true };
        kept.Add(mark);
        return new Outcome(kept, mark);
    }

    //  a clear supersedes only what was drawn - a mark that was never drawn is simply dropped
    public static List<Mark> AcceptClear(List<Mark> marks, string system, string line, long now)
    {
        var target = marks.Find(mark => mark.System.Equals(system, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return marks;
        }
        // an unknown system returns the same list instance
        return target.Drawn
            ? marks.Select(mark => !mark.System.Equals(system, StringComparison.OrdinalIgnoreCase) ? mark : mark with { Kind = MarkKind.Clear, Line = line, Drawn = true, ExpiresAt = now + ClearMs }).ToList()
            : marks.Where(mark => !mark.System.Equals(system, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    //  a standing report re-listing the same system escalates through the watcher's gates - a number climbing an unchanged report reads as fresh
    public static Outcome PromoteSpike(List<Mark> marks, Watcher watcher, string system, int count, string line, int jumps, long now)
    {
        var existing = marks.Find(mark => mark.System.Equals(system, StringComparison.OrdinalIgnoreCase) && mark.Kind != MarkKind.Clear);
        if (existing is null)
        {

            //  no mark stands - this is a fresh report entering
            return AcceptContact(marks, watcher, new ContactHit(system, count, line, jumps, true, null), now);
        }
        if (existing.Kind == MarkKind.Spike)
        {

            //  already a spike - a larger number rewrites the top pill
            return new Outcome(RaiseSpike(marks, system, count, Combined(existing.Line, line)), null);
        }
        if (!Keep(jumps, watcher, true))
        {
            // a hostile beyond 8 jumps stays as it was
            return new Outcome(marks, null);
        }
        var drawn = jumps <= 8;

        // escalation keeps the larger count and restarts volume and linger from now as a spike
        var updated = existing with { Kind = MarkKind.Spike, Count = Math.Max(existing.Count, count), Line = Combined(existing.Line, line), Jumps = jumps, Drawn = drawn, Played = drawn, Volume = Loudness(watcher, jumps, true), ExpiresAt = now + LingerMs(watcher, jumps, true) };
        return new Outcome(marks.Select(mark => mark.System.Equals(system, StringComparison.OrdinalIgnoreCase) ? updated : mark).ToList(), drawn ? updated : null);
    }

    //  both lines for one system stay on the pill - a line already contained is not repeated
    static string Combined(string prior, string plus) => prior.Length == 0 ? plus : prior.Contains(plus, StringComparison.Ordinal) ? prior : prior + " " + plus;

    //  a larger number on a standing spike rewrites its count and line
    public static List<Mark> RaiseSpike(List<Mark> marks, string system, int count, string line) =>
        marks.Select(mark => mark.Kind != MarkKind.Spike || !mark.System.Equals(system, StringComparison.OrdinalIgnoreCase) || count <= mark.Count ? mark : mark with { Count = count, Line = line }).ToList();

    //  every live mark takes its new distance - a clear is not revalued, it already named what it cleared
    public static Outcome Relocate(List<Mark> marks, Watcher watcher, IReadOnlyDictionary<string, int> distance, long now)
    {
        var revised = new List<Mark>();
        Mark? played = null;
        foreach (var mark in marks)
        {
            // expired marks and systems missing from the distance map drop out, as do live
            // non-clear marks that fall out of reach
            if (mark.ExpiresAt <= now || !distance.TryGetValue(mark.System, out var jumps))
            {
                continue;
            }
            var spike = mark.Kind == MarkKind.Spike;
            if (mark.Kind == MarkKind.Clear)
            {
                revised.Add(mark with { Jumps = jumps });
            }
            else if (Keep(jumps, watcher, spike))
            {
                var drawn = spike ? jumps <= 8 : jumps <= watcher.Radius;
                var moved = mark with
                {
                    Jumps = jumps,
                    Drawn = drawn
                };
                // only the first crossing into drawn range plays; if several cross in one pass,
                // the Outcome carries the last
                if (drawn && !mark.Drawn && !mark.Played)
                {
                    moved = moved with { Played = true };
                    played = moved;
                }
                revised.Add(moved);
            }
        }
        return new Outcome(revised, played);
    }

    static long LingerMs(Watcher watcher, int jumps, bool spike)
    {
        // watcher durations are minutes, converted to milliseconds
        var near = watcher.Near * 60000L;
        var edge = watcher.Edge * 60000L;
        var minutes = watcher.Minutes * 60000L;
        if (spike)
        {
            return watcher.Linger == "flat" ? minutes : near;
        }
        if (watcher.Linger == "flat")
        {
            return minutes;
        }
        if (watcher.Radius <= 0)
        {
            return near;
        }
        var position = Math.Min(1d, jumps / (double)watcher.Radius);
        // Near 5, Edge 1, Radius 10, 5 jumps gives 5 + (1 - 5) × 0.5 = 3 minutes, 180000 ms
        return (long)(near + (edge - near) * position);
    }

    static bool Keep(int jumps, Watcher watcher, bool spike)
    {
        if (spike)
        {
            return jumps <= 8;
        }
        const int margin = 2;
        // radius 5 keeps marks up to 7 jumps
        return jumps <= watcher.Radius + margin;
    }

    /// <summary>
    /// a mark expiring exactly at now is removed, matching Relocate
    /// </summary>
    public static List<Mark> Expire(List<Mark> marks, long now) => marks.Where(mark => mark.ExpiresAt > now).ToList();
}
