/*
 * Pings a host a set number of times and reduces the replies to loss, minimum, maximum, average
 * and jitter figures. The host is resolved once, to an IPv4 address or an accepted literal. Every
 * attempt is recorded, with thrown ones stored as Unknown, so the statistics cover the full list.
 * CollectAsync runs the same path with a fixed request.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CalvoVan.Core.Interfaces;
using CalvoVan.Core.Results;

namespace CalvoVan.Diagnostics.Ping;

public sealed class PingService : ICollector<PingResult>
{
    public async Task<Result<PingResult>> RunAsync(
        PingOptionsRequest request,
        CancellationToken cancellationToken = default)
    {
        var resolved = await ResolveAsync(request.Host, cancellationToken).ConfigureAwait(false);
        // Resolution errors come back as null rather than as exceptions, so this is the only
        // unresolved path.
        if (resolved is null)
        {
            return Result<PingResult>.Failure(
                "PING_HOST_UNRESOLVED",
                $"Unable to resolve host '{request.Host}'.");
        }

        var replies = new List<PingReplyInfo>();
        using var ping = new global::System.Net.NetworkInformation.Ping();

        for (var attempt = 0; attempt < request.Count; attempt++)
        {
            // Cancellation is checked only between attempts. Stopping early still returns success,
            // with statistics over the replies gathered so far.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                var payload = new byte[request.BufferSize];
                var reply = await ping.SendPingAsync(resolved, request.TimeoutMs, payload).ConfigureAwait(false);
                replies.Add(new PingReplyInfo(
                    reply.Address?.ToString() ?? resolved,
                    reply.Status,
                    reply.RoundtripTime,
                    reply.Options?.Ttl ?? 0,
                    reply.Buffer));
            }
#pragma warning disable CA1031
            catch (Exception exception) when (exception is PingException or ArgumentException)
#pragma warning restore CA1031
            {
                replies.Add(new PingReplyInfo(
                    resolved,
                    IPStatus.Unknown,
                    0,
                    0,
                    Array.Empty<byte>()));
            }
        }

        var successful = replies.Where(r => r.Status == IPStatus.Success).ToList();
        var times = successful.Select(r => (double)r.RoundTripMs).OrderBy(t => t).ToList();
        var average = times.Count > 0 ? times.Average() : (double?)null;
        // Jitter is the mean absolute change between consecutive successful replies in send order,
        // not in sorted order. Times of 10, 14 and 11 give differences of 4 and 3, so 3.5.
        var jitter = times.Count > 1
            ? successful.Zip(successful.Skip(1), static (a, b) => (double)Math.Abs(b.RoundTripMs - a.RoundTripMs)).Average()
            : (double?)null;

        var result = new PingResult
        {
            Host = request.Host,
            ResolvedAddress = resolved,
            Sent = replies.Count,
            Received = successful.Count,
            LossPercent = replies.Count == 0
                ? 100d
                : (replies.Count - successful.Count) * 100d / replies.Count,
            MinMs = times.Count > 0 ? times[0] : null,
            MaxMs = times.Count > 0 ? times[^1] : null,
            AvgMs = average,
            JitterMs = jitter,
            Replies = replies
        };

        return Result<PingResult>.Success(result);
    }

    public Task<Result<PingResult>> CollectAsync(CancellationToken cancellationToken = default)
    {
        var defaultRequest = new PingOptionsRequest("1.1.1.1", 4, 4000, 32);
        return RunAsync(defaultRequest, cancellationToken);
    }

    private static async Task<string?> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        if (IPAddress.TryParse(host, out var parsed))
        {
            return IsPingable(parsed) ? parsed.ToString() : null;
        }

        try
        {
            // Only IPv4 answers are requested and the first pingable one is used. Any lookup error
            // yields null.
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cancellationToken)
                .ConfigureAwait(false);
            return addresses.FirstOrDefault(IsPingable)?.ToString();
        }
#pragma warning disable CA1031
        catch (Exception)
#pragma warning restore CA1031
        {
            return null;
        }
    }

    private static bool IsPingable(IPAddress address)
    {
        // Rejects the unspecified IPv4 and IPv6 addresses, the IPv4 broadcast address and IPv6
        // multicast addresses.
        return !address.Equals(IPAddress.Any)
            && !address.Equals(IPAddress.IPv6Any)
            && !address.Equals(IPAddress.Broadcast)
            && !address.IsIPv6Multicast;
    }
}
