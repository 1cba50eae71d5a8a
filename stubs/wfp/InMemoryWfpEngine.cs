// Stand-in for the Windows Filtering Platform (the base filtering engine behind fwpuclnt.dll), which
// this machine lacks. It keeps the filters IWfpSession writes in memory, lists them, drops a dynamic
// session's filters when that session closes, and classifies a connection on request the way the
// engine arbitrates one sub-layer (the highest-weight matching filter decides), raising a "blocked"
// event for each connection a block filter stops. As FwpmGetAppIdFromFileName0 does, it refuses
// filters for programs that are not on this computer.
using System.Net;
using System.Net.Sockets;
using CalvoVan.Wfp;

namespace CalvoVan.Stubs.Wfp;

/// <summary>An in-memory filtering engine; open sessions on it with <see cref="Open"/>.</summary>
public sealed class InMemoryWfpEngine
{
    private readonly object _gate = new();
    private readonly List<Filter> _filters = [];
    private readonly List<Subscriber> _subscribers = [];
    private ulong _nextId = 1;

    /// <summary>Opens a session; a dynamic session's filters vanish when it is disposed.</summary>
    public IWfpSession Open(bool dynamicSession) => new Session(this, dynamicSession);

    /// <summary>
    /// Classifies a connection at the ALE authorization layer for its direction and family. Returns
    /// false, and tells every subscriber, when a block filter decides it.
    /// </summary>
    public bool Classify(string application, IPAddress remote, int remotePort, byte protocol, bool inbound)
    {
        bool v6 = remote.AddressFamily == AddressFamily.InterNetworkV6;
        WfpLayer layer = inbound ? (v6 ? WfpLayer.RecvAcceptV6 : WfpLayer.RecvAcceptV4) : (v6 ? WfpLayer.ConnectV6 : WfpLayer.ConnectV4);
        Filter? decider;
        Subscriber[] subscribers;
        lock (_gate)
        {
            decider = _filters
                .Where(f => f.Spec.Layer == layer && f.Spec.Conditions.All(c => Matches(c, application, remote, remotePort, protocol)))
                .OrderByDescending(f => f.Spec.Weight)
                .FirstOrDefault();
            subscribers = [.. _subscribers];
        }
        if (decider is null || decider.Spec.Action == WfpAction.Permit)
            return true;
        foreach (Subscriber subscriber in subscribers)
        {
            subscriber.OnBlocked(new BlockedConnection(DateTimeOffset.UtcNow, application, remote, remotePort, protocol,
                inbound ? CalvoVan.Policy.FlowDirection.Inbound : CalvoVan.Policy.FlowDirection.Outbound,
                subscriber.FilterName(decider.Id)));
        }
        return false;
    }

    private static bool Matches(WfpCondition condition, string application, IPAddress remote, int port, byte protocol) => condition switch
    {
        AppIdCondition app => string.Equals(app.Path, application, StringComparison.OrdinalIgnoreCase),
        RemoteAddressCondition address => address.Ranges.Any(r => r.Contains(remote)),
        RemotePortCondition range => port >= range.From && port <= range.To,
        ProtocolCondition proto => proto.Protocol == protocol,
        _ => false, // no service runs here, so a service condition never matches
    };

    private sealed record Filter(ulong Id, WfpFilterSpec Spec, bool Persistent, Session? Owner);

    private sealed record Subscriber(Session Owner, Action<BlockedConnection> OnBlocked, Func<ulong, string> FilterName);

    private sealed class Session(InMemoryWfpEngine engine, bool dynamicSession) : IWfpSession
    {
        public WfpApplyResult Apply(IReadOnlyList<WfpFilterSpec> specs, bool persistent)
        {
            var skipped = new List<string>();
            lock (engine._gate)
            {
                engine._filters.Clear();
                foreach (WfpFilterSpec spec in specs)
                {
                    if (spec.Conditions.OfType<AppIdCondition>().FirstOrDefault(a => !File.Exists(a.Path)) is { } missing)
                    {
                        skipped.Add(spec.Name + ": the program '" + missing.Path + "' was not found on this computer");
                        continue;
                    }
                    engine._filters.Add(new Filter(engine._nextId++, spec, persistent, dynamicSession ? this : null));
                }
                return new WfpApplyResult(specs.Count - skipped.Count, skipped);
            }
        }

        public int DeleteEverything()
        {
            lock (engine._gate)
            {
                int count = engine._filters.Count;
                engine._filters.Clear();
                return count;
            }
        }

        public IReadOnlyList<WfpFilterInfo> ListFilters()
        {
            lock (engine._gate)
            {
                return engine._filters.Select(f => new WfpFilterInfo(f.Id, f.Spec.Name, WfpEngine.LayerKey(f.Spec.Layer),
                    f.Spec.Action == WfpAction.Block, f.Persistent, f.Spec.Weight)).ToList();
            }
        }

        public IDisposable SubscribeBlocked(Action<BlockedConnection> onBlocked, Func<ulong, string> filterName)
        {
            var subscriber = new Subscriber(this, onBlocked, filterName);
            lock (engine._gate)
                engine._subscribers.Add(subscriber);
            return new Unsubscribe(() => { lock (engine._gate) engine._subscribers.Remove(subscriber); });
        }

        public void Dispose()
        {
            lock (engine._gate)
            {
                engine._filters.RemoveAll(f => f.Owner == this);
                engine._subscribers.RemoveAll(s => s.Owner == this);
            }
        }
    }

    private sealed class Unsubscribe(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
