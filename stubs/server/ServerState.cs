// Stand-in for the CalvoVan server: the host that enrols agents, receives their telemetry over the
// /telemetry WebSocket, pushes managed policies and commands to them, and serves the console's REST
// feeds. The real server is not part of this code; this plain in-memory stand-in runs on loopback
// only so the agent and the console can be started and tried on this machine.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Topology;
using CalvoVan.Protocols.Transport;
using CalvoVan.Protocols.V1;
using Google.Protobuf;

namespace CalvoVan.Server.Stub;

/// <summary>A node as the console lists it.</summary>
public sealed record NodeView(string NodeId, string Hostname, string AgentVersion, bool Online, long FlowCount, string PolicyVersion, DateTimeOffset LastSeenUtc, string Site);

/// <summary>A timeline entry: what an agent did.</summary>
public sealed record TimelineEvent(DateTimeOffset TimestampUtc, string Type, string NodeId, string Description);

/// <summary>A security alert.</summary>
public sealed record SecurityAlert(Guid AlertId, string Type, string Severity, string NodeId, string Destination, string Description, DateTimeOffset DetectedAtUtc);

/// <summary>An incident.</summary>
public sealed record Incident(Guid IncidentId, string Title, string Severity, string Status, DateTimeOffset StartedAtUtc, string[] AffectedNodes,
    string? ProbableCause = null, double Confidence = 0, double BlastRadiusPercent = 0, string? Owner = null, string[]? Evidence = null, string[]? Notes = null);

/// <summary>An audit entry for one operator action.</summary>
public sealed record AuditEntry(DateTimeOffset TimestampUtc, string Action, string Actor, string Details);

/// <summary>A policy acknowledgement an agent sent.</summary>
public sealed record PolicyDelivery(string NodeId, string PolicyId, string Version, bool Applied, string Error, int RulesApplied, string[] Warnings, string Backend, DateTimeOffset AtUtc);

/// <summary>A command sent to an agent and, once it answered, its result.</summary>
public sealed record CommandView(Guid CommandId, string Name, string Target, CommandState State, string Result);

/// <summary>One buffered agent record received through backfill.</summary>
public sealed record BackfillRecord(ulong LocalSequence, DateTimeOffset CreatedAtUtc, string PayloadJson);

/// <summary>What the server knows of one node.</summary>
public sealed class NodeState(string nodeId)
{
    /// <summary>The node id.</summary>
    public string NodeId { get; } = nodeId;
    /// <summary>Latest Hello/Heartbeat values.</summary>
    public string Hostname = "", AgentVersion = "", OperatingSystem = "", Site = "", PolicyVersion = "";
    /// <summary>When a frame last came from the node.</summary>
    public DateTimeOffset LastSeenUtc;
    /// <summary>Flows received in flow batches.</summary>
    public long FlowCount;
    /// <summary>The open connection, if any.</summary>
    public AgentSession? Session;
    /// <summary>A key issued by rotate_credentials, accepted besides the server's key.</summary>
    public string? IssuedKey;
    /// <summary>Policy acknowledgements, oldest first.</summary>
    public List<PolicyDelivery> Acks { get; } = [];
    /// <summary>Commands, oldest first.</summary>
    public List<CommandView> Commands { get; } = [];
    /// <summary>Backfilled records by the agent's local sequence.</summary>
    public SortedDictionary<ulong, BackfillRecord> Backfill { get; } = [];

    /// <summary>The node as the console lists it.</summary>
    public NodeView View() => new(NodeId, Hostname, AgentVersion, Session is not null, FlowCount, PolicyVersion, LastSeenUtc, Site);
}

/// <summary>One agent connection; frames sent to it carry the connection's stream id.</summary>
public sealed class AgentSession(WebSocket socket, Guid nodeId)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly Guid _streamId = Guid.CreateVersion7();
    private long _sequence;

    /// <summary>Sends one message to the agent as a frame of the given type.</summary>
    public async Task SendAsync(MessageType type, IMessage message, CancellationToken cancellationToken)
    {
        var frame = FrameCodec.Encode(FrameCodec.Wrap(type, message, nodeId, _streamId, Interlocked.Increment(ref _sequence)));
        await _sendLock.WaitAsync(cancellationToken);
        try { await socket.SendAsync(frame, WebSocketMessageType.Binary, true, cancellationToken); }
        finally { _sendLock.Release(); }
    }
}

