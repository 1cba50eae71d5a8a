/*
 * Runs nine connectivity checks in a fixed sequence, rates the run and summarizes it. Each check
 * appends exactly one numbered DoctorStep to a shared list. The adapter found first feeds the
 * local address, gateway and IPv6 checks, and the chosen gateway feeds the ping check, so those
 * calls must keep their order. The DNS, public address, internet and HTTPS checks call their
 * services independently. Every check returns its status, and all except IPv6 feed
 * ComputeSeverity, whose rating picks the summary text.
 */
using System.Diagnostics;
using System.Net.Sockets;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Interfaces;
using CalvoVan.Core.Results;
using CalvoVan.Diagnostics.Dns;
using CalvoVan.Diagnostics.Ping;
using CalvoVan.Network.Adapters;
using CalvoVan.Network.Internet;

namespace CalvoVan.Diagnostics.Doctor;

public sealed class NetworkDoctor : ICollector<DoctorResult>
{
    private readonly NetworkAdapterService _adapters;
    private readonly PingService _ping;
    private readonly DnsLookupService _dns;
    private readonly InternetStateService _internet;
    private readonly NetworkDoctorProbes _probes = new();

    /// <summary>
    /// Creates its own service instances. The other constructor takes them from the caller, so a
    /// run can use supplied services.
    /// </summary>
    public NetworkDoctor()
    {
        _adapters = new NetworkAdapterService();
        _ping = new PingService();
        _dns = new DnsLookupService();
        _internet = new InternetStateService();
    }

    public NetworkDoctor(NetworkAdapterService adapters, PingService ping, DnsLookupService dns, InternetStateService internet, NetworkDoctorProbes? probes = null)
    {
        _adapters = adapters;
        _ping = ping;
        _dns = dns;
        _internet = internet;
        _probes = probes ?? _probes;
    }

    /// <summary>
    /// Satisfies the collector interface by delegating to RunAsync, so both entry points produce
    /// the same result.
    /// </summary>
    public async Task<Result<DoctorResult>> CollectAsync(CancellationToken cancellationToken = default)
        => await RunAsync(cancellationToken).ConfigureAwait(false);

    public async Task<Result<DoctorResult>> RunAsync(CancellationToken cancellationToken = default)
    {
        // Timing spans every check plus rating and summary, so TotalMs is the wall time of the
        // whole run.
        var stopwatch = Stopwatch.StartNew();
        var steps = new List<DoctorStep>();

        // Must run first: the adapter it outputs, possibly null, is what steps 2, 3 and 8 inspect.
        // A null adapter makes steps 2 and 3 fail and step 8 report no IPv6.
        var adapterStatus = AddAdapterStep(steps, out var adapter);
        var localIpStatus = AddLocalIpStep(steps, adapter);
        var gatewayStatus = AddGatewayStep(steps, adapter, out var gateway);
        // Depends on the gateway from step 3. With no gateway this step is recorded as Skip and no
        // ping is attempted.
        var gatewayPingStatus = await AddGatewayPingStepAsync(steps, gateway, cancellationToken).ConfigureAwait(false);
        var dnsStatus = await AddDnsStepAsync(steps, cancellationToken).ConfigureAwait(false);
        var publicIpStatus = await AddPublicIpStepAsync(steps, cancellationToken).ConfigureAwait(false);
        var ipv4InternetStatus = await AddInternetStepAsync(steps, cancellationToken).ConfigureAwait(false);
        // IPv6 is informational only, so its status is discarded and never affects severity.
        _ = AddIpv6Step(steps, adapter);
        var httpsStatus = await AddHttpsStepAsync(steps, cancellationToken).ConfigureAwait(false);

        // Skip from the gateway ping does not raise severity by itself. It only occurs when the
        // gateway step has already failed, and that failure already makes the run Critical.
        var severity = ComputeSeverity(adapterStatus, localIpStatus, gatewayStatus, gatewayPingStatus, dnsStatus, publicIpStatus, ipv4InternetStatus, httpsStatus);
        var summary = BuildSummary(severity, steps);

        stopwatch.Stop();
        return Result<DoctorResult>.Success(new DoctorResult
        {
            Steps = steps,
            Severity = severity,
            Summary = summary,
            TotalMs = stopwatch.Elapsed.TotalMilliseconds
        });
    }

