/*
 * Records a traceroute outcome. Each hop holds its TTL number, a responder address (null when
 * unknown or the same as the previous hop) and one latency per probe, which is null when there was
 * no answer.
 */
using System.Collections.Generic;

namespace CalvoVan.Diagnostics.Traceroute;

public sealed record TracerouteHop(
    int Hop,
    string? Address,
    IReadOnlyList<double?> LatenciesMs);

public sealed record TracerouteResult
{
    public required string Host { get; init; }
    public required string ResolvedAddress { get; init; }
    public required IReadOnlyList<TracerouteHop> Hops { get; init; }
    public required bool ReachedTarget { get; init; }
    public required double TotalMs { get; init; }
}
