/*
 * Opens a TCP connection, runs a TLS 1.2 or 1.3 client handshake, and reports the negotiated
 * protocol, cipher suite and server certificate inside a Result. The validation callback accepts
 * every certificate, so the details describe whatever the server presents. Any exception,
 * cancellation included, becomes a failure Result with a fixed code.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using CalvoVan.Core.Results;

namespace CalvoVan.Diagnostics.Tls;

/// <summary>
/// Certificate fields stay null when no certificate arrives; CertificateNotAfter also stays null if
/// its expiry text fails to parse.
/// </summary>
public sealed record TlsDiagnosticResult
{
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required SslProtocols Protocol { get; init; }
    public string? CipherAlgorithm { get; init; }
    public int CipherStrength { get; init; }
    public string? CertificateSubject { get; init; }
    public string? CertificateIssuer { get; init; }
    public DateTime? CertificateNotAfter { get; init; }
}

public sealed class TlsDiagnosticService
{
    public async Task<Result<TlsDiagnosticResult>> CheckAsync(
        string host,
        int port = 443,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var tcpClient = new System.Net.Sockets.TcpClient();

            await tcpClient.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);

            var networkStream = tcpClient.GetStream();

            // With leaveInnerStreamOpen false, disposing sslStream also closes the network stream.
            var sslStream = new SslStream(
                networkStream,
                leaveInnerStreamOpen: false,
                static (_, _, _, _) => true);

            try
            {
                // TargetHost is also the SNI name sent to the server; a server offering only older
                // protocols makes this throw into the catch.
                await sslStream.AuthenticateAsClientAsync(
                    new SslClientAuthenticationOptions
                    {
                        TargetHost = host,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                    },
                    cancellationToken).ConfigureAwait(false);

                var certificate = sslStream.RemoteCertificate;

                var result = new TlsDiagnosticResult
                {
                    Host = host,
                    Port = port,
                    Protocol = sslStream.SslProtocol,
                    CipherAlgorithm = sslStream.NegotiatedCipherSuite.ToString(),
                    CipherStrength = 0,
                    CertificateSubject = certificate?.Subject,
                    CertificateIssuer = certificate?.Issuer,
                    CertificateNotAfter = certificate?.GetExpirationDateString() is { } expiryStr && DateTime.TryParse(expiryStr, out var expiry) ? expiry : null
                };

                return Result<TlsDiagnosticResult>.Success(result);
            }
            finally
            {
                // Disposal runs on success and on error, before the catch turns the exception into
                // a failure.
                await sslStream.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            return Result<TlsDiagnosticResult>.Failure(
                "TLS_DIAGNOSTIC_FAILED",
                exception.Message);
        }
    }
}
