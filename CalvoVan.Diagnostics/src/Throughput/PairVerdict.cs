/*
 * Classifies one peer's link measurement against its limits and selects which peers are due for
 * another run. Violations returns short codes that carry the measured value, and Due filters peers
 * by name, host and the time since their last run.
 */
using System.Net.NetworkInformation;

namespace CalvoVan.Diagnostics.Throughput;

/// <summary>
/// A null value means that part was not measured. Error marks a throughput failure.
/// </summary>
public sealed record PairMeasurement(
    string Peer,
    double? AvgMs,
    double? LossPercent,
    ThroughputResult? Upload,
    ThroughputResult? Download,
    string? Error);

// Pure classification: which rule trips for one peer's measurement. Empty means
// the link qualifies. Loss/latency rules are skipped (not "passed") when the
// measurement has no value for them.
public static class PairVerdict
{
    public static IReadOnlyList<string> Violations(PeerSpec peer, PairMeasurement m)
    {
        var violations = new List<string>();

        // Only a measurement with neither latency nor loss counts as a failed ping; having just
        // one of the two is not flagged.
        if (m.AvgMs is null && m.LossPercent is null)
        {
            violations.Add("ping_failed");
        }

        if (m.LossPercent is { } loss && loss > peer.MaxLossPercent)
        {
            // F0 rounds the value into the code. For example, loss 12.4 against a limit of 10
            // gives "loss_12pct".
            violations.Add($"loss_{loss:F0}pct");
        }

        if (m.AvgMs is { } ms && ms > peer.MaxLatencyMs)
        {
            violations.Add($"latency_{ms:F0}ms");
        }

        // This check does not depend on Upload or Download, so it can appear next to speed
        // violations.
        if (m.Error is not null)
        {
            violations.Add("throughput_failed");
        }

        // A MinMbps of zero or less turns off the speed checks. A missing Upload or Download
        // result is skipped rather than counted as slow.
        if (peer.MinMbps > 0)
        {
            if (m.Upload is { } up && up.Mbps < peer.MinMbps)
            {
                violations.Add($"upload_{up.Mbps:F0}mbps");
            }

            if (m.Download is { } down && down.Mbps < peer.MinMbps)
            {
                violations.Add($"download_{down.Mbps:F0}mbps");
            }
        }

        return violations;
    }

    public static IReadOnlyList<PeerSpec> Due(
        IEnumerable<PeerSpec> peers,
        IReadOnlyDictionary<string, DateTimeOffset> lastRun,
        DateTimeOffset now)
    {
        // Peers with an empty name or host are never due, and a peer with no recorded run is due
        // at once. IntervalMinutes is raised to at least 1: with an interval of 0 and a last run
        // 30 s ago, the peer is not due yet. Runs are looked up by name, so peers that share a
        // name share one entry.
        return peers.Where(peer =>
                peer.Name.Length > 0 && peer.Host.Length > 0
                && (!lastRun.TryGetValue(peer.Name, out var last)
                    || now - last >= TimeSpan.FromMinutes(Math.Max(1, peer.IntervalMinutes))))
            .ToList()
            .AsReadOnly();
    }
}
