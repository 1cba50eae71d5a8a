namespace CalvoVan.Diagnostics.Throughput;

/// <summary>Rate arithmetic for throughput measurements.</summary>
public static class ThroughputMath
{
    /// <summary>Whole megabits per second for a byte count over a duration; 0 without a duration.</summary>
    public static int Mbps(long bytes, double seconds) => seconds <= 0 ? 0 : (int)Math.Round(bytes * 8d / seconds / 1_000_000d);
}
