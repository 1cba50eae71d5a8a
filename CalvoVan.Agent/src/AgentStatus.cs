using CalvoVan.Core.Models;

namespace CalvoVan.Agent;

/// <summary>The agent's current status: updated by the worker, read by the status pipe.</summary>
public sealed class AgentStatus
{
    private readonly object _gate = new();
    private AgentStatusSnapshot _current = new();

    /// <summary>The latest snapshot.</summary>
    public AgentStatusSnapshot Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>Replaces the snapshot with <paramref name="change"/> applied to the current one.</summary>
    public void Update(Func<AgentStatusSnapshot, AgentStatusSnapshot> change)
    {
        lock (_gate) _current = change(_current);
    }
}
