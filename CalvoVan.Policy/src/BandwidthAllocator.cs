namespace CalvoVan.Policy;

/// <summary>One party's claim on a shared link, in bits per second; a maximum of 0 means no cap.</summary>
public sealed record AllocationRequest(Guid Id, Priority Priority, ulong Demand, ulong Minimum, ulong Maximum);

/// <summary>Shares a link's capacity between requests.</summary>
public static class BandwidthAllocator
{
    /// <summary>
    /// Weighted max-min fair share: each request first gets its minimum (scaled down together when
    /// the minimums alone exceed the capacity), then the rest is shared by priority weight (Low 1,
    /// Standard 2, High 4), never past a request's demand or maximum; what a capped request leaves
    /// goes to the others. The rates never add up to more than <paramref name="capacity"/>.
    /// </summary>
    public static IReadOnlyDictionary<Guid, ulong> Allocate(ulong capacity, IReadOnlyList<AllocationRequest> requests)
    {
        var limit = requests.ToDictionary(r => r.Id, r => (double)(r.Maximum > 0 ? Math.Min(r.Demand, r.Maximum) : r.Demand));
        var minimums = requests.Sum(r => (double)Math.Min(r.Minimum, (ulong)limit[r.Id]));
        var given = requests.ToDictionary(r => r.Id, r => minimums > capacity
            ? Math.Min(r.Minimum, limit[r.Id]) * capacity / minimums
            : Math.Min(r.Minimum, limit[r.Id]));
        var left = capacity - given.Values.Sum();

        var open = requests.Where(r => given[r.Id] < limit[r.Id]).ToList();
        while (left > 0.5 && open.Count > 0)
        {
            var weights = open.Sum(r => Weight(r.Priority));
            var spent = 0.0;
            foreach (var r in open)
            {
                var share = Math.Min(left * Weight(r.Priority) / weights, limit[r.Id] - given[r.Id]);
                given[r.Id] += share;
                spent += share;
            }
            left -= spent;
            open = open.Where(r => given[r.Id] < limit[r.Id]).ToList();
        }
        return given.ToDictionary(kv => kv.Key, kv => (ulong)Math.Floor(kv.Value));
    }

    private static double Weight(Priority priority) => priority switch
    {
        Priority.Low => 1,
        Priority.High => 4,
        _ => 2,
    };
}
