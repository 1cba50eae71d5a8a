/*
 * One named numeric reading from a node at a time, optionally scoped to an interface and unit.
 */
namespace CalvoVan.Core.Models;

public sealed record MetricSample
{
    public required Guid NodeId { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }
    public required string Name { get; init; }
    public required double Value { get; init; }
    public string? InterfaceName { get; init; }
    public string? Unit { get; init; }
}
