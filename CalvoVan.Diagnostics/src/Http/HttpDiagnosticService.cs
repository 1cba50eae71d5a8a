/*
 * Sends one HTTP GET and reports its status, reason phrase, timing, body size and headers wrapped
 * in a Result. Any thrown exception becomes a failure Result instead of propagating. Each call
 * builds and disposes its own client.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using CalvoVan.Core.Results;

namespace CalvoVan.Diagnostics.Http;

public sealed class HttpDiagnosticService
{
    public async Task<Result<HttpDiagnosticResult>> GetAsync(
        Uri url,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using HttpClient client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            client.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue(
                    "CalvoVan",
                    "0.1"));

            // The stopwatch starts after client setup, so TotalMs covers only the request, the
            // headers and the body download.
            Stopwatch stopwatch = Stopwatch.StartNew();

            using HttpResponseMessage response =
                await client.GetAsync(
                        url,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken)
                    .ConfigureAwait(false);

            // With headers-only completion the body is still unread at this point; reading it
            // fully gives ResponseBytes and puts the download inside the timing.
            byte[] bytes =
                await response.Content.ReadAsByteArrayAsync(
                        cancellationToken)
                    .ConfigureAwait(false);

            stopwatch.Stop();

            // Any status code, including 4xx and 5xx, yields Success, because only a thrown
            // exception reaches the failure path.
            return Result<HttpDiagnosticResult>.Success(
                new HttpDiagnosticResult
                {
                    Url = url,
                    StatusCode = (int)response.StatusCode,
                    ReasonPhrase = response.ReasonPhrase
                                   ?? string.Empty,
                    TotalMs = stopwatch.Elapsed.TotalMilliseconds,
                    ResponseBytes = bytes.Length,
                    ContentType = response.Content.Headers.ContentType
                        ?.ToString(),
                    Server = response.Headers.Server
                        ?.ToString()
                });
        }
        catch (Exception exception)
        {
            // Cancellation, timeouts, DNS failures and connection errors all return this same code
            // with the exception message.
            return Result<HttpDiagnosticResult>.Failure(
                "HTTP_DIAGNOSTIC_FAILED",
                exception.Message);
        }
    }
}
