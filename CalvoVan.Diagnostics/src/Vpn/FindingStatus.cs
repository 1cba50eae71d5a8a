/*
 * Outcome levels for a VPN diagnostic finding: pass, warning, fail, informational or skipped.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Interfaces;
using CalvoVan.Core.Results;
using CalvoVan.Network.Adapters;

namespace CalvoVan.Diagnostics.Vpn;

public enum FindingStatus
{
    Pass,
    Warning,
    Fail,
    Info,
    Skipped
}
