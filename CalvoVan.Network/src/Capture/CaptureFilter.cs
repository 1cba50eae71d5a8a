namespace CalvoVan.Network.Capture;

/// <summary>Which packets a capture feed hands over.</summary>
public sealed record CaptureFilter
{
    /// <summary>
    /// The expression in the packet divert driver's filter language, e.g.
    /// "tcp and tcp.DstPort == 443"; "true" keeps every IP packet.
    /// </summary>
    public string Expression { get; init; } = "true";
}
