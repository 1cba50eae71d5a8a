/*
 * Immutable records for a port scan: one port's outcome with an optional service name and latency,
 * and scan settings whose timeout defaults to three seconds.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace CalvoVan.Diagnostics.Tools;

public sealed record PortResult(int Port, PortState State, string? Service, int? LatencyMs);

public sealed record PortScanOptions
{
    /// <summary>Several connections run in parallel, 200 by default, adjustable.</summary>
    public int Concurrency { get; init; } = 200;

    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(3);
}
