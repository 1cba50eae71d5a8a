using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using CalvoVan.Network.Capture;
using CalvoVan.Network.Divert;

namespace CalvoVan.Agent.Commands;

/// <summary>
/// The agent's bounded packet capture: one recording at a time, stopped by
/// command, by its own duration or size cap, when the channel disappears,
/// or when the agent stops.
/// </summary>
public sealed class AgentCaptureService : IDisposable
{
    /// <summary>Upper bounds of a capture: 300 seconds and 100 megabytes.</summary>
    public const int MaxSeconds = 300;
    public const int MaxMegabytes = 100;
    /// <summary>The snap length of a headers-only capture.</summary>
    public const int HeadersOnlySnap = 256;

    private readonly string _directory;
    private readonly Func<IPAddress?, IPacketFeed> _feedFactory;
    private readonly Func<IPAddress?> _localAddress;
    /// <summary>The feed reads this, never the other way around — a circular
    /// reference through the factory delegate would freeze the value the
    /// feed is constructed with.</summary>
    private CaptureFilter _filterForFeed = new();
    private readonly bool _allowFullPackets;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private CaptureSession? _session;
    private IPacketFeed? _feed;
    private string? _lastResult;
    private readonly Timer _timer;

    public AgentCaptureService(
        string directory,
        Func<IPAddress?, IPacketFeed>? feedFactory = null,
        Func<IPAddress?>? localAddress = null,
        bool allowFullPackets = false,
        Func<DateTimeOffset>? clock = null)
    {
        _directory = directory;
        // The production feed: the native interface divert's diverted copies.
        _feedFactory = feedFactory ?? (address => CaptureFeedFactory.Create(address, _filterForFeed));
        _localAddress = localAddress ?? DefaultLocalAddress;
        _allowFullPackets = allowFullPackets;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public bool IsRunning
    {
        get { lock (_gate) return _session?.State == CaptureState.Recording; }
    }

    /// <summary>
    /// Starts a capture from "seconds=…;megabytes=…;selected_pcap_mode=headers-only|full" within
    /// <see cref="MaxSeconds"/> and <see cref="MaxMegabytes"/>: headers only unless this agent
    /// allows full packets, one capture at a time. Says what started, or why nothing did.
    /// </summary>
    public (bool Success, string Message) Start(string? arguments)
    {
        int seconds, megabytes;
        var args = CommandArgs.Parse(arguments);
        try
        {
            seconds = args.GetInt("seconds", 60, 1, MaxSeconds);
            megabytes = args.GetInt("megabytes", 10, 1, MaxMegabytes);
        }
        catch (ArgumentException ex) { return (false, ex.Message); }

        var mode = args.Get("selected_pcap_mode") ?? "headers-only";
        var full = string.Equals(mode, "full", StringComparison.OrdinalIgnoreCase);
        if (!full && !string.Equals(mode, "headers-only", StringComparison.OrdinalIgnoreCase))
            return (false, "'selected_pcap_mode' must be headers-only or full.");
        if (full && !_allowFullPackets)
            return (false, "Full-packet capture is not allowed on this agent; use headers-only.");

        lock (_gate)
        {
            if (_session is not null) return (false, "A capture is already running; stop it first.");
            var now = _clock();
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, $"capture-{now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.pcap");
            var session = new CaptureSession(path, TimeSpan.FromSeconds(seconds), megabytes * 1024L * 1024L,
                full ? ushort.MaxValue : HeadersOnlySnap, now);
            try
            {
                _feed = _feedFactory(_localAddress());
                session.Begin(now);
                _session = session;
                _feed.Start(session.Record, ex => OnFeedError(session, ex));
            }
            catch (Exception ex)
            {
                session.Fail(ex.Message, now);
                _feed?.Dispose();
                _feed = null;
                _session = null;
                File.Delete(path);
                return (false, $"The capture could not start: {ex.Message}");
            }

            return (true, $"Capture started: {path}, for up to {seconds} s or {megabytes} MB, " +
                          (full ? "full packets." : $"headers only ({HeadersOnlySnap} bytes of each packet)."));
        }
    }

    /// <summary>
    /// Stops a running capture and reports what was written and its SHA-256,
    /// or — with nothing running — the outcome of the most recent capture
    /// (stopped, finished by duration or size, or lost with its channel).
    /// Stopping when nothing ever ran says so rather than lying.
    /// </summary>
    public (bool Success, string Message) Stop()
    {
        lock (_gate)
        {
            if (_session is null) return (_lastResult is not null, _lastResult ?? "No capture was started.");
            if (_session.State is CaptureState.Recording or CaptureState.Starting)
                _session.Complete(_clock());
            return Finish();
        }
    }

    private void Tick()
    {
        lock (_gate)
        {
            if (_session is null) return;
            _session.Tick(_clock());
            if (_session.State == CaptureState.Completed) Finish();
        }
    }

    /// <summary>
    /// The feed failed while recording — the channel went away, or capture
    /// access stopped being held. Report the stop cause honestly and end
    /// the session, rather than running a channel-less session to its
    /// duration and reporting a normal completion.
    /// </summary>
    private void OnFeedError(CaptureSession session, Exception ex)
    {
        lock (_gate)
        {
            if (_session != session || session.State != CaptureState.Recording) return;
            session.Fail(ex.Message, _clock());
            _feed?.Dispose();
            _feed = null;
            _lastResult = $"Capture failed: {ex.Message}";
            _session = null; // the next capture may start
        }
    }

    private (bool Success, string Message) Finish()
    {
        var session = _session!;
        _feed?.Dispose();
        _feed = null;
        try
        {
            var result = session.Finalize(_clock());
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(result.CapturePath))).ToLowerInvariant();
            _lastResult = $"Capture saved: {result.CapturePath} " +
                          $"({result.Packets} packets, {result.Bytes} bytes), sha256 {hash}.";
            _session = null;
            return (true, _lastResult);
        }
        catch (Exception ex)
        {
            _lastResult = $"Capture could not be saved: {ex.Message}";
            _session = null;
            return (false, _lastResult);
        }
    }

    // The address used to classify capture direction: an up, non-loopback,
    // non-tunnel interface that routes traffic (a default gateway) — never
    // an arbitrary address from some other interface.
    private static IPAddress? DefaultLocalAddress() =>
        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Where(n => n.GetIPProperties().GatewayAddresses
                        .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                  && !g.Address.Equals(IPAddress.Any)))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

    public void Dispose()
    {
        _timer.Dispose();
        lock (_gate) { _feed?.Dispose(); _feed = null; }
    }
}
