/*
 * Runs one timed throughput measurement as a TCP client using ThroughputServer's protocol. It
 * connects and sends a header carrying the direction, the duration, a random nonce and an
 * HMAC-SHA256 over them keyed by the shared secret. It then waits for a one-byte acknowledgement.
 * For a download it counts bytes until the server closes the connection; for an upload it sends
 * for the requested seconds, half-closes, and reads back the server's byte count. Any exception,
 * cancellation included, becomes a message paired with a default result.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CalvoVan.Diagnostics.Throughput;

/// <summary>Cliente de throughput: mide subida o bajada real contra un servidor autenticado.</summary>
public static class ThroughputClient
{
    /// <summary>Ejecuta una medición de la duración indicada y devuelve el resultado.</summary>
    public static async Task<(ThroughputResult Result, string Message)> RunAsync(
        string host, int port, string secret, ThroughputDirection direction, int seconds, CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the finally block can close it even when connecting fails.
        TcpClient? client = null;
        try
        {
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            client = new TcpClient();
            // Connecting gets 3 seconds; a timeout surfaces as OperationCanceledException and is
            // reported as a cancellation.
            linkedCts.CancelAfter(3000);
            await client.ConnectAsync(host, port, linkedCts.Token).ConfigureAwait(false);
            // CancelAfter restarts the timer, so the rest of the run gets seconds plus 10 s; for
            // example, a 10 s measurement must finish within 20 s of connecting.
            linkedCts.CancelAfter(TimeSpan.FromSeconds(seconds) + TimeSpan.FromSeconds(10));
            var stream = client.GetStream();

            var magic = "SZTP1"u8.ToArray();
            var nonce = RandomNumberGenerator.GetBytes(16);
            var payload = new byte[nonce.Length + 5];
            nonce.CopyTo(payload, 0);
            payload[nonce.Length] = direction == ThroughputDirection.Download ? (byte)0 : (byte)1;
            BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(nonce.Length + 1), seconds);
            // The MAC covers the nonce, the direction byte and the big-endian seconds in the same
            // order as the server's Mac method; any change in layout on one side breaks
            // authentication.
            var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), payload);
            // The layout is magic (5), direction (1), seconds (4), nonce (16) and MAC (32), which
            // is 58 bytes and matches the fixed size the server reads.
            var header = new byte[magic.Length + 5 + nonce.Length + mac.Length];
            magic.CopyTo(header, 0);
            header[magic.Length] = (byte)(direction == ThroughputDirection.Download ? 0 : 1);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(magic.Length + 1), seconds);
            nonce.CopyTo(header, magic.Length + 5);
            mac.CopyTo(header, header.Length - 32);
            // The round-trip time runs from the header write to the acknowledgement, so it
            // includes the server's verification work.
            var rtt = Stopwatch.StartNew();
            await stream.WriteAsync(header, linkedCts.Token).ConfigureAwait(false);

            // El servidor envía primero una confirmación para distinguir "rechazado" de "cortado".
            var ack = new byte[1];
            await stream.ReadExactlyAsync(ack, linkedCts.Token).ConfigureAwait(false);
            rtt.Stop();
            if (ack[0] != 1)
            {
                return (default, "El servidor rechazó la medición (autenticación inválida o cliente duplicado).");
            }

            long bytes;
            double elapsed;
            if (direction == ThroughputDirection.Download)
            {
                var buffer = new byte[64 * 1024];
                long total = 0;
                // Espera a que el primer byte llegue antes de empezar a medir.
                _ = await stream.ReadAtLeastAsync(buffer.AsMemory(0, 1), 1, cancellationToken: linkedCts.Token).ConfigureAwait(false);
                // Timing starts after the first byte arrives, so that byte is counted in the total
                // but the wait for it is not.
                var sw = Stopwatch.StartNew();
                total += 1;
                // Reads until the server closes the connection at the end of its send period.
                total += await ThroughputServer.DrainAsync(stream, linkedCts.Token).ConfigureAwait(false);

                sw.Stop();
                bytes = total;
                elapsed = sw.Elapsed.TotalSeconds;
            }
            else
            {
                var sw = Stopwatch.StartNew();
                await ThroughputServer.SendAsync(stream, seconds, linkedCts.Token).ConfigureAwait(false);

                sw.Stop();
                // The half-close gives the server end of stream, so its DrainAsync returns and it
                // can send back its total.
                client.Client.Shutdown(SocketShutdown.Send);

                // Lee el total confirmado por el servidor antes de cerrar.
                var reply = new byte[8];
                await stream.ReadExactlyAsync(reply, linkedCts.Token).ConfigureAwait(false);
                // The byte count comes from the server, while elapsed comes from the client's own
                // send loop.
                bytes = BinaryPrimitives.ReadInt64BigEndian(reply);
                if (bytes == 0)
                {
                    return (default, "El servidor no recibió datos.");
                }

                elapsed = sw.Elapsed.TotalSeconds;
            }

            return (new ThroughputResult(direction, bytes, elapsed, rtt.Elapsed.TotalMilliseconds), direction == ThroughputDirection.Download ? "Medición de bajada correcta." : "Medición de subida correcta.");
        }
        catch (OperationCanceledException)
        {
            return (default, "La medición se canceló.");
        }
        catch (Exception ex)
        {
            return (default, $"No se pudo completar la medición de {(direction == ThroughputDirection.Download ? "bajada" : "subida")}: {ex.Message}");
        }
        finally
        {
            client?.Close();
            client?.Dispose();
        }
    }
}
