/*
 * Immutable record of one network connection seen on a node. Endpoints, transport, direction,
 * start time and state are required, while organization, site, end time, owning process, remote
 * domain, ASN, country and packet counts may be absent.
 */
using CalvoVan.Core.Enums;

namespace CalvoVan.Core.Models;

public sealed record Flow
{
    public required Guid FlowId { get; init; }
    public Guid? OrganizationId { get; init; }
    public Guid? SiteId { get; init; }
    public required Guid NodeId { get; init; }

    public required DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset? EndedAtUtc { get; init; }

    public required Direction Direction { get; init; }

    public required string LocalIp { get; init; }
    public required int LocalPort { get; init; }
    public required string RemoteIp { get; init; }
    public required int RemotePort { get; init; }
    public required TransportProtocol Transport { get; init; }
    public string? ApplicationProtocol { get; init; }

    public int? ProcessId { get; init; }
    public string? ProcessName { get; init; }
    public string? ProcessPath { get; init; }
    public string? ProcessHash { get; init; }
    public string? Publisher { get; init; }

    public string? RemoteDomain { get; init; }
    public int? Asn { get; init; }
    public string? Country { get; init; }

    /// <summary>
    /// Byte counters default to zero when not set, unlike the nullable packet counters below, so an
    /// unset byte count reads the same as zero.
    /// </summary>
    public long BytesSent { get; init; }
    public long BytesReceived { get; init; }
    public long? PacketsSent { get; init; }
    public long? PacketsReceived { get; init; }

    public required FlowState State { get; init; }
}
