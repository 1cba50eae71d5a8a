/*
 * Delivers copies of the packets matching a filter from the WinDivert library, opened at the
 * network layer in sniff and receive-only modes. Start hands the open handle to one background
 * thread, which receives packets into reused buffers and passes each to the handler with the time
 * it arrived. The _gate lock guards the started, disposed and closed flags, so the receive thread
 * and Dispose agree on which of them closes the handle.
 */
using System.Runtime.InteropServices;
using CalvoVan.Network.Capture;

namespace CalvoVan.Network.Divert;

/// <summary>
/// Packet copies from the divert driver's user-mode library, opened in sniff mode at the network
/// layer: the driver hands over copies and the packets themselves go on untouched.
/// </summary>
internal sealed class DivertPacketFeed : IPacketFeed
{
    private const string Library = "WinDivert";
    private const int LayerNetwork = 0;
    private const ulong FlagSniff = 0x1;
    private const ulong FlagReceiveOnly = 0x4;
    private const int ShutdownBoth = 0x3;
    private const int AddressSize = 80; // WINDIVERT_ADDRESS
    /// <summary>
    /// 65535 + 40 = 65575 bytes: room for an IPv6 packet, whose 16-bit payload length leaves out
    /// its 40-byte fixed header.
    /// </summary>
    private const int MaxPacket = 0xFFFF + 40;

    private readonly object _gate = new();
    private readonly IntPtr _handle;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Set by whichever side closes the handle, so Dispose never shuts down a handle that is
    /// already closed.
    /// </summary>
    private bool _closed;

    public DivertPacketFeed(string filter)
    {
        _handle = WinDivertOpen(filter, LayerNetwork, 0, FlagSniff | FlagReceiveOnly);
        if (_handle == new IntPtr(-1))
            throw new IOException($"The packet divert driver refused the capture (filter \"{filter}\"): error {Marshal.GetLastPInvokeError()}.");
    }

    public void Start(PacketHandler onPacket, Action<Exception> onError)
    {
        lock (_gate)
        {
            // A feed runs one receive loop; a second Start, or one after Dispose, throws.
            if (_started || _disposed) throw new InvalidOperationException("The feed was started or disposed already.");
            _started = true;
        }

        new Thread(() => Receive(onPacket, onError)) { IsBackground = true, Name = "Packet divert feed" }.Start();
    }

    private void Receive(PacketHandler onPacket, Action<Exception> onError)
    {
        // Both buffers are reused for every packet, so the handler's span is overwritten by the
        // next receive.
        var packet = new byte[MaxPacket];
        var address = new byte[AddressSize];
        try
        {
            while (true)
            {
                if (!WinDivertRecv(_handle, packet, (uint)packet.Length, out var length, address))
                    throw new IOException($"The packet divert driver stopped handing over packets: error {Marshal.GetLastPInvokeError()}.");
                onPacket(packet.AsSpan(0, (int)length), DateTimeOffset.UtcNow);
            }
        }
        catch (Exception ex)
        {
            bool report;
            // After Dispose the receive fails because of the shutdown, so that error is not
            // reported.
            lock (_gate) report = !_disposed;
            if (report) onError(ex);
        }
        finally
        {
            lock (_gate)
            {
                _closed = true;
                WinDivertClose(_handle);
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (!_started)
            {
                _closed = true;
                WinDivertClose(_handle);
            }
            else if (!_closed)
            {
                // Shutdown makes the pending receive fail, so the loop's finally block closes the
                // handle without Dispose waiting for it.
                WinDivertShutdown(_handle, ShutdownBoth); // the receive loop ends and closes the handle
            }
        }
    }

    [DllImport(Library, SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
    private static extern IntPtr WinDivertOpen(string filter, int layer, short priority, ulong flags);

    [DllImport(Library, SetLastError = true)]
    private static extern bool WinDivertRecv(IntPtr handle, byte[] packet, uint packetLength, out uint receivedLength, byte[] address);

    [DllImport(Library, SetLastError = true)]
    private static extern bool WinDivertShutdown(IntPtr handle, int how);

    [DllImport(Library, SetLastError = true)]
    private static extern bool WinDivertClose(IntPtr handle);
}