/// <summary>All the stand-in's state, in memory.</summary>
public sealed class ServerState(string apiKey)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, NodeState> _nodes = [];
    private readonly List<TimelineEvent> _timeline = [];
    private readonly List<SecurityAlert> _alerts = [];
    private readonly List<Incident> _incidents = [];
    private readonly List<AuditEntry> _audit = [];

    /// <summary>Edges built from the agents' flow batches.</summary>
    public TopologyBuilder Topology { get; } = new();

    /// <summary>True when the key is the server's key, or, for a node, the key last issued to it.</summary>
    public bool Accepts(string? key, string? nodeId)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(apiKey))) return true;
        lock (_gate) return nodeId is not null && _nodes.TryGetValue(nodeId, out var node) && node.IssuedKey == key;
    }

    /// <summary>Runs <paramref name="action"/> on the node, created on first use, under the state lock.</summary>
    public T WithNode<T>(string nodeId, Func<NodeState, T> action)
    {
        lock (_gate)
        {
            if (!_nodes.TryGetValue(nodeId, out var node)) _nodes[nodeId] = node = new NodeState(nodeId);
            return action(node);
        }
    }

    /// <summary>Runs <paramref name="action"/> on a known node; null when the node is unknown.</summary>
    public T? WithKnownNode<T>(string nodeId, Func<NodeState, T?> action) where T : class
    {
        lock (_gate) return _nodes.TryGetValue(nodeId, out var node) ? action(node) : null;
    }

    /// <summary>Adds a timeline entry.</summary>
    public void Record(string type, string nodeId, string description)
    {
        lock (_gate) _timeline.Add(new(DateTimeOffset.UtcNow, type, nodeId, description));
    }

    /// <summary>Adds an audit entry.</summary>
    public void Audit(string action, string details)
    {
        lock (_gate) _audit.Add(new(DateTimeOffset.UtcNow, action, "operator", details));
    }

    /// <summary>Adds a security alert.</summary>
    public void Add(SecurityAlert alert) { lock (_gate) _alerts.Add(alert); }

    /// <summary>Adds an incident.</summary>
    public void Add(Incident incident) { lock (_gate) _incidents.Add(incident); }

    /// <summary>Snapshots of the feeds, newest first.</summary>
    public NodeView[] Nodes() { lock (_gate) return [.. _nodes.Values.Select(n => n.View())]; }
    /// <inheritdoc cref="Nodes"/>
    public TimelineEvent[] Timeline() { lock (_gate) return [.. Enumerable.Reverse(_timeline)]; }
    /// <inheritdoc cref="Nodes"/>
    public SecurityAlert[] Alerts() { lock (_gate) return [.. Enumerable.Reverse(_alerts)]; }
    /// <inheritdoc cref="Nodes"/>
    public Incident[] Incidents() { lock (_gate) return [.. Enumerable.Reverse(_incidents)]; }
    /// <inheritdoc cref="Nodes"/>
    public AuditEntry[] AuditLog() { lock (_gate) return [.. Enumerable.Reverse(_audit)]; }

    /// <summary>The map: every node with its open incidents, and TopologyBuilder's edges.</summary>
    public object TopologyView()
    {
        lock (_gate)
        {
            var nodes = _nodes.Values.Select(n => new
            {
                id = n.NodeId,
                label = n.Hostname.Length > 0 ? n.Hostname : n.NodeId,
                online = n.Session is not null,
                open_incidents = _incidents.Count(i => i.Status is not ("Mitigated" or "Closed") && i.AffectedNodes.Contains(n.NodeId))
            }).ToArray();
            return new { nodes, edges = Topology.Edges(DateTimeOffset.UtcNow) };
        }
    }

    /// <summary>Handles one frame from an agent; returns false for a frame it does not know.</summary>
    public bool Handle(string nodeId, MessageType type, ReadOnlySpan<byte> payload)
    {
        var now = DateTimeOffset.UtcNow;
        switch (type)
        {
            case MessageType.Hello:
                var hello = Hello.Parser.ParseFrom(payload);
                var known = WithNode(nodeId, n =>
                {
                    var seen = n.Hostname.Length > 0;
                    (n.Hostname, n.AgentVersion, n.OperatingSystem, n.Site, n.LastSeenUtc) = (hello.Hostname, hello.AgentVersion, hello.OperatingSystem, hello.Site, now);
                    return seen;
                });
                Record(known ? "connected" : "enrolled", nodeId, $"{hello.Hostname} (agent {hello.AgentVersion}, {hello.OperatingSystem}) {(known ? "reconnected" : "enrolled")}.");
                return true;
            case MessageType.Heartbeat:
                var heartbeat = Heartbeat.Parser.ParseFrom(payload);
                return WithNode(nodeId, n => { n.LastSeenUtc = now; n.PolicyVersion = heartbeat.PolicyVersion; return true; });
            case MessageType.FlowBatch:
                var batch = FlowBatch.Parser.ParseFrom(payload);
                foreach (var flow in batch.Flows) Topology.Add(nodeId, flow.RemoteIp, (int)flow.RemotePort, flow.ProcessName, now);
                return WithNode(nodeId, n => { n.LastSeenUtc = now; n.FlowCount += batch.Flows.Count; return true; });
            case MessageType.BackfillBatch:
                foreach (var item in BackfillBatch.Parser.ParseFrom(payload).Items)
                {
                    var added = WithNode(nodeId, n => n.Backfill.TryAdd(item.LocalSequence,
                        new(item.LocalSequence, DateTimeOffset.FromUnixTimeMilliseconds(item.CreatedAtUnixMs), item.PayloadJson)));
                    if (added) AlertOnTamper(nodeId, item.PayloadJson);
                }
                return true;
            case MessageType.PolicyAck:
                var ack = PolicyAck.Parser.ParseFrom(payload);
                WithNode(nodeId, n =>
                {
                    n.Acks.Add(new(nodeId, ack.PolicyId, ack.Version, ack.Applied, ack.Error, (int)ack.RulesApplied, [.. ack.Warnings], ack.Backend, now));
                    return true;
                });
                Record("policy_acknowledged", nodeId, ack.Applied
                    ? $"Policy {ack.PolicyId} version {ack.Version} applied: {ack.RulesApplied} rule(s) through {ack.Backend}."
                    : $"Policy {ack.PolicyId} version {ack.Version} refused: {ack.Error}");
                return true;
            case MessageType.DiagnosticResult:
                var result = DiagnosticResult.Parser.ParseFrom(payload);
                var name = WithNode(nodeId, n =>
                {
                    var index = n.Commands.FindIndex(c => c.CommandId.ToString("D") == result.CommandId);
                    if (index < 0) return result.CommandId;
                    n.Commands[index] = n.Commands[index] with { State = result.Succeeded ? CommandState.Succeeded : CommandState.Failed, Result = result.Summary };
                    return n.Commands[index].Name;
                });
                Record("command_finished", nodeId, $"{name} {(result.Succeeded ? "succeeded" : "failed")}: {result.Summary}");
                return true;
            default:
                return false;
        }
    }

    private void AlertOnTamper(string nodeId, string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var kind) || kind.GetString() != "tamper_event") return;
            string Text(string property) => root.TryGetProperty(property, out var value) ? value.ToString() : string.Empty;
            var critical = root.TryGetProperty("Critical", out var flag) && flag.ValueKind == JsonValueKind.True;
            var detected = DateTimeOffset.TryParse(Text("DetectedAtUtc"), out var at) ? at : DateTimeOffset.UtcNow;
            Add(new SecurityAlert(Guid.NewGuid(), "Tamper", critical ? "critical" : "high", nodeId, string.Empty, $"{Text("TamperType")}: {Text("Description")}", detected));
        }
        catch (JsonException)
        {
            // Not JSON: kept as a backfill record only.
        }
    }
}
