/*
 * Declares the Windows Filtering Platform management calls and the layer and condition keys that
 * filters name. Each function returns its Win32 status as a uint, zero on success, instead of
 * setting the last error. A session starts with FwpmEngineOpen0, whose handle every other call
 * takes and FwpmEngineClose0 ends. Providers, sub-layers and filters are added and deleted between
 * FwpmTransactionBegin0 and either FwpmTransactionCommit0 or FwpmTransactionAbort0. Memory the
 * engine allocates for filter enumerations and app ids is given back through FwpmFreeMemory0.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.System.Rpc;

namespace Windows.Win32;

/// <summary>fwpuclnt.dll: the Windows Filtering Platform management API, and the keys it names.</summary>
internal static unsafe partial class PInvoke
{
    /// <summary>FWPM_LAYER_ALE_AUTH_CONNECT_V4: outgoing IPv4 connection authorization.</summary>
    internal static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new(0xc38d57d1, 0x05a7, 0x4c33, 0x90, 0x4f, 0x7f, 0xbc, 0xee, 0xe6, 0x0e, 0x82);

    /// <summary>FWPM_LAYER_ALE_AUTH_CONNECT_V6: outgoing IPv6 connection authorization.</summary>
    internal static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new(0x4a72393b, 0x319f, 0x44bc, 0x84, 0xc3, 0xba, 0x54, 0xdc, 0xb3, 0xb6, 0xb4);

    /// <summary>FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4: incoming IPv4 connection authorization.</summary>
    internal static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new(0xe1cd9fe7, 0xf4b5, 0x4273, 0x96, 0xc0, 0x59, 0x2e, 0x48, 0x7b, 0x86, 0x50);

    /// <summary>FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6: incoming IPv6 connection authorization.</summary>
    internal static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 = new(0xa3b42c97, 0x9f04, 0x4672, 0xb8, 0x7e, 0xce, 0xe9, 0xc4, 0x83, 0x25, 0x7f);

    /// <summary>FWPM_CONDITION_ALE_APP_ID: the application's app id blob.</summary>
    internal static readonly Guid FWPM_CONDITION_ALE_APP_ID = new(0xd78e1e87, 0x8644, 0x4ea5, 0x94, 0x37, 0xd8, 0x09, 0xec, 0xef, 0xc9, 0x71);

    /// <summary>FWPM_CONDITION_ALE_USER_ID: the user (or service SID) of the connecting process.</summary>
    internal static readonly Guid FWPM_CONDITION_ALE_USER_ID = new(0xaf043a0a, 0xb34d, 0x4f86, 0x97, 0x9c, 0xc9, 0x03, 0x71, 0xaf, 0x6e, 0x66);

    /// <summary>FWPM_CONDITION_IP_PROTOCOL: the IP protocol number.</summary>
    internal static readonly Guid FWPM_CONDITION_IP_PROTOCOL = new(0x3971ef2b, 0x623e, 0x4f9a, 0x8c, 0xb1, 0x6e, 0x79, 0xb8, 0x06, 0xb9, 0xa7);

    /// <summary>FWPM_CONDITION_IP_REMOTE_ADDRESS: the remote IP address.</summary>
    internal static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new(0xb235ae9a, 0x1d64, 0x49b8, 0xa4, 0x4c, 0x5f, 0xf3, 0xd9, 0x09, 0x50, 0x45);

    /// <summary>FWPM_CONDITION_IP_REMOTE_PORT: the remote transport port.</summary>
    internal static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new(0xc35a604d, 0xd22b, 0x4e1a, 0x91, 0xb4, 0x68, 0xf6, 0x74, 0xee, 0x67, 0x4b);

    /// <summary>
    /// The handle written to engineHandle must later be passed to FwpmEngineClose0.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmEngineOpen0(char* serverName, uint authnService, SEC_WINNT_AUTH_IDENTITY_W* authIdentity, FWPM_SESSION0* session, FWPM_ENGINE_HANDLE* engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmEngineClose0(FWPM_ENGINE_HANDLE engineHandle);

    /// <summary>
    /// Begin, commit and abort work as a set: changes made between Begin and Commit apply together,
    /// and Abort discards them.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmTransactionBegin0(FWPM_ENGINE_HANDLE engineHandle, uint flags);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmTransactionCommit0(FWPM_ENGINE_HANDLE engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmTransactionAbort0(FWPM_ENGINE_HANDLE engineHandle);

    /// <summary>
    /// The provider, sub-layer and filter adds each take a PSECURITY_DESCRIPTOR by value; a null
    /// one leaves the engine's default access in place.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmProviderAdd0(FWPM_ENGINE_HANDLE engineHandle, FWPM_PROVIDER0* provider, PSECURITY_DESCRIPTOR sd);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmProviderDeleteByKey0(FWPM_ENGINE_HANDLE engineHandle, Guid* key);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmSubLayerAdd0(FWPM_ENGINE_HANDLE engineHandle, FWPM_SUBLAYER0* subLayer, PSECURITY_DESCRIPTOR sd);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmSubLayerDeleteByKey0(FWPM_ENGINE_HANDLE engineHandle, Guid* key);

    /// <summary>
    /// The engine writes the new filter's runtime id to id. FwpmFilterDeleteById0 takes that id,
    /// not the filter key.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmFilterAdd0(FWPM_ENGINE_HANDLE engineHandle, FWPM_FILTER0* filter, PSECURITY_DESCRIPTOR sd, ulong* id);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmFilterDeleteById0(FWPM_ENGINE_HANDLE engineHandle, ulong id);

    /// <summary>
    /// An enumeration creates a handle, calls FwpmFilterEnum0 repeatedly until it returns fewer
    /// entries than requested, then destroys the handle.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmFilterCreateEnumHandle0(FWPM_ENGINE_HANDLE engineHandle, FWPM_FILTER_ENUM_TEMPLATE0* enumTemplate, FWPM_FILTER_ENUM_HANDLE* enumHandle);

    /// <summary>
    /// entries receives an engine-allocated array of filter pointers, so pass the address of a
    /// FWPM_FILTER0** and free the array with FwpmFreeMemory0 after reading it.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmFilterEnum0(FWPM_ENGINE_HANDLE engineHandle, FWPM_FILTER_ENUM_HANDLE enumHandle, uint numEntriesRequested, FWPM_FILTER0*** entries, uint* numEntriesReturned);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmFilterDestroyEnumHandle0(FWPM_ENGINE_HANDLE engineHandle, FWPM_FILTER_ENUM_HANDLE enumHandle);

    /// <summary>
    /// The app id blob is allocated by the engine, so free it with FwpmFreeMemory0 after its last
    /// use.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern uint FwpmGetAppIdFromFileName0(string fileName, out FWP_BYTE_BLOB* appId);

    /// <summary>
    /// Takes the address of the pointer to free and sets that pointer to null.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern void FwpmFreeMemory0(void** p);

    /// <summary>
    /// The callback delegate is handed to native code, so the caller must keep it referenced until
    /// FwpmNetEventUnsubscribe0 is called with the handle written to eventsHandle. A delegate
    /// collected before then would still be called.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmNetEventSubscribe0(FWPM_ENGINE_HANDLE engineHandle, FWPM_NET_EVENT_SUBSCRIPTION0* subscription, FWPM_NET_EVENT_CALLBACK0 callback, void* context, HANDLE* eventsHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    internal static extern uint FwpmNetEventUnsubscribe0(FWPM_ENGINE_HANDLE engineHandle, HANDLE eventsHandle);
}
