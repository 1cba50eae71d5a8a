using System.Buffers.Binary;

namespace CalvoVan.Network.Capture;

/// <summary>What a finished capture wrote.</summary>
/// <param name="CapturePath">The pcap file.</param>
/// <param name="Packets">Packets written.</param>
/// <param name="Bytes">Size of the file, header included.</param>
/// <param name="Duration">From the start of recording to its end.</param>
public sealed record CaptureResult(string CapturePath, long Packets, long Bytes, TimeSpan Duration);

/// <summary>
/// One bounded recording into a pcap file (raw IP link type): packets are cut to the snap length,
/// and recording completes when its duration has passed or the next packet would pass the size cap.
/// </summary>
public sealed class CaptureSession
{
    private const uint PcapMagic = 0xA1B2C3D4;
    private const uint LinkTypeRaw = 101; // each packet starts at its IP header
    private const int RecordHeaderSize = 16;

    private readonly object _gate = new();
    private readonly FileStream _file;
    private readonly TimeSpan _duration;
    private readonly long _maxBytes;
    private readonly int _snapLength;
    private DateTimeOffset _startedUtc;
    private DateTimeOffset _endedUtc;

    /// <summary>Creates the pcap file and writes its header; the session is <see cref="CaptureState.Starting"/>.</summary>
    public CaptureSession(string capturePath, TimeSpan duration, long maxBytes, int snapLength, DateTimeOffset now)
    {
        CapturePath = capturePath;
        _duration = duration;
        _maxBytes = maxBytes;
        _snapLength = snapLength;
        _startedUtc = _endedUtc = now;
        _file = new FileStream(capturePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        Span<byte> header = stackalloc byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(header, PcapMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(header[4..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header[6..], 4);
        BinaryPrimitives.WriteInt64LittleEndian(header[8..], 0); // time zone and accuracy
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], (uint)snapLength);
        BinaryPrimitives.WriteUInt32LittleEndian(header[20..], LinkTypeRaw);
        _file.Write(header);
        Bytes = header.Length;
    }

    /// <summary>The pcap file this session writes.</summary>
    public string CapturePath { get; }

    /// <summary>Where the session stands.</summary>
    public CaptureState State { get; private set; } = CaptureState.Starting;

    /// <summary>Packets written so far.</summary>
    public long Packets { get; private set; }

    /// <summary>Bytes written so far, file header included.</summary>
    public long Bytes { get; private set; }

    /// <summary>Recording starts now; the duration runs from here.</summary>
    public void Begin(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (State != CaptureState.Starting) return;
            _startedUtc = now;
            State = CaptureState.Recording;
        }
    }

    /// <summary>Writes one packet cut to the snap length; a packet that would pass the size cap completes the session instead.</summary>
    public void Record(ReadOnlySpan<byte> packet, DateTimeOffset timestamp)
    {
        lock (_gate)
        {
            if (State != CaptureState.Recording) return;
            var included = Math.Min(packet.Length, _snapLength);
            if (Bytes + RecordHeaderSize + included > _maxBytes)
            {
                End(CaptureState.Completed, timestamp);
                return;
            }

            var sinceEpoch = timestamp.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks;
            Span<byte> header = stackalloc byte[RecordHeaderSize];
            BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)(sinceEpoch / TimeSpan.TicksPerSecond));
            BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)(sinceEpoch % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMicrosecond));
            BinaryPrimitives.WriteUInt32LittleEndian(header[8..], (uint)included);
            BinaryPrimitives.WriteUInt32LittleEndian(header[12..], (uint)packet.Length);
            _file.Write(header);
            _file.Write(packet[..included]);
            Packets++;
            Bytes += RecordHeaderSize + included;
        }
    }

    /// <summary>Completes the session once its duration has passed.</summary>
    public void Tick(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (State == CaptureState.Recording && now - _startedUtc >= _duration) End(CaptureState.Completed, now);
        }
    }

    /// <summary>Stops recording (by command); what was written stays.</summary>
    public void Complete(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (State is CaptureState.Starting or CaptureState.Recording) End(CaptureState.Completed, now);
        }
    }

    /// <summary>The feed failed: stops recording and closes the file as it stands.</summary>
    public void Fail(string reason, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (State == CaptureState.Failed) return;
            End(CaptureState.Failed, now);
            _file.Dispose();
        }
    }

    /// <summary>Closes the file of a completed session and says what it holds.</summary>
    /// <exception cref="InvalidOperationException">The session has not completed.</exception>
    public CaptureResult Finalize(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (State != CaptureState.Completed)
                throw new InvalidOperationException($"The capture is {State}; only a completed capture is finalized.");
            _file.Dispose();
            return new CaptureResult(CapturePath, Packets, Bytes, _endedUtc - _startedUtc);
        }
    }

    private void End(CaptureState state, DateTimeOffset now)
    {
        if (State is CaptureState.Starting or CaptureState.Recording) _endedUtc = now;
        State = state;
    }
}