    private DoctorStepStatus AddAdapterStep(List<DoctorStep> steps, out NetworkAdapterInfo? adapter)
    {
        // Only the Value of the service result is used. A null adapter is recorded as a failure
        // and the run continues.
        adapter = _adapters.GetDefaultAdapter().Value;
        if (adapter is null)
        {
            steps.Add(new DoctorStep(1, "Adapter", DoctorStepStatus.Fail, "No active network adapter found."));
            return DoctorStepStatus.Fail;
        }
        steps.Add(new DoctorStep(1, "Adapter", DoctorStepStatus.Pass, $"{adapter.Name} ({adapter.Kind}) — {adapter.Status}"));
        return DoctorStepStatus.Pass;
    }

    private static DoctorStepStatus AddLocalIpStep(List<DoctorStep> steps, NetworkAdapterInfo? adapter)
    {
        // A missing adapter and an adapter with an empty IPv4 list are treated the same.
        if (adapter is null || adapter.Ipv4Addresses.Count == 0)
        {
            steps.Add(new DoctorStep(2, "Local IP", DoctorStepStatus.Fail, "No IPv4 address assigned."));
            return DoctorStepStatus.Fail;
        }
        steps.Add(new DoctorStep(2, "Local IP", DoctorStepStatus.Pass, string.Join(", ", adapter.Ipv4Addresses)));
        return DoctorStepStatus.Pass;
    }

    private static DoctorStepStatus AddGatewayStep(List<DoctorStep> steps, NetworkAdapterInfo? adapter, out string? gateway)
    {
        // Only the first configured gateway is used. A null adapter and an empty gateway list both
        // yield null.
        gateway = adapter?.Gateways.FirstOrDefault();
        if (gateway is null)
        {
            steps.Add(new DoctorStep(3, "Gateway", DoctorStepStatus.Fail, "No gateway configured."));
            return DoctorStepStatus.Fail;
        }
        steps.Add(new DoctorStep(3, "Gateway", DoctorStepStatus.Pass, gateway));
        return DoctorStepStatus.Pass;
    }

    private async Task<DoctorStepStatus> AddGatewayPingStepAsync(List<DoctorStep> steps, string? gateway, CancellationToken ct)
    {
        if (gateway is null)
        {
            steps.Add(new DoctorStep(4, "Gateway Ping", DoctorStepStatus.Skip, "No gateway to ping."));
            return DoctorStepStatus.Skip;
        }
        var ping = await _ping.RunAsync(new PingOptionsRequest(_probes.GatewayPingTarget ?? gateway, 3, 2000, 32), ct).ConfigureAwait(false);
        // Any reply counts: loss below 100 percent passes, so 1 received out of 3 sent still
        // passes. A failed ping result or total loss fails.
        if (ping.IsSuccess && ping.Value.LossPercent < 100)
        {
            steps.Add(new DoctorStep(4, "Gateway Ping", DoctorStepStatus.Pass, $"{ping.Value.Received}/{ping.Value.Sent} received, avg {ping.Value.AvgMs:F0} ms"));
            return DoctorStepStatus.Pass;
        }
        steps.Add(new DoctorStep(4, "Gateway Ping", DoctorStepStatus.Fail, "Gateway is not responding."));
        return DoctorStepStatus.Fail;
    }

    private async Task<DoctorStepStatus> AddDnsStepAsync(List<DoctorStep> steps, CancellationToken ct)
    {
        // Probes resolution with a fixed host. A successful result is not enough on its own: at
        // least one address must come back.
        var dns = await _dns.RunAsync(_probes.DnsHost, ct).ConfigureAwait(false);
        if (dns.IsSuccess && dns.Value.Entries.Count > 0)
        {
            // Shows at most the first three resolved addresses in the detail text.
            var sample = string.Join(", ", dns.Value.Entries.Select(e => e.Value).Take(3));
            steps.Add(new DoctorStep(5, "DNS", DoctorStepStatus.Pass, $"{_probes.DnsHost} resolved in {dns.Value.TotalMs:F0} ms — {sample}"));
            return DoctorStepStatus.Pass;
        }
        steps.Add(new DoctorStep(5, "DNS", DoctorStepStatus.Fail, $"Unable to resolve {_probes.DnsHost}."));
        return DoctorStepStatus.Fail;
    }

