using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Interfaces;
using CalvoVan.Core.Results;

namespace CalvoVan.Network.Internet;

/// <summary>Where the internet checks go; runs point them at this machine.</summary>
public sealed record InternetStateOptions
{
    /// <summary>Connectivity probe; the internet counts as reachable when it answers 204 No Content.</summary>
    public Uri ProbeUrl { get; init; } = new("http://connectivitycheck.gstatic.com/generate_204");

    /// <summary>Service that answers with the caller's public IPv4 address as plain text.</summary>
    public Uri PublicIpv4Url { get; init; } = new("https://api.ipify.org");

    /// <summary>Service that answers with the caller's public IPv6 address as plain text.</summary>
    public Uri PublicIpv6Url { get; init; } = new("https://api6.ipify.org");

    /// <summary>How long each request may take.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);
}

/// <summary>Outcome of one connectivity probe; a failed probe is carried in State and Error.</summary>
/// <param name="State">Online, Limited (reached but answered otherwise) or Offline.</param>
/// <param name="Target">The probed host (with port when not the default).</param>
/// <param name="LatencyMs">Time to the answer, or null without one.</param>
/// <param name="Error">Why the probe did not pass, or null.</param>
public sealed record InternetConnectivity(InternetState State, string Target, long? LatencyMs, string? Error);

/// <summary>This machine's public addresses as seen from outside; null where unknown.</summary>
/// <param name="Ipv4">Public IPv4 address.</param>
/// <param name="Ipv6">Public IPv6 address.</param>
public sealed record PublicIpAddresses(string? Ipv4, string? Ipv6);

/// <summary>Checks internet reachability and the public addresses. Both calls succeed and carry failures in their values.</summary>
public sealed class InternetStateService(InternetStateOptions options) : ICollector<InternetConnectivity>
{
    /// <summary>Uses the default public probe and address services.</summary>
    public InternetStateService() : this(new InternetStateOptions())
    {
    }

    /// <summary>Probes the connectivity URL once.</summary>
    public async Task<Result<InternetConnectivity>> CollectAsync(CancellationToken cancellationToken = default)
    {
        var target = options.ProbeUrl.Authority;
        using var http = CreateClient();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var response = await http.GetAsync(options.ProbeUrl, cancellationToken).ConfigureAwait(false);
            var latency = stopwatch.ElapsedMilliseconds;
            return response.StatusCode == HttpStatusCode.NoContent
                ? new InternetConnectivity(InternetState.Online, target, latency, null)
                : new InternetConnectivity(InternetState.Limited, target, latency,
                    $"{target} answered {(int)response.StatusCode} instead of 204.");
        }
        catch (Exception exception) when (exception is HttpRequestException
                                              || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new InternetConnectivity(InternetState.Offline, target, null, $"No connectivity to {target}: {exception.Message}");
        }
    }

    /// <summary>Asks the address services for the public IPv4 and IPv6 addresses.</summary>
    public async Task<Result<PublicIpAddresses>> GetPublicIpAsync(CancellationToken cancellationToken = default)
    {
        var ipv4 = AskAsync(options.PublicIpv4Url, AddressFamily.InterNetwork, cancellationToken);
        var ipv6 = AskAsync(options.PublicIpv6Url, AddressFamily.InterNetworkV6, cancellationToken);
        return new PublicIpAddresses(await ipv4.ConfigureAwait(false), await ipv6.ConfigureAwait(false));
    }

    private async Task<string?> AskAsync(Uri source, AddressFamily family, CancellationToken cancellationToken)
    {
        using var http = CreateClient();
        try
        {
            var text = await http.GetStringAsync(source, cancellationToken).ConfigureAwait(false);
            return IPAddress.TryParse(text.Trim(), out var address) && address.AddressFamily == family ? address.ToString() : null;
        }
        catch (Exception exception) when (exception is HttpRequestException
                                              || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null;
        }
    }

    private HttpClient CreateClient() => new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = options.Timeout };
}
