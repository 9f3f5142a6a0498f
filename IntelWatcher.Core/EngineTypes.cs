namespace IntelWatcher;

public enum NodeKind { Quiet, Hostile, Spike, Clear }

/// <summary>
/// A Clear mark replaces a drawn Hostile or Spike for the same system; the engine never sounds it
/// or checks its range.
/// </summary>
public enum MarkKind { Hostile, Spike, Clear }

/// <summary>One character's alarm settings, as the engine reads them.</summary>
public sealed record Watcher(int Radius, string Linger, int Minutes, int Near, int Edge, int Ramp, int Volume);

/// <summary>
/// A report planted on a character's map: where, what, its line, how many, how far now and
/// when first reported, whether it is drawn and has sounded, how loud, and when it goes.
/// </summary>
public sealed record Mark(string System, MarkKind Kind, string Line, int Count, int Jumps, int FirstJumps, bool Drawn, bool Played, double Volume, long ExpiresAt, IReadOnlyList<PilotLink> Pilots);

/// <summary>A contact or spike reported in a system some jumps away.</summary>
public sealed record ContactHit(string System, int Count, string Line, int Jumps, bool Spike, IReadOnlyList<PilotLink>? Pilots);

/// <summary>The marks after a report, and the mark that should sound, or null.</summary>
public sealed record Outcome(List<Mark> Marks, Mark? Beep);
