/*
 * Produces mtr-style statistics for each hop. A single traceroute pass finds the route, then each
 * hop with a parseable IP address is pinged a fixed number of times and its loss and round-trip
 * times are summarised. A failed traceroute fails the whole run with its error. Pings are awaited
 * one after another on one Ping instance. With the defaults, 20 hops answering nothing could take
 * about 20 × 5 × 2 s = 200 s after the traceroute.
 */
using System.Net.NetworkInformation;
using CalvoVan.Core.Interfaces;
using CalvoVan.Core.Results;
using CalvoVan.Diagnostics.Traceroute;

namespace CalvoVan.Diagnostics.Mtr;

/// <summary>
/// Cycles is the number of pings sent to each hop, and TimeoutMs applies to the traceroute and to
/// every ping.
/// </summary>
public sealed record MtrOptions(
    string Host,
    int Cycles = 5,
    int MaxHops = 20,
    int TimeoutMs = 2000);

/// <summary>
/// The three timing fields stay null when no ping to the hop succeeded.
/// </summary>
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

public sealed class MtrService
{
    private readonly TracerouteService _traceroute = new();

    public async Task<Result<MtrResult>> RunAsync(
        MtrOptions options,
        CancellationToken cancellationToken = default)
    {
        // One probe per hop is enough here, because the traceroute only needs to find the route;
        // timings come from the pings below.
        Result<TracerouteResult> tracerouteResult = await _traceroute
            .RunAsync(
                request: new TracerouteOptionsRequest(
                    Host: options.Host,
                    MaxHops: options.MaxHops,
                    ProbesPerHop: 1,
                    TimeoutMs: options.TimeoutMs),
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        if (!tracerouteResult.IsSuccess)
        {
            return Result<MtrResult>.Failure(
                tracerouteResult.Error);
        }

        List<MtrHopResult> hops = [];

        using global::System.Net.NetworkInformation.Ping ping = new();

        // Hops whose address is missing or not an IP address are dropped, so the hop numbers in
        // the result can have gaps.
        foreach (TracerouteHop hop in tracerouteResult.Value.Hops
            .Where(h => System.Net.IPAddress.TryParse(h.Address, out _)))
        {
            List<double> samples = [];

            for (int i = 0; i < options.Cycles; i++)
            {
                try
                {
                    PingReply reply = await ping.SendPingAsync(
                            hop.Address!,
                            options.TimeoutMs)
                        .ConfigureAwait(false);

                    // Timeouts and other failed statuses come back as replies rather than
                    // exceptions, and they are simply not counted as samples.
                    if (reply.Status == IPStatus.Success)
                    {
                        samples.Add(reply.RoundtripTime);
                    }
                }
                catch (PingException)
                {
                    // Continue collecting remaining samples.
                }
            }

            // Loss and timings come from successful replies only. Example: 5 cycles with 3 replies
            // gives (5 − 3) × 100 / 5 = 40 percent loss, and Average, Min and Max are taken over
            // those 3 samples.
            hops.Add(new MtrHopResult
            {
                Hop = hop.Hop,
                Address = hop.Address,
                Sent = options.Cycles,
                Received = samples.Count,
                LossPercent = ((options.Cycles - samples.Count) * 100.0) / options.Cycles,
                AverageMs = samples.Count == 0 ? null : samples.Average(),
                BestMs = samples.Count == 0 ? null : samples.Min(),
                WorstMs = samples.Count == 0 ? null : samples.Max()
            });
        }

        return Result<MtrResult>.Success(new MtrResult
        {
            Host = options.Host,
            Hops = hops
        });
    }
}
