/*
 * Each envelope tags an opaque byte payload with its message kind, protocol version, sender node,
 * stream and position in that stream.
 */
using CalvoVan.Core.Enums;

namespace CalvoVan.Core.Models;

/// <summary>Single message envelope inside a stream.</summary>
public sealed record Envelope
{
    public required int ProtocolVersion { get; init; }
    public required MessageType MessageType { get; init; }
    public Guid? OrganizationId { get; init; }
    public required Guid NodeId { get; init; }
    public required Guid StreamId { get; init; }
    public required long Sequence { get; init; }
    public required DateTimeOffset SentAtUtc { get; init; }

    public required ReadOnlyMemory<byte> Payload { get; init; }
}
