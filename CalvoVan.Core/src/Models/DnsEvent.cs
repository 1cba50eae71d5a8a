/*
 * Immutable record of one DNS lookup seen on a node: IDs, time, query name and record type are
 * required, while process, resolver, answers and timing are optional.
 */
namespace CalvoVan.Core.Models;

public sealed record DnsEvent
{
    public required Guid EventId { get; init; }
    public required Guid NodeId { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }

    public int? ProcessId { get; init; }
    public string? ProcessName { get; init; }

    public required string QueryName { get; init; }
    public required string RecordType { get; init; }
    public string? Resolver { get; init; }

    /// <summary>
    /// When left unset, this is an empty array rather than null.
    /// </summary>
    public IReadOnlyList<string> ResponseAddresses { get; init; } = Array.Empty<string>();

    public string? Rcode { get; init; }
    public double? ResponseTimeMs { get; init; }
}
