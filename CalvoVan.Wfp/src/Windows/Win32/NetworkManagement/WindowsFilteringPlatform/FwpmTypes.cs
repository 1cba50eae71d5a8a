using Windows.Win32.Foundation;
using Windows.Win32.Security;

// fwpmtypes.h: the management objects the engine session, provider, sub-layer and filter enumeration use.
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

/// <summary>A session handle to the filter engine (FwpmEngineOpen0).</summary>
internal readonly struct FWPM_ENGINE_HANDLE
{
    internal readonly nint Value;
}

/// <summary>A filter enumeration handle (FwpmFilterCreateEnumHandle0).</summary>
internal readonly struct FWPM_FILTER_ENUM_HANDLE
{
    internal readonly nint Value;
}

/// <summary>The state of a session with the filter engine.</summary>
internal unsafe struct FWPM_SESSION0
{
    internal Guid sessionKey;
    internal FWPM_DISPLAY_DATA0 displayData;
    internal uint flags;
    internal uint txnWaitTimeoutInMSec;
    internal uint processId;
    internal SID* sid;
    internal PWSTR username;
    internal BOOL kernelMode;
}

/// <summary>A policy provider: a key and a name that owns sub-layers and filters.</summary>
internal struct FWPM_PROVIDER0
{
    internal Guid providerKey;
    internal FWPM_DISPLAY_DATA0 displayData;
    internal uint flags;
    internal FWP_BYTE_BLOB providerData;
    internal PWSTR serviceName;
}

/// <summary>A sub-layer: filters in it are arbitrated among themselves by weight.</summary>
internal unsafe struct FWPM_SUBLAYER0
{
    internal Guid subLayerKey;
    internal FWPM_DISPLAY_DATA0 displayData;
    internal uint flags;
    internal Guid* providerKey;
    internal FWP_BYTE_BLOB providerData;
    internal ushort weight;
}

/// <summary>The kinds of provider context.</summary>
internal enum FWPM_PROVIDER_CONTEXT_TYPE : int
{
    FWPM_IPSEC_KEYING_CONTEXT = 0,
    FWPM_IPSEC_IKE_QM_TRANSPORT_CONTEXT = 1,
    FWPM_IPSEC_IKE_QM_TUNNEL_CONTEXT = 2,
    FWPM_IPSEC_AUTHIP_QM_TRANSPORT_CONTEXT = 3,
    FWPM_IPSEC_AUTHIP_QM_TUNNEL_CONTEXT = 4,
    FWPM_IPSEC_IKE_MM_CONTEXT = 5,
    FWPM_IPSEC_AUTHIP_MM_CONTEXT = 6,
    FWPM_CLASSIFY_OPTIONS_CONTEXT = 7,
    FWPM_GENERAL_CONTEXT = 8,
    FWPM_IPSEC_IKEV2_QM_TUNNEL_CONTEXT = 9,
    FWPM_IPSEC_IKEV2_MM_CONTEXT = 10,
    FWPM_IPSEC_DOSP_CONTEXT = 11,
    FWPM_IPSEC_IKEV2_QM_TRANSPORT_CONTEXT = 12,
    FWPM_PROVIDER_CONTEXT_TYPE_MAX = 13,
}

/// <summary>Limits a provider context enumeration.</summary>
internal unsafe struct FWPM_PROVIDER_CONTEXT_ENUM_TEMPLATE0
{
    internal Guid* providerKey;
    internal FWPM_PROVIDER_CONTEXT_TYPE providerContextType;
}
