using System.Net.NetworkInformation;

namespace CalvoVan.Diagnostics.Ping;

/// <summary>Resultado de un ping individual.</summary>
/// <param name="Address">Dirección que respondió.</param>
/// <param name="Status">Estado del ping.</param>
/// <param name="RoundTripMs">Tiempo de respuesta.</param>
/// <param name="TimeToLive">TTL de la respuesta.</param>
/// <param name="Buffer">Payload recibido.</param>
public sealed record PingReplyInfo(
    string Address,
    IPStatus Status,
    long RoundTripMs,
    int TimeToLive,
    byte[] Buffer);
