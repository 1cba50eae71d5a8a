/*
 * Defines the shared enumerations: wire message kinds plus flow, severity, policy, interface,
 * connectivity, command and protocol states, and kinds of network event.
 */
namespace CalvoVan.Core.Enums;

public enum MessageType
{
    /// <summary>
    /// Values are pinned explicitly so the numbers stay stable. The leading zeros are plain decimal
    /// literals, so 08 is eight. The kinds fall into two ranges, 0 to 11 and 101 to 110.
    /// </summary>
    Unknown = 00,
    Hello = 01,
    Heartbeat = 02,
    FlowBatch = 03,
    MetricBatch = 04,
    DnsBatch = 05,
    NetworkEventBatch = 06,
    AgentHealth = 07,
    DiagnosticResult = 08,
    CaptureStatus = 09,
    PolicyAck = 10,
    BackfillBatch = 11,
    HelloAck = 101,
    Ack = 102,
    PolicyUpdate = 103,
    ConfigUpdate = 104,
    RunDiagnostic = 105,
    StartCapture = 106,
    StopCapture = 107,
    RotateCredentials = 108,
    UpdateAvailable = 109,
    ServerNotice = 110
}

public enum Direction { Unknown, Outbound, Inbound }
public enum FlowState { Active, Closed, Failed, Reset }
public enum Severity { None, Info, Warning, Critical }
public enum PolicyAction { MonitorOnly, AlertOnly, Allow, Block, LimitBandwidth, SetPriority }
public enum NetworkInterfaceKind { Unknown, Ethernet, Wifi, Vpn, Loopback, Virtual }
public enum InternetState { Unknown, Offline, Online, Limited, CaptivePortal }
public enum CommandState { Accepted, Rejected, Running, Succeeded, Failed, Expired, Pending }
public enum TransportProtocol { Unknown, Tcp, Udp, Icmp }
public enum NetworkEventType
{
    InterfaceUp,
    InterfaceDown,
    NetworkConnected,
    NetworkDisconnected,
    GatewayChanged,
    RouteChanged,
    DnsChanged,
    VpnConnected,
    VpnDisconnected,
    PublicIpChanged,
    ListeningPortOpened,
    ListeningPortClosed
}
