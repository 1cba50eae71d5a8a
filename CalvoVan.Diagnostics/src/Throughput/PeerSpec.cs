/*
 * Settings for one peer: host and throughput port, a secret, a seconds count, loss and latency
 * ceilings, and a repeat interval in minutes, each with a default.
 */
namespace CalvoVan.Diagnostics.Throughput;

public sealed class PeerSpec
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int ThroughputPort { get; set; } = 5201;
    public string Secret { get; set; } = string.Empty;

    // Throughput floor in Mbps; 0 disables the check (loss/latency still apply).
    public double MinMbps { get; set; }

    public int Seconds { get; set; } = 3;
    public double MaxLossPercent { get; set; } = 20;
    public double MaxLatencyMs { get; set; } = 300;
    public int IntervalMinutes { get; set; } = 15;
}
