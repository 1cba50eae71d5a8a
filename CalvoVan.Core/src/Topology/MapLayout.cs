/*
 * Computes positions for a radial topology map: nodes sit evenly on an inner ring sorted by label,
 * the busiest destination groups sit on an outer ring near their busiest node, and lines join
 * nodes to shown groups with width by flows.
 */
namespace CalvoVan.Core.Topology;

public sealed record MapLayout(
    IReadOnlyList<MapPoint> Points,
    IReadOnlyList<MapLine> Lines);

public static class TopologyLayout
{
    public static MapLayout Compute(TopologyGraph graph, double width, double height, int maxGroups = 24)
    {
        var centerX = width / 2; var centerY = height / 2;
        var nodeRadius = Math.Min(width, height) * .22; var groupRadius = Math.Min(width, height) * .42;
        var points = new List<MapPoint>(); var angles = new Dictionary<string, double>();
        var nodes = graph.Nodes.OrderBy(n => n.Label, StringComparer.OrdinalIgnoreCase).ToList();
        for (var i = 0; i < nodes.Count; i++)
        {
            // A single node goes in the center; otherwise angles start at the top, e.g. four nodes
            // get -90, 0, 90 and 180 degrees.
            var angle = nodes.Count == 1 ? -Math.PI / 2 : Math.Tau * i / nodes.Count - Math.PI / 2;
            var ring = nodes.Count == 1 ? 0 : nodeRadius;
            angles[nodes[i].Id] = angle;
            points.Add(new("n:" + nodes[i].Id, nodes[i].Label, centerX + ring * Math.Cos(angle), centerY + ring * Math.Sin(angle), 16, "node", nodes[i].Online, nodes[i].OpenIncidents));
        }
        var groups = graph.Edges.GroupBy(e => e.Group)
            .Select(g => new { Group = g.Key, Flows = g.Sum(e => e.Flows), Sources = g.GroupBy(e => e.NodeId).OrderByDescending(n => n.Sum(e => e.Flows)).Select(n => n.Key).ToList(), Destinations = g.Select(e => e.Destination).Distinct().Count() })
            .OrderByDescending(g => g.Flows).Take(maxGroups).ToList();

        var usedAngles = new Dictionary<string, int>();
        var groupIds = new HashSet<string>();
        // Sources is ordered by flows, so Sources[0] is the group's busiest node; a source missing
        // from the nodes falls back to angle 0.
        foreach (var group in groups.OrderBy(g => angles.TryGetValue(g.Sources[0], out var a) ? a : 0))
        {
            var nodeAngle = angles.TryGetValue(group.Sources[0], out var angle) ? angle : 0;
            var side = usedAngles.GetValueOrDefault(group.Sources[0]);
            usedAngles[group.Sources[0]] = side + 1;
            // Groups sharing a node fan out around its angle: the 0th, 1st, 2nd and 3rd get
            // offsets 0, -0.16, +0.16 and -0.32 radians.
            var delta = (side % 2 == 0 ? 1 : -1) * ((side + 1) / 2) * .16;
            var a = nodeAngle + delta;
            // Dot size grows with log2 of flows: 7 flows gives 6 + 6 = 12, capped at 20 from 127
            // flows.
            points.Add(new("g:" + group.Group, group.Destinations > 1 ? $"{group.Group} ({group.Destinations})" : group.Group, centerX + groupRadius * Math.Cos(a), centerY + groupRadius * Math.Sin(a), 6 + Math.Min(14, Math.Log2(group.Flows + 1) * 2), "group", true, group.Flows));
            groupIds.Add(group.Group);
        }
        var byId = points.ToDictionary(p => p.Id);
        // The int? cast makes Max return null with no edges, so maxFlow falls back to 1 and is
        // never zero.
        var lines = new List<MapLine>(); var maxFlow = Math.Max(1, graph.Edges.Max(e => (int?)e.Flows) ?? 1);
        foreach (var pair in graph.Edges.GroupBy(e => new { e.NodeId, e.Group }))
        {
            // Skips edges to groups cut by maxGroups and edges whose node has no point.
            if (!groupIds.Contains(pair.Key.Group)) continue;
            if (!byId.TryGetValue("n:" + pair.Key.NodeId, out var n) || !byId.TryGetValue("g:" + pair.Key.Group, out var g)) continue;
            var flows = pair.Sum(x => x.Flows);
            lines.Add(new(n.Id, g.Id, n.X, n.Y, g.X, g.Y, 1 + 3 * flows / (double)maxFlow, flows));
        }
        return new(points, lines);
    }
}
