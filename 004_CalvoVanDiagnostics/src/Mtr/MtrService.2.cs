using System.Net.NetworkInformation;
using CalvoVan.Core.Results;
using CalvoVan.Diagnostics.Traceroute;

namespace CalvoVan.Diagnostics.Mtr;

public sealed class MtrService
{
    private readonly TracerouteService _traceroute = new();

    public async Task<Result<MtrResult>> RunAsync(
        MtrOptions options,
        CancellationToken cancellationToken = default)
    {
        Result<TracerouteResult> tracerouteResult = await _traceroute
            .RunAsync(
                options: new TracerouteOptionsRequest(
                    Host: options.Host,
                    MaxHops: options.MaxHops,
                    Attempts: 1,
                    TimeoutMs: options.TimeoutMs),
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        if (!tracerouteResult.IsSuccess)
        {
            return Result<MtrResult>.Failure(
                tracerouteResult.Error);
        }

        List<MtrHopResult> hops = [];

        using Ping ping = new();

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
