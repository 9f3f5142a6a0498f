namespace IntelWatcher;

/// <summary>
/// One node on the route: its name, how many jumps away it is, its kind, and <see cref="Line"/>,
/// the body of its line, so the window can lay them out side by side.
/// </summary>
public sealed record MapNode(string Name, int Jumps, NodeKind Kind, string Line, IReadOnlyList<PilotLink>? Pilots = null);

/// <summary>The map: where the pilot is, the route row by row, and each gate's two ends.</summary>
public sealed record MapModel(string Home, IReadOnlyList<IReadOnlyList<MapNode>> Rows, IReadOnlyList<(string To, string From)> Gates);
