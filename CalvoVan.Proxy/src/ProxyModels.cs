/*
 * Records used by the proxy: a resolved target, connection limits and timeouts, and a
 * per-connection traffic summary.
 */
using System;
using System.Net;

namespace CalvoVan.Proxy;
public sealed record ProxyTarget(IPEndPoint Destination,string AppKey,int? InterfaceIndex=null);
public sealed record ProxyOptions
{ public int MaxConnections{get;init;}=2000; public TimeSpan ConnectTimeout{get;init;}=TimeSpan.FromSeconds(10); public TimeSpan IdleTimeout{get;init;}=TimeSpan.FromMinutes(10); }
public sealed record ConnectionSummary(string AppKey,IPEndPoint Destination,long BytesUp,long BytesDown,TimeSpan Duration,string? Error);
