/*
 * Runs the network doctor against the machine's real adapter and a local HTTP probe server. It
 * runs once with probe paths the server answers and once with paths it does not, then checks the
 * nine ordered steps, their statuses, the severity and the summary.
 */
using CalvoVan.Core.Enums;
using CalvoVan.Diagnostics.Dns;
using CalvoVan.Diagnostics.Doctor;
using CalvoVan.Diagnostics.Ping;
using CalvoVan.Network.Adapters;
using CalvoVan.Network.Internet;
using CalvoVan.Stubs.Probes;

namespace CalvoVan.Tests.Diagnostics;

public class DoctorTests
{
    /// <summary>
    /// Points the probe, public-IPv4 and public-IPv6 URLs at the local server; an unknown path such
    /// as gone makes those probes fail.
    /// </summary>
    private static Task<CalvoVan.Core.Results.Result<DoctorResult>> RunAsync(string url, string probe, string ip) =>
        new NetworkDoctor(new NetworkAdapterService(), new PingService(), new DnsLookupService(),
            new InternetStateService(new InternetStateOptions { ProbeUrl = new(url + probe), PublicIpv4Url = new(url + ip), PublicIpv6Url = new(url + ip) }),
            new NetworkDoctorProbes("127.0.0.1", "localhost", url + probe)).CollectAsync();

    [Fact]
    public async Task J13_Doctor_RunsNineStepsRatesAndSummarises()
    {
        using var http = ProbeServers.Http(out var url);

        var healthy = (await RunAsync(url, "generate_204", "ip")).Value;
        Assert.Equal(Enumerable.Range(1, 9), healthy.Steps.Select(s => s.Order));
        Assert.Equal(new[] { "Adapter", "Local IP", "Gateway", "Gateway Ping", "DNS", "Public IP", "IPv4 Internet", "IPv6 Internet", "HTTPS" },
            healthy.Steps.Select(s => s.Name));
        var adapter = new NetworkAdapterService().GetDefaultAdapter().Value;
        // The first four steps depend on the host's own network, so they must pass only when the
        // default adapter has both an IPv4 address and a gateway. Step 8, IPv6 Internet, is never
        // required to pass.
        var machineOk = adapter is { Ipv4Addresses.Count: > 0, Gateways.Count: > 0 };
        Assert.All(healthy.Steps.Skip(machineOk ? 0 : 4).Where(s => s.Order != 8), s => Assert.Equal(DoctorStepStatus.Pass, s.Status));
        // Steps[5] is Public IP, answered by the probe server's ip path.
        Assert.Equal("IPv4: 127.0.0.1", healthy.Steps[5].Details);
        Assert.Equal(machineOk ? Severity.None : Severity.Critical, healthy.Severity);

        var broken = (await RunAsync(url, "gone", "gone")).Value;
        Assert.Equal(Severity.Critical, broken.Severity);
        // The summary is expected to end with the failed steps joined by semicolons, in step
        // order.
        Assert.EndsWith("Public IP; IPv4 Internet; HTTPS.", broken.Summary);
        // Steps[6] is IPv4 Internet, and its details carry the HTTP status of the missing path.
        Assert.Contains("answered 404", broken.Steps[6].Details);
    }
}
