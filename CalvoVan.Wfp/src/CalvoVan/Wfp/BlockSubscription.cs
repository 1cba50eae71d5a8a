using System.Net;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using CalvoVan.Policy;

namespace CalvoVan.Wfp;

/// <summary>
/// A subscription to the engine's net events that hands each classify drop to a callback as a
/// <see cref="BlockedConnection"/>. Dispose unsubscribes; do so before the engine session closes.
/// </summary>
internal sealed unsafe class BlockSubscription : IDisposable
{
    private const uint FlagIpProtocolSet = 0x1;   // FWPM_NET_EVENT_FLAG_IP_PROTOCOL_SET
    private const uint FlagRemoteAddrSet = 0x4;   // FWPM_NET_EVENT_FLAG_REMOTE_ADDR_SET
    private const uint FlagRemotePortSet = 0x10;  // FWPM_NET_EVENT_FLAG_REMOTE_PORT_SET
    private const uint FlagAppIdSet = 0x20;       // FWPM_NET_EVENT_FLAG_APP_ID_SET
    private const uint DirectionIn = 0x3900;      // FWP_DIRECTION_IN

    private readonly FWPM_ENGINE_HANDLE _engine;
    private readonly Action<BlockedConnection> _onBlocked;
    private readonly Func<ulong, string> _filterName;
    private readonly FWPM_NET_EVENT_CALLBACK0 _callback; // kept alive while the engine holds its pointer
    private HANDLE _events;

    /// <summary>Subscribes on <paramref name="engine"/>; throws a WfpException when the engine refuses.</summary>
    public BlockSubscription(FWPM_ENGINE_HANDLE engine, Action<BlockedConnection> onBlocked, Func<ulong, string> filterName)
    {
        _engine = engine;
        _onBlocked = onBlocked;
        _filterName = filterName;
        _callback = OnEvent;

        FWPM_NET_EVENT_SUBSCRIPTION0 subscription = default; // no template: every event
        HANDLE events;
        uint result = PInvoke.FwpmNetEventSubscribe0(engine, &subscription, _callback, null, &events);
        if (result != 0)
            throw new WfpException("FwpmNetEventSubscribe0", result);
        _events = events;
    }

    private void OnEvent(void* context, FWPM_NET_EVENT1* netEvent)
    {
        if (netEvent is null || netEvent->type != FWPM_NET_EVENT_TYPE.FWPM_NET_EVENT_TYPE_CLASSIFY_DROP
            || netEvent->Anonymous.classifyDrop is null)
            return;

        FWPM_NET_EVENT_HEADER1* header = &netEvent->header;
        FWPM_NET_EVENT_CLASSIFY_DROP1* drop = netEvent->Anonymous.classifyDrop;
        long fileTime = ((long)header->timeStamp.dwHighDateTime << 32) | header->timeStamp.dwLowDateTime;

        // The app id is the image's device path as a UTF-16 string, with its terminating null.
        string? application = (header->flags & FlagAppIdSet) != 0 && header->appId.data is not null
            ? new string((char*)header->appId.data, 0, (int)header->appId.size / 2).TrimEnd('\0')
            : null;

        IPAddress? remote = null;
        if ((header->flags & FlagRemoteAddrSet) != 0)
        {
            remote = header->ipVersion == FWP_IP_VERSION.FWP_IP_VERSION_V6
                ? new IPAddress(new ReadOnlySpan<byte>(&header->Anonymous2.remoteAddrV6, 16))
                : IpRange.ToAddress(header->Anonymous2.remoteAddrV4, false); // host byte order
        }

        _onBlocked(new BlockedConnection(
            new DateTimeOffset(DateTime.FromFileTimeUtc(fileTime)),
            application,
            remote,
            (header->flags & FlagRemotePortSet) != 0 ? header->remotePort : 0,
            (header->flags & FlagIpProtocolSet) != 0 ? header->ipProtocol : (byte)0,
            drop->msFwpDirection == DirectionIn ? FlowDirection.Inbound : FlowDirection.Outbound,
            _filterName(drop->filterId)));
    }

    /// <summary>Ends the subscription.</summary>
    public void Dispose()
    {
        if (_events.Value == 0)
            return;
        PInvoke.FwpmNetEventUnsubscribe0(_engine, _events);
        _events = default;
    }
}
