using System.Net.NetworkInformation;
using CalvoVan.Core.Interfaces;
using CalvoVan.Core.Results;

namespace CalvoVan.Diagnostics.Mtr;

public sealed record MtrOptions(
    string Host,
    int Cycles = 5,
    int MaxHops = 20,
    int TimeoutMs = 2000);

public sealed record MtrHopResult
{
    public required int Hop { get; init; }
    public string? Address { get; init; }
    public required int Sent { get; init; }
    public required int Received { get; init; }
    public required double LossPercent { get; init; }
    public double? AverageMs { get; init; }
    public double? BestMs { get; init; }
    public double? WorstMs { get; init; }
}

public sealed record MtrResult
{
    public required string Host { get; init; }
    public required IReadOnlyList<MtrHopResult> Hops { get; init; }
}
