namespace CalvoVan.Diagnostics.Ping;

/// <summary>Parámetros para una corrida de ping.</summary>
/// <param name="Host">Destino IP o nombre resoluble.</param>
/// <param name="Count">Cantidad de pings a enviar.</param>
/// <param name="TimeoutMs">Timeout por ping.</param>
/// <param name="BufferSize">Tamaño del payload.</param>
public sealed record PingOptionsRequest(string Host, int Count = 4, int TimeoutMs = 4000, int BufferSize = 32);
