namespace CalvoVan.Diagnostics.Ping;

/// <summary>Resumen de una corrida de ping.</summary>
public sealed record PingResult
{
    /// <summary>Host pedido por el usuario.</summary>
    public required string Host { get; init; }

    /// <summary>Dirección resuelta o destino efectivo.</summary>
    public required string ResolvedAddress { get; init; }

    /// <summary>Cantidad de intentos.</summary>
    public required int Sent { get; init; }

    /// <summary>Respuestas exitosas.</summary>
    public required int Received { get; init; }

    /// <summary>Pings perdidos.</summary>
    public int Lost => Sent - Received;

    /// <summary>Porcentaje de pérdida.</summary>
    public required double LossPercent { get; init; }

    /// <summary>Tiempo mínimo en ms.</summary>
    public required double? MinMs { get; init; }

    /// <summary>Tiempo máximo en ms.</summary>
    public required double? MaxMs { get; init; }

    /// <summary>Promedio en ms.</summary>
    public required double? AvgMs { get; init; }

    /// <summary>Jitter aproximado.</summary>
    public required double? JitterMs { get; init; }

    /// <summary>Respuestas individuales.</summary>
    public required IReadOnlyList<PingReplyInfo> Replies { get; init; }
}
