/*
 * Builds per-moment snapshots, per-app traffic summaries and a comparison of two periods from a
 * list of recorded flows. Each query uses a flow's start and a derived end, where EndOf caps flows
 * that never closed. AppName and DestinationOf supply the grouping keys. Snapshot filters the
 * active flows and summarizes them, Frames repeats Snapshot at a fixed step, and Diff compares the
 * keys of two summarized flow sets.
 */
using CalvoVan.Core.Models;

namespace CalvoVan.Storage.Analysis;

/// <summary>
/// Replays the recorded flow ledger into a timeline. Flows carry start/end
/// spans, so "what was running at time T" is a window query rather than
/// reconstructing connect/close events — cheaper and robust to gaps.
/// </summary>
public static class HistoryAnalysis
{
    // Cap an open flow (no end yet) so it cannot be "active" forever.
    public static readonly TimeSpan MaxOpenAge = TimeSpan.FromHours(6);

    /// <summary>
    /// Falls back from the process name to the file name of the path ("/usr/bin/curl" gives
    /// "curl"), then to "Unknown", so every flow gets a grouping key.
    /// </summary>
    public static string AppName(Flow flow)
        => string.IsNullOrWhiteSpace(flow.ProcessName)
            ? (string.IsNullOrWhiteSpace(flow.ProcessPath) ? "Unknown" : Path.GetFileName(flow.ProcessPath))
            : flow.ProcessName!;

    public static string DestinationOf(Flow flow)
        => string.IsNullOrWhiteSpace(flow.RemoteDomain) ? flow.RemoteIp : flow.RemoteDomain!;

    /// <summary>
    /// An unfinished flow started at 10:00 is treated as ending at 16:00.
    /// </summary>
    public static DateTimeOffset EndOf(Flow flow)
        => flow.EndedAtUtc ?? flow.StartedAtUtc + MaxOpenAge;

    /// <summary>
    /// Both bounds are inclusive, so a flow ending exactly at the instant still counts as active.
    /// </summary>
    public static bool IsActiveAt(Flow flow, DateTimeOffset at)
        => flow.StartedAtUtc <= at && EndOf(flow) >= at;

    /// <summary>
    /// A flow starting exactly at `to` is excluded, but one ending exactly at `from` is included.
    /// </summary>
    public static bool Overlaps(Flow flow, DateTimeOffset from, DateTimeOffset to)
        => flow.StartedAtUtc < to && EndOf(flow) >= from;

    public static MomentSnapshot Snapshot(IEnumerable<Flow> flows, DateTimeOffset at, int topDestinations = 15)
    {
        var active = flows.Where(f => IsActiveAt(f, at)).ToList();
        // Destinations are grouped case-sensitively here and ranked by flow count, and the stable
        // sort keeps ties in first-seen order.
        return new MomentSnapshot(at, active.Count, Summarize(active),
            active.GroupBy(DestinationOf).OrderByDescending(g => g.Count())
                  .Take(topDestinations).Select(g => g.Key).ToArray());
    }

    /// <summary>Snapshots every <paramref name="step"/> between two instants.</summary>
    public static IEnumerable<MomentSnapshot> Frames(IReadOnlyList<Flow> flows,
        DateTimeOffset from, DateTimeOffset to, TimeSpan step)
    {
        if (step <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(step));
        // Both ends are inclusive, so 00:00 to 01:00 with a 15-minute step yields five frames,
        // each of which rescans the whole list.
        for (var at = from; at <= to; at += step)
            yield return Snapshot(flows, at);
    }

    /// <summary>
    /// Names merge case-insensitively, so each row keeps the first spelling seen.
    /// </summary>
    public static IReadOnlyList<AppActivity> Summarize(IEnumerable<Flow> flows)
        => flows.GroupBy(AppName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AppActivity(
                g.Key,
                g.Count(),
                g.Select(DestinationOf).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                g.Sum(f => f.BytesSent),
                g.Sum(f => f.BytesReceived)))
            .OrderByDescending(a => a.TotalBytes).ThenByDescending(a => a.Flows)
            .ToArray();

    public static PeriodDiff Diff(IEnumerable<Flow> before, IEnumerable<Flow> after)
    {
        // Each set is copied once because both Summarize and DestinationsOf scan it.
        var beforeFlows = before.ToList();
        var afterFlows = after.ToList();

        var appsBefore = Summarize(beforeFlows).ToDictionary(x => x.App, StringComparer.OrdinalIgnoreCase);
        var appsAfter = Summarize(afterFlows).ToDictionary(x => x.App, StringComparer.OrdinalIgnoreCase);

        // Maps each destination to the sorted, distinct apps that reached it.
        static Dictionary<string, List<string>> DestinationsOf(List<Flow> flows)
            => flows.GroupBy(DestinationOf, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(AppName).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList(),
                        StringComparer.OrdinalIgnoreCase);

        var destBefore = DestinationsOf(beforeFlows);
        var destAfter = DestinationsOf(afterFlows);

        return new PeriodDiff(
            AppsAdded: appsAfter.Keys.Where(k => !appsBefore.ContainsKey(k)).Order().ToArray(),
            AppsRemoved: appsBefore.Keys.Where(k => !appsAfter.ContainsKey(k)).Order().ToArray(),
            NewDestinations: destAfter.Where(kv => !destBefore.ContainsKey(kv.Key))
                .Select(kv => new NewDestination(kv.Key, kv.Value)).OrderBy(d => d.Destination).ToArray(),
            GoneDestinations: destBefore.Where(kv => !destAfter.ContainsKey(kv.Key))
                .Select(kv => new NewDestination(kv.Key, kv.Value)).OrderBy(d => d.Destination).ToArray(),
            AppChanges: appsAfter.Keys.Intersect(appsBefore.Keys, StringComparer.OrdinalIgnoreCase)
                .Select(k => new AppChange(k, appsBefore[k].TotalBytes, appsAfter[k].TotalBytes,
                    appsBefore[k].Flows, appsAfter[k].Flows))
                .OrderByDescending(c => Math.Abs(c.BytesAfter - c.BytesBefore)).ToArray());
    }
}
