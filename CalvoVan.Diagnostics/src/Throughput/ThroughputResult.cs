/*
 * Stores one direction's byte count, elapsed seconds and round-trip time.
 */
namespace CalvoVan.Diagnostics.Throughput;

public sealed record ThroughputResult(
    ThroughputDirection Direction,
    long Bytes,
    double Seconds,
    double RttMs)
{
    /// <summary>
    /// 5,000,000 bytes over 2 s gives 40,000,000 bits, which is 20 Mbps; zero or negative Seconds
    /// yields 0 instead of dividing.
    /// </summary>
    public double Mbps => Seconds <= 0 ? 0 : Bytes * 8L / Seconds / 1_000_000d;
}
