namespace IntelWatcher;

/// <summary>
/// The pocket map's layout. There is one column per ring of jumps around the pilot's own
/// system, with the farthest ring first. Spikes beyond the radius are added up to eight jumps
/// out. Within a column the systems start in stargate-id order. The edges are the stargate
/// links between drawn systems.
/// </summary>
public static class MapLayout
{
    public static MapModel Build(string home, int radius, IReadOnlyList<Mark> marks)
    {
        Dictionary<string, int> distance = Stargate.JumpsFrom(home, Math.Max(radius, 8));

        // Keyed without regard to case. If two drawn marks name the same system, the later one in
        // marks wins.
        Dictionary<string, Mark> drawn = new(StringComparer.OrdinalIgnoreCase);
        foreach (Mark mark in marks)
        {
            if (mark.Drawn)
            {
                drawn[mark.System] = mark;
            }
        }

        List<List<MapNode>> columns = [];

        // Counting down puts the farthest ring first. Ring 0, the pilot's own system, never gets a
        // column.
        for (int ring = radius; ring >= 1; ring--)
        {
            List<MapNode> row = [];
            foreach ((string system, int jumps) in distance)
            {
                if (jumps != ring)
                {
                    continue;
                }

                drawn.TryGetValue(system, out Mark? mark);
                row.Add(new MapNode(system, ring, KindOf(mark), mark?.Line, mark?.Pilots));
            }

            // Empty rings get no column, so every column has a first node. The items[0] lookup and
            // the sort below rely on that.
            if (row.Count > 0)
            {
                columns.Add(row);
            }
        }

        foreach (Mark mark in drawn.Values)
        {
            if (mark.Kind != MarkKind.Spike || mark.Jumps <= radius || mark.Jumps > 8)
            {
                continue;
            }

            // All nodes in a column share one jump count, so the first node identifies the column.
            List<MapNode>? row = columns.Find(items => items[0].Jumps == mark.Jumps);
            if (row is null)
            {
                row = [];
                columns.Add(row);
            }

            if (!row.Exists(node => node.Name.Equals(mark.System, StringComparison.OrdinalIgnoreCase)))
            {
                row.Add(new MapNode(mark.System, mark.Jumps, NodeKind.Spike, mark.Line, mark.Pilots));
            }
        }

        // Spike columns were appended after the ring columns, and this puts them back in
        // farthest-first order. Each column has its own jump count, so an unstable sort cannot
        // reorder equal keys.
        columns.Sort((left, right) => right[0].Jumps.CompareTo(left[0].Jumps));

        IReadOnlyList<List<MapNode>> ordered = Order(columns);

        List<string> names = ordered.SelectMany(row => row).Select(node => node.Name).ToList();
        List<(string Left, string Right)> edges = [];
        // Each unordered pair is tested once, so a gate gives exactly one edge, with the earlier
        // system in layout order first.
        for (int i = 0; i < names.Count; i++)
        {
            for (int j = i + 1; j < names.Count; j++)
            {
                if (Stargate.Linked(names[i], names[j]))
                {
                    edges.Add((names[i], names[j]));
                }
            }
        }

        return new MapModel(home, ordered, edges);
    }

    /// <summary>
    /// The system at <paramref name="jumps"/> from the pilot, for routing. It is the first
    /// system at that distance. If there is none, it is the farthest system nearer in. If
    /// there is none of those either, it is the pilot's own system.
    /// </summary>
    public static string SystemAt(IReadOnlyDictionary<string, int> distance, string home, int jumps)
    {
        if (jumps == 0)
        {
            return home;
        }

        // "First" follows the dictionary's enumeration order.
        foreach ((string system, int ringJumps) in distance)
        {
            if (ringJumps == jumps)
            {
                return system;
            }
        }

        string near = home;
        int nearJumps = 0;
        // This picks the greatest distance not above jumps, and on a tie the last one enumerated
        // wins. A negative jumps matches nothing and returns home.
        foreach ((string system, int ringJumps) in distance)
        {
            if (ringJumps <= jumps && ringJumps >= nearJumps)
            {
                near = system;
                nearJumps = ringJumps;
            }
        }

        return near;
    }

    private static NodeKind KindOf(Mark? mark) => mark?.Kind switch
    {
        MarkKind.Hostile => NodeKind.Hostile,
        MarkKind.Spike => NodeKind.Spike,
        MarkKind.Clear => NodeKind.Clear,
        _ => NodeKind.Quiet,
    };

    /// <summary>
    /// Crossings inside a column read badly, so the rows are ordered barycentrically. Each
    /// sweep sorts every row after the first by the mean position of its linked systems that
    /// already have a place.
    /// </summary>
    private static IReadOnlyList<List<MapNode>> Order(IReadOnlyList<List<MapNode>> rows)
    {
        if (rows.Count == 0)
        {
            return rows;
        }

        List<List<MapNode>> order = rows
            .Select(row => row.OrderBy(node => Stargate.IdOf(node.Name)).ToList())
            .ToList();

        // The first column is never reordered. Its id-order positions 0, 1, 2 and so on seed the
        // index.
        Dictionary<string, int> index = new(StringComparer.OrdinalIgnoreCase);
        foreach (MapNode node in order[0])
        {
            index[node.Name] = index.Count;
        }

        // The index keeps positions from every column placed so far. From the second sweep on, a
        // row is also pulled by later columns and by its own earlier order.
        const int sweeps = 3;
        for (int sweep = 0; sweep < sweeps; sweep++)
        {
            for (int i = 1; i < order.Count; i++)
            {
                // The index is not changed during the sort, so every comparison sees the same
                // positions.
                order[i].Sort((left, right) =>
                {
                    int barycentric = Bary(left.Name, index).CompareTo(Bary(right.Name, index));
                    return barycentric != 0
                        ? barycentric
                        : Stargate.IdOf(left.Name).CompareTo(Stargate.IdOf(right.Name));
                });
                for (int j = 0; j < order[i].Count; j++)
                {
                    index[order[i][j].Name] = j;
                }
            }
        }

        return order;
    }

    private static double Bary(string name, Dictionary<string, int> index)
    {
        List<int> lanes = [];
        foreach ((string other, int y) in index)
        {
            if (Stargate.Linked(name, other))
            {
                lanes.Add(y);
            }
        }

        // For example, a system linked to placed systems at positions 0 and 3 gets 1.5. With no
        // placed neighbour, its stargate id stands in.
        return lanes.Count == 0 ? Stargate.IdOf(name) : lanes.Average();
    }
}
