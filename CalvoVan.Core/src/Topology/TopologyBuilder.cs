using System.Net;

namespace CalvoVan.Core.Topology;

/// <summary>One observed agent→destination flow, aggregated over recent time.</summary>
public sealed record TopologyEdge(
    string NodeId,        // agent
    string Destination,   // IP address
    string Group,         // subnet grouping label, e.g. 10.0.0.0/24
    int Flows,
    int Port,
    string Process,
    DateTimeOffset LastSeenUtc);

public sealed record TopologyNode(string Id, string Label, bool Online, int OpenIncidents);

public sealed record TopologyGraph(IReadOnlyList<TopologyNode> Nodes, IReadOnlyList<TopologyEdge> Edges);

/// <summary>
/// Topology map logic: aggregation, grouping, and bounded retention of
/// agent→destination edges. The server feeds it connection observations
/// and asks for a graph snapshot.
/// </summary>
public sealed class TopologyBuilder
{
    private readonly TimeSpan _ttl;
    private readonly int _maxEdges;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Node, string Dest), TopologyEdge> _edges = new();

    public TopologyBuilder(int maxEdges = 5000, TimeSpan? ttl = null)
    {
        _maxEdges = maxEdges;
        _ttl = ttl ?? TimeSpan.FromHours(24);
    }

    public int Count => _edges.Count;

    public void Add(string nodeId, string destination, int port, string? process, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(nodeId) || string.IsNullOrWhiteSpace(destination)) return;
        if (_edges.Count >= _maxEdges && !_edges.ContainsKey((nodeId, destination)))
        {
            Prune(now);
            if (_edges.Count >= _maxEdges)
                return; // still full: drop rather than evict
        }
        _edges.AddOrUpdate(
            (nodeId, destination),
            _ => new TopologyEdge(nodeId, destination, GroupOf(destination), 1, port, process!, now),
            (_, old) => old with { Flows = old.Flows + 1, Port = port, Process = process ?? old.Process, LastSeenUtc = now });
    }

    /// <summary>Drop expired edges.</summary>
    public void Prune(DateTimeOffset now)
    {
        foreach (var e in _edges)
            if (now - e.Value.LastSeenUtc > _ttl)
                _edges.TryRemove(e.Key, out _);
    }

    /// <summary>Current edge snapshot, busiest first. Pass a stable `now` for tests.</summary>
    public IReadOnlyList<TopologyEdge> Edges(DateTimeOffset now)
    {
        Prune(now);
        var list = new List<TopologyEdge>();
        list.AddRange(_edges.Values.OrderByDescending(e => e.Flows));
        return list.AsReadOnly();
    }

    /// <summary>Grouping label for a destination address (its /24 for IPv4, /48 for IPv6).</summary>
    public static string GroupOf(string address)
    {
        if (!IPAddress.TryParse(address, out var ip)) return address;
        var bytes = ip.GetAddressBytes();
        if (bytes.Length == 4) return $"{bytes[0]}.{bytes[1]}.{bytes[2]}.0/24";
        return $"{new IPAddress(bytes.Take(6).Concat(new byte[10]).ToArray())}/48";
    }
}

/// <summary>Node→map-point anchors and connection lines for the dashboard graphic.</summary>
public sealed record MapPoint(string Id, string Label, double X, double Y, double Radius, string Kind, bool Online, int Weight);
public sealed record MapLine(string FromId, string ToId, double X1, double Y1, double X2, double Y2, double Thickness, int Flows);
