/*
 * Accepts TCP connections and serves throughput measurements, handling each connection on its own
 * task. A handler reads a fixed 58-byte header, then checks the magic, the HMAC, the duration
 * range and the direction, and tries to take one of a limited number of slots without waiting. An
 * accepted client receives a 1 byte. It then either gets a timed stream of data (direction 0), or
 * its upload is counted and the total is returned as a big-endian 64-bit value. A refused client
 * receives a 0 byte. Start must be called before connections are accepted, and Dispose cancels the
 * token shared by the accept loop and every handler.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CalvoVan.Diagnostics.Throughput;

/// <summary>Servidor de throughput: atiende mediciones autenticadas con un límite de mediciones simultáneas.</summary>
public sealed class ThroughputServer : IDisposable
{
    private static readonly byte[] Magic = "SZTP1"u8.ToArray();
    /// <summary>
    /// This is the upper bound accepted for the requested duration in seconds.
    /// </summary>
    public const int MaxSeconds = 30;

    private readonly TcpListener _listener;
    private readonly byte[] _secret;
    private readonly SemaphoreSlim _slots;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    /// <summary>
    /// These counters are updated with Interlocked because concurrent handlers increment them.
    /// </summary>
    private int _rejectedBusy;
    private int _rejectedAuth;

    public ThroughputServer(IPAddress address, int port, string secret, int maxParallel = 2)
    {
        // A null secret or one shorter than 8 characters fails here.
        if (string.IsNullOrEmpty(secret) || secret.Length < 8)
        {
            throw new ArgumentException("The shared secret must have at least 8 characters.", nameof(secret));
        }

        _secret = Encoding.UTF8.GetBytes(secret);
        // A maxParallel of zero or less becomes one slot.
        _slots = new SemaphoreSlim(Math.Max(1, maxParallel));
        _listener = new TcpListener(address, port);
    }

    /// <summary>
    /// Reads the listener's local endpoint, so with port 0 it reports the assigned port once Start
    /// has run.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Cantidad de conexiones rechazadas por superar el límite (visible para pruebas).</summary>
    public int RejectedBusy => _rejectedBusy;

    /// <summary>Cantidad de conexiones rechazadas por falta de autenticación.</summary>
    public int RejectedAuth => _rejectedAuth;

    public void Start()
    {
        _listener.Start();
        // The accept loop runs in the background and is stored so Dispose can wait for it.
        _loop = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
                // The handler is not awaited, so a long measurement does not block further
                // accepts.
                _ = Task.Run(() => HandleAsync(client), _cts.Token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // cierre normal
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                var header = new byte[Magic.Length + 5 + 16 + 32];
                await stream.ReadExactlyAsync(header, _cts.Token).ConfigureAwait(false);
                if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                {
                    Interlocked.Increment(ref _rejectedAuth);
                    await RefuseAsync(stream).ConfigureAwait(false);
                    return;
                }

                byte direction = header[Magic.Length];
                int seconds = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(Magic.Length + 1));
                var nonce = header.AsSpan(Magic.Length + 5, 16).ToArray();
                // Recomputes the MAC from the received nonce, direction and seconds.
                var expected = Mac(nonce, direction, seconds);
                // FixedTimeEquals takes time independent of where the two MACs differ.
                if (!CryptographicOperations.FixedTimeEquals(expected, header.AsSpan(Magic.Length + 5 + 16)))
                {
                    Interlocked.Increment(ref _rejectedAuth);
                    await RefuseAsync(stream).ConfigureAwait(false);
                    return;
                }

                // This check runs after the MAC check, and failures count as authentication
                // rejections; for example, seconds of 31 or a direction of 2 fail here.
                if (seconds is < 1 or > MaxSeconds || direction is not (0 or 1))
                {
                    Interlocked.Increment(ref _rejectedAuth);
                    await RefuseAsync(stream).ConfigureAwait(false);
                    return;
                }

                // WaitAsync(0) returns at once, so with maxParallel 2 a third concurrent
                // measurement is refused and counted as busy instead of queued.
                if (!await _slots.WaitAsync(0).ConfigureAwait(false))
                {
                    Interlocked.Increment(ref _rejectedBusy);
                    await RefuseAsync(stream).ConfigureAwait(false);
                    return; // demasiadas mediciones simultáneas
                }

                try
                {
                    // Confirmar que la autenticación fue correcta.
                    await stream.WriteAsync(new byte[] { 1 }, _cts.Token).ConfigureAwait(false);
                    if (direction == 0)
                    {
                        // After sending, leaving the using block closes the connection, which ends
                        // the client's DrainAsync.
                        await SendAsync(stream, seconds, _cts.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        // Counts bytes until the client half-closes its send side.
                        long received = await DrainAsync(stream, _cts.Token).ConfigureAwait(false);
                        var reply = new byte[8];
                        BinaryPrimitives.WriteInt64BigEndian(reply, received);
                        await stream.WriteAsync(reply, _cts.Token).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // The slot is released only on paths where it was acquired, since this try
                    // begins after a successful wait.
                    _slots.Release();
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
            {
                // cliente terminó o desconectó
            }
        }
    }

    // Un 0 antes de cerrar permite al cliente distinguir "rechazado" de "cortado".
    private Task RefuseAsync(Stream stream) => stream.WriteAsync(new byte[] { 0 }, _cts.Token).AsTask();

    internal byte[] Mac(byte[] nonce, byte direction, int seconds)
    {
        var payload = new byte[nonce.Length + 5];
        nonce.CopyTo(payload, 0);
        payload[nonce.Length] = direction;
        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(nonce.Length + 1), seconds);
        return HMACSHA256.HashData(_secret, payload);
    }

    internal static async Task SendAsync(Stream stream, int seconds, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        // The product is computed in double. For example, 10 s at 10,000,000 ticks per second puts
        // the end 100,000,000 ticks ahead. The deadline is checked before each 64 KiB write, so
        // the last write can finish after it.
        long end = Stopwatch.GetTimestamp() + (long)(seconds * (double)Stopwatch.Frequency);
        while (Stopwatch.GetTimestamp() < end)
        {
            await stream.WriteAsync(buffer, token).ConfigureAwait(false);
        }
    }

    internal static async Task<long> DrainAsync(Stream stream, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        // A read of 0 means the peer closed its send side, which ends the loop.
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            total += read;
        }

        return total;
    }

    public void Dispose()
    {
        // Cancelling first lets the accept loop and in-flight handlers see cancellation; stopping
        // the listener also unblocks a pending accept.
        _cts.Cancel();
        _listener.Stop();
        try
        {
            // Waits at most one second for the accept loop and ignores any exception from that
            // wait.
            _loop?.Wait(TimeSpan.FromSeconds(1));
        }
        catch (Exception)
        {
        }
        _cts.Dispose();
        _slots.Dispose();
    }
}
