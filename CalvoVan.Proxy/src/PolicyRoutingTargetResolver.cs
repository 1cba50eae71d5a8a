/*
 * Turns an accepted socket into a proxy target. It reads the redirect context, matches the app in
 * the current policy, takes its routing rule, decides a route from the adapter states and looks up
 * the interface index. Each step that fails returns null, so the connection gets no target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CalvoVan.Policy;

namespace CalvoVan.Proxy;
public sealed class PolicyRoutingTargetResolver(
    Func<Socket,CancellationToken,ValueTask<RedirectedConnectionContext?>> readContext,
    Func<PolicySnapshot> getPolicy,Func<CancellationToken,ValueTask<IReadOnlyList<AdapterState>>> getAdapters,
    Func<string,AddressFamily,int?> getInterfaceIndex) : IProxyTargetResolver
{
    public async ValueTask<ProxyTarget?> ResolveAsync(Socket accepted,CancellationToken cancellationToken)
    {
        var context=await readContext(accepted,cancellationToken).ConfigureAwait(false);if(context is null)return null;
        var policy=getPolicy();var app=policy.FindApp(context.ApplicationPath);if(app is null)return null;
        // Only the first enabled rule for the app is used.
        var rule=policy.Routing.FirstOrDefault(candidate=>candidate.Enabled&&candidate.AppId==app.AppId);if(rule is null)return null;
        var states=await getAdapters(cancellationToken).ConfigureAwait(false);
        var decision=RouteEngine.Decide(rule,states);
        // Only Direct or Tunnel decisions that name an adapter can be proxied.
        if(decision.Action is not (RouteActionKind.Direct or RouteActionKind.Tunnel) || decision.Adapter is null)return null;
        var family=context.Destination.AddressFamily;
        // IPv4 needs a bound adapter, IPv6 is refused when blocked, and other address families are
        // refused.
        if(family==AddressFamily.InterNetwork && !decision.Ipv4Bound)return null;
        if(family==AddressFamily.InterNetworkV6 && decision.Ipv6Blocked)return null;
        if(family is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))return null;
        var index=getInterfaceIndex(decision.Adapter.AdapterId,family);
        // A missing or non-positive interface index is refused.
        if(index is null or <=0)return null;
        // The key is the app's normalized path, not the raw path from the context.
        return new ProxyTarget(context.Destination,app.NormalizedPath,index);
    }
}
