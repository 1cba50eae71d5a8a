/*
 * Shared enumerations: the four filtering layers that filters target, the action a filter takes on
 * a match, and a Windows service's SID kind.
 */
namespace CalvoVan.Wfp;

/// <summary>
/// The filtering layers this backend uses: connect layers for outgoing traffic, recv-accept
/// layers for incoming traffic.
/// </summary>
public enum WfpLayer
{
    ConnectV4,
    ConnectV6,
    RecvAcceptV4,
    RecvAcceptV6,
}

public enum WfpAction
{
    Block,
    Permit,
}

/// <summary>Windows service SID kinds.</summary>
public enum ServiceSidType
{
    /// <summary>The service is not installed.</summary>
    NotFound,
    None,
    Unrestricted,
    Restricted,
}
