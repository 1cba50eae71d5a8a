using System.Security.Cryptography.X509Certificates;

namespace CalvoVan.Protocols.Transport;

/// <summary>Where and how an agent reaches the telemetry server.</summary>
public sealed record WssTelemetryOptions
{
    /// <summary>The server's telemetry WebSocket, ws:// or wss://.</summary>
    public required Uri Endpoint { get; init; }

    /// <summary>The API key sent with the connection request; the client's own ApiKey may replace it later.</summary>
    public string? ApiKey { get; init; }

    /// <summary>The client certificate offered to the server during the TLS handshake, when set.</summary>
    public X509Certificate2? ClientCertificate { get; init; }

    /// <summary>When set, the server's certificate must chain to this authority.</summary>
    public X509Certificate2? ServerAuthority { get; init; }
}
