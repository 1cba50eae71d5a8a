using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using CalvoVan.Core.Interfaces;
using CalvoVan.Core.Results;

namespace CalvoVan.Diagnostics.Traceroute;

public sealed record TracerouteOptionsRequest(
    string Host,
    int MaxHops = 30,
    int ProbesPerHop = 3,
    int TimeoutMs = 3000);

public sealed class TracerouteService : ICollector<TracerouteResult>
{
    public async Task<Result<TracerouteResult>> RunAsync(TracerouteOptionsRequest request,
        CancellationToken cancellationToken = default)
    {
        var resolved = await ResolveAsync(request.Host, cancellationToken).ConfigureAwait(false);
        if (resolved is null)
            return Result<TracerouteResult>.Failure("TRACEROUTE_HOST_UNRESOLVED",
                $"Unable to resolve host '{request.Host}'.");

        var target = IPAddress.Parse(resolved);
        var hops = new List<TracerouteHop>();
        var reached = false;
        var stopwatch = Stopwatch.StartNew();

        using var ping = new global::System.Net.NetworkInformation.Ping();

        // The reached flag is tested only between hops, so the remaining probes of the reaching
        // hop still run.
        for (var ttl = 1; ttl <= request.MaxHops && !reached; ttl++)
        {
            var latencies = new List<double?>(request.ProbesPerHop);
            string? hopAddress = null;

            for (var probe = 0; probe < request.ProbesPerHop; probe++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return Result<TracerouteResult>.Failure("TRACEROUTE_CANCELLED", "The trace was cancelled.");
                try
                {
                    var reply = await ping
                        .SendPingAsync(target, request.TimeoutMs, new byte[32], new PingOptions(ttl, true))
                        .ConfigureAwait(false);
                    if (reply.Status == IPStatus.Success)
                    {
                        reached = true;
                        hopAddress = reply.Address.ToString();
                        latencies.Add(reply.RoundtripTime);
                    }
                    else if (reply.Status == IPStatus.TimedOut)
                        latencies.Add(null);
                    else
                    {
                        hopAddress ??= reply.Address.ToString();
                        // A zero round-trip time is stored as null, just like a missing answer.
                        latencies.Add(reply.RoundtripTime > 0 ? reply.RoundtripTime : null);
                    }
                }
                catch (PingException)
                {
                    latencies.Add(null);
                }
            }

            hops.Add(new TracerouteHop(ttl, hops is [.., var previous] && previous.Address == hopAddress
                ? null
                : hopAddress, latencies));
        }

        stopwatch.Stop();
        return Result<TracerouteResult>.Success(new TracerouteResult
        {
            Host = request.Host,
            ResolvedAddress = resolved,
            Hops = hops,
            ReachedTarget = reached,
            TotalMs = stopwatch.Elapsed.TotalMilliseconds
        });
    }

    public Task<Result<TracerouteResult>> CollectAsync(CancellationToken cancellationToken = default)
        => RunAsync(new TracerouteOptionsRequest("1.1.1.1", MaxHops: 10, ProbesPerHop: 3), cancellationToken);

    private static async Task<string?> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        // An IP literal is returned without a DNS lookup and may be IPv6.
        if (IPAddress.TryParse(host, out var literal))
            return literal.ToString();
        try
        {
            // Only IPv4 addresses are requested, and the first one is used.
            return (await System.Net.Dns.GetHostAddressesAsync(host, System.Net.Sockets.AddressFamily.InterNetwork,
                cancellationToken).ConfigureAwait(false)).FirstOrDefault()?.ToString();
        }
        catch (Exception)
        {
            // Any failure, including cancellation, becomes null and is reported as an unresolved
            // host.
            return null;
        }
    }
}
