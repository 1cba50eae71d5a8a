/*
 * Versioned, named policy with an action, a list of field/operator/value conditions, an optional
 * effective window and an enable flag.
 */
using CalvoVan.Core.Enums;

namespace CalvoVan.Core.Models;

public sealed record Policy
{
    public required Guid PolicyId { get; init; }
    public required long Version { get; init; }
    public required string Name { get; init; }
    public required PolicyAction Action { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<PolicyCondition> Conditions { get; init; } = [];
    public DateTimeOffset? EffectiveFromUtc { get; init; }
    public DateTimeOffset? EffectiveUntilUtc { get; init; }
    public string? Checksum { get; init; }
    /// <summary>
    /// Enabled unless set to false.
    /// </summary>
    public bool Enabled { get; init; } = true;
}

public sealed record PolicyCondition
{
    public required string Field { get; init; }
    public required string Operator { get; init; }
    public required string Value { get; init; }
}
