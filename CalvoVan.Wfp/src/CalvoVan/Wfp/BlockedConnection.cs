using System.Net;
using CalvoVan.Policy;

namespace CalvoVan.Wfp;

/// <summary>A connection the filtering engine dropped.</summary>
/// <param name="Time">When the engine dropped it.</param>
/// <param name="Application">The program's image path as WFP reports it, when known.</param>
/// <param name="RemoteAddress">The remote address, when known.</param>
/// <param name="RemotePort">The remote port, or 0 when unknown.</param>
/// <param name="Protocol">The IP protocol number (6 TCP, 17 UDP), or 0 when unknown.</param>
/// <param name="Direction">Inbound or outbound.</param>
/// <param name="FilterName">The name of the filter that dropped it, when it is one of ours.</param>
public sealed record BlockedConnection(
    DateTimeOffset Time,
    string? Application,
    IPAddress? RemoteAddress,
    int RemotePort,
    byte Protocol,
    FlowDirection Direction,
    string? FilterName);
