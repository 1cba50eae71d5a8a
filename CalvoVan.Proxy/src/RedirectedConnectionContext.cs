/*
 * Application path and original destination of a redirected connection.
 */
using System.Net;

namespace CalvoVan.Proxy;

public sealed record RedirectedConnectionContext(string ApplicationPath, IPEndPoint Destination);
