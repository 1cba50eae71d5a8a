/*
 * Snapshot of an agent's state at one moment; the nullable members are optional readings that a
 * report may leave out.
 */
namespace CalvoVan.Core.Models;

public sealed record AgentHealth
{
    public required Guid NodeId { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }
    public required string AgentVersion { get; init; }
    public required bool MonitoringActive { get; init; }
    public required long BufferedEvents { get; init; }
    public double? CpuPercent { get; init; }
    public long? WorkingSetBytes { get; init; }
    public string? ActivePolicyVersion { get; init; }
}
