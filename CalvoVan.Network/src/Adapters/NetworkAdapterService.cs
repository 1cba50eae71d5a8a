using System.Net.NetworkInformation;
using System.Net.Sockets;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Interfaces;
using CalvoVan.Core.Results;

namespace CalvoVan.Network.Adapters;

/// <summary>One network adapter of this machine as the operating system reports it.</summary>
/// <param name="Name">The adapter's name.</param>
/// <param name="Kind">What sort of link the adapter is.</param>
/// <param name="Status">Whether the adapter is up.</param>
/// <param name="Ipv4Addresses">Its IPv4 unicast addresses.</param>
/// <param name="Ipv6Addresses">Its IPv6 unicast addresses.</param>
/// <param name="Gateways">Its configured gateways, IPv4 first.</param>
public sealed record NetworkAdapterInfo(
    string Name,
    NetworkInterfaceKind Kind,
    OperationalStatus Status,
    IReadOnlyList<string> Ipv4Addresses,
    IReadOnlyList<string> Ipv6Addresses,
    IReadOnlyList<string> Gateways);

/// <summary>Reads this machine's network adapters.</summary>
public sealed class NetworkAdapterService : ICollector<IReadOnlyList<NetworkAdapterInfo>>
{
    /// <summary>Lists every adapter; fails with NETWORK_ADAPTERS_UNAVAILABLE when the system cannot be read.</summary>
    public Task<Result<IReadOnlyList<NetworkAdapterInfo>>> CollectAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(Read());

    /// <summary>The up, non-loopback adapter that routes traffic (one with a gateway first), or null when there is none.</summary>
    public Result<NetworkAdapterInfo?> GetDefaultAdapter()
    {
        var adapters = Read();
        if (!adapters.IsSuccess)
            return Result<NetworkAdapterInfo?>.Success(null);
        return adapters.Value
            .Where(a => a.Status == OperationalStatus.Up && a.Kind != NetworkInterfaceKind.Loopback)
            .OrderByDescending(a => a.Gateways.Count > 0)
            .FirstOrDefault();
    }

    private static Result<IReadOnlyList<NetworkAdapterInfo>> Read()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Select(ToInfo).ToList();
        }
        catch (NetworkInformationException exception)
        {
            return Result<IReadOnlyList<NetworkAdapterInfo>>.Failure("NETWORK_ADAPTERS_UNAVAILABLE", exception.Message);
        }
    }

    private static NetworkAdapterInfo ToInfo(NetworkInterface nic)
    {
        var properties = nic.GetIPProperties();
        var unicast = properties.UnicastAddresses.Select(u => u.Address).ToList();
        return new NetworkAdapterInfo(
            nic.Name,
            KindOf(nic.NetworkInterfaceType),
            nic.OperationalStatus,
            unicast.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList(),
            unicast.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).Select(a => a.ToString()).ToList(),
            properties.GatewayAddresses.Select(g => g.Address)
                .OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork)
                .Select(a => a.ToString()).ToList());
    }

    private static NetworkInterfaceKind KindOf(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Loopback => NetworkInterfaceKind.Loopback,
        NetworkInterfaceType.Wireless80211 => NetworkInterfaceKind.Wifi,
        NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel => NetworkInterfaceKind.Vpn,
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit => NetworkInterfaceKind.Ethernet,
        _ => NetworkInterfaceKind.Unknown
    };
}
