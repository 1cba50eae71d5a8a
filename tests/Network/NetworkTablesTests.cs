/*
 * Opens a loopback TCP connection inside the test process and checks that the connection table
 * lists that connection and its listener with this process as owner. It then checks that every
 * IPv4 gateway reported by the adapter service has a matching default route.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CalvoVan.Network.Adapters;
using CalvoVan.Network.Connections;
using CalvoVan.Network.Routes;

namespace CalvoVan.Tests.Network;

public class NetworkTablesTests
{
    [Fact]
    public void Tables_ShowOwnLoopbackConnectionWithOwnerAndTheAdaptersGateways()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint below.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        client.Connect((IPEndPoint)listener.LocalEndpoint);
        using var accepted = listener.AcceptTcpClient();
        var local = (IPEndPoint)client.Client.LocalEndPoint!;
        var server = ((IPEndPoint)listener.LocalEndpoint).Port;

        var connections = new ConnectionTableService().GetTcpConnections().Value;
        // The client's port paired with the server port picks out this connection only, because
        // the accepted server-side end has the two ports swapped.
        var mine = Assert.Single(connections, c => c.LocalPort == local.Port && c.RemotePort == server);
        Assert.Equal(("127.0.0.1", "127.0.0.1", TcpState.Established), (mine.LocalIp, mine.RemoteIp, mine.State));
        Assert.Equal((Environment.ProcessId, Process.GetCurrentProcess().ProcessName), (mine.ProcessId, mine.ProcessName));
        Assert.Contains(connections, c => c.LocalPort == server && c.State == TcpState.Listen && c.ProcessId == Environment.ProcessId);

        var routes = new RouteTableService().GetRoutes().Value;
        var adapters = new NetworkAdapterService().CollectAsync().Result.Value;
        foreach (var gateway in adapters.SelectMany(a => a.Gateways).Where(g => !g.Contains(':')))
            Assert.Contains(routes, r => r.Gateway == gateway && r.Destination == "0.0.0.0" && r.InterfaceIndex > 0);
    }
}
