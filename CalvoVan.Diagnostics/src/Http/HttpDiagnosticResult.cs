/*
 * Immutable result of one HTTP GET probe; ContentType and Server stay null when the response lacks
 * those headers.
 */
namespace CalvoVan.Diagnostics.Http;

public sealed record HttpDiagnosticResult
{
    public required Uri Url { get; init; }

    public required int StatusCode { get; init; }

    public required string ReasonPhrase { get; init; }

    public required double TotalMs { get; init; }

    public required long ResponseBytes { get; init; }

    public string? ContentType { get; init; }

    public string? Server { get; init; }
}