    private async Task<DoctorStepStatus> AddPublicIpStepAsync(List<DoctorStep> steps, CancellationToken ct)
    {
        var publicIp = await _internet.GetPublicIpAsync(ct).ConfigureAwait(false);
        var ip = publicIp.Value;
        // Passing depends only on having a public IPv4 address. IPv6 is appended when present, but
        // its absence is not a failure.
        if (ip.Ipv4 is null)
        {
            steps.Add(new DoctorStep(6, "Public IP", DoctorStepStatus.Fail, "Unable to determine public IPv4 address."));
            return DoctorStepStatus.Fail;
        }
        steps.Add(new DoctorStep(6, "Public IP", DoctorStepStatus.Pass, "IPv4: " + ip.Ipv4 + (ip.Ipv6 is null ? string.Empty : ", IPv6: " + ip.Ipv6)));
        return DoctorStepStatus.Pass;
    }

    private async Task<DoctorStepStatus> AddInternetStepAsync(List<DoctorStep> steps, CancellationToken ct)
    {
        var state = await _internet.CollectAsync(ct).ConfigureAwait(false);
        var conn = state.Value;
        if (conn.State == InternetState.Online)
        {
            steps.Add(new DoctorStep(7, "IPv4 Internet", DoctorStepStatus.Pass, $"{conn.Target} reachable in {conn.LatencyMs} ms"));
            return DoctorStepStatus.Pass;
        }
        // Uses the service's error text when there is one, and otherwise falls back to a generic
        // message naming the target.
        steps.Add(new DoctorStep(7, "IPv4 Internet", DoctorStepStatus.Fail, conn.Error ?? "No connectivity to " + conn.Target + "."));
        return DoctorStepStatus.Fail;
    }

    private static DoctorStepStatus AddIpv6Step(List<DoctorStep> steps, NetworkAdapterInfo? adapter)
    {
        // Drops addresses starting with fe80 (the IPv6 link-local prefix), compared
        // case-insensitively, so only addresses usable beyond the local link count. Both outcomes
        // of this step are Info.
        var ipv6 = adapter?.Ipv6Addresses.Where(a => !a.StartsWith("fe80", StringComparison.OrdinalIgnoreCase)).ToList();
        if (ipv6 is null || ipv6.Count == 0)
        {
            steps.Add(new DoctorStep(8, "IPv6 Internet", DoctorStepStatus.Info, "No global IPv6 address."));
            return DoctorStepStatus.Info;
        }
        steps.Add(new DoctorStep(8, "IPv6 Internet", DoctorStepStatus.Info, "IPv6 available: " + ipv6[0]));
        return DoctorStepStatus.Info;
    }

    private async Task<DoctorStepStatus> AddHttpsStepAsync(List<DoctorStep> steps, CancellationToken ct)
    {
        try
        {
            // Creates a new client for each run with a 6-second timeout. A timeout, a connection
            // error or caller cancellation all throw and are recorded in the catch as a Fail step.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            using var response = await http.GetAsync(_probes.HttpsUrl, ct).ConfigureAwait(false);
            // Any 2xx or 3xx code passes: the expected 204 passes, while 404 or 500 fails.
            var ok = (int)response.StatusCode is >= 200 and < 400;
            steps.Add(new DoctorStep(9, "HTTPS", ok ? DoctorStepStatus.Pass : DoctorStepStatus.Fail, $"Response {response.StatusCode}"));
            return ok ? DoctorStepStatus.Pass : DoctorStepStatus.Fail;
        }
        catch (Exception ex)
        {
            steps.Add(new DoctorStep(9, "HTTPS", DoctorStepStatus.Fail, ex.Message));
            return DoctorStepStatus.Fail;
        }
    }

    private static Severity ComputeSeverity(params DoctorStepStatus[] statuses)
    {
        // Fail outranks Info: one failing check makes the whole run Critical, whatever the other
        // checks returned.
        if (statuses.Any(s => s == DoctorStepStatus.Fail))
            return Severity.Critical;
        if (statuses.Any(s => s == DoctorStepStatus.Info))
            return Severity.Warning;
        return Severity.None;
    }

    private static string BuildSummary(Severity severity, List<DoctorStep> steps)
    {
        // Only the Critical text is built from the steps. It lists the names of failed steps in step
        // order; for example, a failed HTTPS check alone gives "Network problem detected: HTTPS.".
        return severity switch
        {
            Severity.None => "Network looks healthy — all critical checks passed.",
            Severity.Warning => "Network works, some optional checks passed with notes.",
            _ => "Network problem detected: " + string.Join("; ", steps.Where(s => s.Status == DoctorStepStatus.Fail).Select(s => s.Name)) + "."
        };
    }
}
