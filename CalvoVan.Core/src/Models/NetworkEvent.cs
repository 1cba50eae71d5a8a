/*
 * Init-only record of one typed event on a node at a given time.
 */
using CalvoVan.Core.Enums;

namespace CalvoVan.Core.Models;

public sealed record NetworkEvent
{
    public required Guid EventId { get; init; }
    public required Guid NodeId { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }
    public required NetworkEventType Type { get; init; }
    public string? InterfaceName { get; init; }
    /// <summary>
    /// Before and after values are held as strings, and either may be null.
    /// </summary>
    public string? PreviousValue { get; init; }
    public string? NewValue { get; init; }
    public string? Details { get; init; }
}
