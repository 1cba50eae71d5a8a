using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using CalvoVan.Core.Results;
using CalvoVan.Network.Connections;

namespace CalvoVan.Network.Routes;

/// <summary>One IPv4 route from the operating system's table.</summary>
/// <param name="Destination">Destination network.</param>
/// <param name="NetMask">Destination mask.</param>
/// <param name="Gateway">Next hop, 0.0.0.0 on-link.</param>
/// <param name="InterfaceIndex">Index of the outgoing interface.</param>
/// <param name="Metric">Route metric.</param>
public sealed record RouteInfo(string Destination, string NetMask, string Gateway, int InterfaceIndex, int Metric);

/// <summary>Reads this machine's IPv4 routing table: the IP Helper API on Windows, /proc/net/route elsewhere.</summary>
public sealed class RouteTableService
{
    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpForwardTable(byte[]? table, ref int size, bool order);

    /// <summary>Every IPv4 route; fails with ROUTE_TABLE_UNAVAILABLE.</summary>
    public Result<IReadOnlyList<RouteInfo>> GetRoutes()
    {
        try
        {
            return OperatingSystem.IsWindows() ? ReadWindows() : ReadLinux();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return Result<IReadOnlyList<RouteInfo>>.Failure("ROUTE_TABLE_UNAVAILABLE", exception.Message);
        }
    }

    private static List<RouteInfo> ReadWindows()
    {
        var size = 0;
        byte[]? table = null;
        uint status;
        while ((status = GetIpForwardTable(table, ref size, true)) == 122)
            table = new byte[size];
        if (status != 0 || table is null)
            throw new Win32Exception((int)status);

        // MIB_IPFORWARDROW: dest, mask, policy, next hop, if index, type, proto, age, next hop AS, metric1..5.
        var routes = new List<RouteInfo>();
        for (var i = 0; i < BitConverter.ToInt32(table, 0); i++)
        {
            var row = table.AsSpan(4 + (i * 56), 56);
            routes.Add(new RouteInfo(new IPAddress(row[..4]).ToString(), new IPAddress(row.Slice(4, 4)).ToString(),
                new IPAddress(row.Slice(12, 4)).ToString(), BitConverter.ToInt32(row[16..]), BitConverter.ToInt32(row[36..])));
        }
        return routes;
    }

    private static List<RouteInfo> ReadLinux()
    {
        // Iface Destination Gateway Flags RefCnt Use Metric Mask MTU Window IRTT
        var routes = new List<RouteInfo>();
        foreach (var line in File.ReadLines("/proc/net/route").Skip(1))
        {
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 8)
                continue;
            var indexFile = $"/sys/class/net/{f[0]}/ifindex";
            var index = File.Exists(indexFile) && int.TryParse(File.ReadAllText(indexFile).Trim(), out var i) ? i : 0;
            routes.Add(new RouteInfo(ConnectionTableService.ParseProcAddress(f[1]).ToString(),
                ConnectionTableService.ParseProcAddress(f[7]).ToString(), ConnectionTableService.ParseProcAddress(f[2]).ToString(),
                index, int.Parse(f[6], CultureInfo.InvariantCulture)));
        }
        return routes;
    }
}
