/*
 * Resolves a host name through the system resolver, turns every returned address into an entry and
 * times the whole lookup. Any exception, including cancellation, becomes a DNS_LOOKUP_FAILED
 * failure result instead of propagating.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CalvoVan.Core.Interfaces;
using CalvoVan.Core.Results;

namespace CalvoVan.Diagnostics.Dns;

public sealed class DnsLookupService : ICollector<DnsLookupResult>
{
    public async Task<Result<DnsLookupResult>> RunAsync(string host, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var entries = new List<DnsLookupEntry>();
        try
        {
            var hostEntry = await System.Net.Dns.GetHostEntryAsync(host, cancellationToken).ConfigureAwait(false);
            foreach (var address in hostEntry.AddressList)
            {
                // IPv6 addresses become Aaaa and every other family is labelled A. Name holds the
                // host name returned by the resolver, which may differ from the queried host.
                entries.Add(new DnsLookupEntry(
                    address.AddressFamily == AddressFamily.InterNetworkV6 ? DnsRecordType.Aaaa : DnsRecordType.A,
                    hostEntry.HostName,
                    address.ToString()));
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return Result<DnsLookupResult>.Failure("DNS_LOOKUP_FAILED", ex.Message);
        }
        // An empty address list still succeeds with zero entries; the doctor's DNS step treats
        // that as a failure.
        stopwatch.Stop();
        return Result<DnsLookupResult>.Success(new DnsLookupResult
        {
            Host = host,
            Entries = entries,
            TotalMs = stopwatch.Elapsed.TotalMilliseconds
        });
    }

    /// <summary>
    /// Uses the same fixed probe host as the doctor's DNS step.
    /// </summary>
    public async Task<Result<DnsLookupResult>> CollectAsync(CancellationToken cancellationToken = default)
    {
        return await RunAsync("example.com", cancellationToken).ConfigureAwait(false);
    }
}
