using System.Net.Sockets;

namespace CalvoVan.Proxy;

/// <summary>Decides where a connection the proxy accepted should go.</summary>
public interface IProxyTargetResolver
{
    /// <summary>The target for the accepted connection, or null when the proxy has no say over it.</summary>
    ValueTask<ProxyTarget?> ResolveAsync(Socket accepted, CancellationToken cancellationToken);
}
