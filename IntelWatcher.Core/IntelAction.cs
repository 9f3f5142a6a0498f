/*
 * Each kind of intel action is a sealed record nested in an abstract base that keeps the raw text
 * and a pilot list.
 */
namespace IntelWatcher;

public abstract record IntelAction(string Raw)
{
	/// <summary>
	/// Starts empty; set only through an initializer or a with expression.
	/// </summary>
	public IReadOnlyList<PilotLink> Pilots { get; init; } = [];

    /// <summary>
    /// Ignore passes an empty Raw.
    /// </summary>
    public sealed record Ignore() : IntelAction("");

    public sealed record Contact(string System, int Count, string Raw) : IntelAction(Raw);

    public sealed record Spike(string System, int Count, string Raw) : IntelAction(Raw);

    public sealed record Clear(string System, string Raw) : IntelAction(Raw);

    public sealed record ClearLast(string Raw) : IntelAction(Raw);

    public sealed record Move(string From, string To, string Raw) : IntelAction(Raw);

    public sealed record Plus(int Count, string Raw) : IntelAction(Raw);
}
