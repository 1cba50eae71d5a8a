using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Security;

// fwpmtypes.h: net events (what the engine dropped or failed) and the subscription to them.
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

/// <summary>The kind of a net event.</summary>
internal enum FWPM_NET_EVENT_TYPE : int
{
    FWPM_NET_EVENT_TYPE_IKEEXT_MM_FAILURE = 0,
    FWPM_NET_EVENT_TYPE_IKEEXT_QM_FAILURE = 1,
    FWPM_NET_EVENT_TYPE_IKEEXT_EM_FAILURE = 2,
    FWPM_NET_EVENT_TYPE_CLASSIFY_DROP = 3,
    FWPM_NET_EVENT_TYPE_IPSEC_KERNEL_DROP = 4,
    FWPM_NET_EVENT_TYPE_IPSEC_DOSP_DROP = 5,
    FWPM_NET_EVENT_TYPE_CLASSIFY_ALLOW = 6,
    FWPM_NET_EVENT_TYPE_CAPABILITY_DROP = 7,
    FWPM_NET_EVENT_TYPE_CAPABILITY_ALLOW = 8,
    FWPM_NET_EVENT_TYPE_CLASSIFY_DROP_MAC = 9,
    FWPM_NET_EVENT_TYPE_LPM_PACKET_ARRIVAL = 10,
    FWPM_NET_EVENT_TYPE_MAX = 11,
}

/// <summary>What every net event carries; <see cref="flags"/> says which members are set.</summary>
internal unsafe struct FWPM_NET_EVENT_HEADER1
{
    /// <summary>The local address.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct _Anonymous1_e__Union
    {
        [FieldOffset(0)] internal uint localAddrV4;
        [FieldOffset(0)] internal FWP_BYTE_ARRAY16 localAddrV6;
    }

    /// <summary>The remote address.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct _Anonymous2_e__Union
    {
        [FieldOffset(0)] internal uint remoteAddrV4;
        [FieldOffset(0)] internal FWP_BYTE_ARRAY16 remoteAddrV6;
    }

    /// <summary>Reserved.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct _Anonymous3_e__Union
    {
        /// <summary>Reserved.</summary>
        internal struct _Anonymous_e__Struct
        {
            /// <summary>Reserved.</summary>
            [StructLayout(LayoutKind.Explicit)]
            internal struct _Anonymous_e__Union
            {
                /// <summary>Reserved.</summary>
                internal struct _Anonymous_e__Struct
                {
                    internal FWP_BYTE_ARRAY6 reserved2;
                    internal FWP_BYTE_ARRAY6 reserved3;
                    internal uint reserved4;
                    internal uint reserved5;
                    internal ushort reserved6;
                    internal uint reserved7;
                    internal uint reserved8;
                    internal ushort reserved9;
                    internal ulong reserved10;
                }

                [FieldOffset(0)] internal _Anonymous_e__Struct Anonymous;
            }

            internal FWP_AF reserved1;
            internal _Anonymous_e__Union Anonymous;
        }

        [FieldOffset(0)] internal _Anonymous_e__Struct Anonymous;
    }

    internal FILETIME timeStamp;
    internal uint flags;
    internal FWP_IP_VERSION ipVersion;
    internal byte ipProtocol;
    internal _Anonymous1_e__Union Anonymous1;
    internal _Anonymous2_e__Union Anonymous2;
    internal ushort localPort;
    internal ushort remotePort;
    internal uint scopeId;
    internal FWP_BYTE_BLOB appId;
    internal SID* userId;
    internal _Anonymous3_e__Union Anonymous3;
}

/// <summary>Limits which net events an enumeration or subscription sees.</summary>
internal unsafe struct FWPM_NET_EVENT_ENUM_TEMPLATE0
{
    internal FILETIME startTime;
    internal FILETIME endTime;
    internal uint numFilterConditions;
    internal FWPM_FILTER_CONDITION0* filterCondition;
}

/// <summary>A subscription to net events; a null template matches every event.</summary>
internal unsafe struct FWPM_NET_EVENT_SUBSCRIPTION0
{
    internal FWPM_NET_EVENT_ENUM_TEMPLATE0* enumTemplate;
    internal uint flags;
    internal Guid sessionKey;
}

/// <summary>An IKE main mode failure; reached only through <see cref="FWPM_NET_EVENT1"/>'s union.</summary>
internal struct FWPM_NET_EVENT_IKEEXT_MM_FAILURE1
{
}

/// <summary>An IKE quick mode failure; reached only through <see cref="FWPM_NET_EVENT1"/>'s union.</summary>
internal struct FWPM_NET_EVENT_IKEEXT_QM_FAILURE0
{
}

/// <summary>An IKE extended mode failure; reached only through <see cref="FWPM_NET_EVENT1"/>'s union.</summary>
internal struct FWPM_NET_EVENT_IKEEXT_EM_FAILURE1
{
}

/// <summary>An IPsec kernel drop; reached only through <see cref="FWPM_NET_EVENT1"/>'s union.</summary>
internal struct FWPM_NET_EVENT_IPSEC_KERNEL_DROP0
{
}

/// <summary>An IPsec DoS protection drop; reached only through <see cref="FWPM_NET_EVENT1"/>'s union.</summary>
internal struct FWPM_NET_EVENT_IPSEC_DOSP_DROP0
{
}
