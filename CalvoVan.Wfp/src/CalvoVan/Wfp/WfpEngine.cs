using System.Runtime.InteropServices;
using System.Security.Principal;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.Security;
using Windows.Win32.System.Services;

namespace CalvoVan.Wfp;

/// <summary>
/// Talks to the Windows Filtering Platform: opens the engine, adds and removes our provider,
/// sub-layer and filters, and subscribes to the "connection was blocked" feed.
///
/// Every per-filter object (GUIDs, the arrays of condition structs, the app id blobs) is
/// allocated in a NativeArena that lives as long as the call that hands it to WFP. That is
/// simpler than the FwpmFreeMemory bookkeeping - WFP only reads them inside the call.
/// </summary>
public sealed class WfpEngine : IWfpSession, IDisposable
{
    /// <summary>
    /// The key of our WFP provider. A provider is just a GUID with a name; giving it a stable
    /// well-known value lets "re-apply" find and replace exactly the filters this program owns
    /// and nothing else.
    /// </summary>
    public static readonly Guid ProviderKey = new("7d1f0c52-3a6e-4b9d-8e21-5c0a9f4b6d13");

    /// <summary>The sub-layer the rules are added to.</summary>
    public static readonly Guid SubLayerKey = new("b4e8a1d7-92c3-4f60-a5d8-0e7c3b1f9a24");

    /// <summary>
    /// RPC_C_AUTHN_DEFAULT: leave the authentication service to the default choice.
    /// </summary>
    public const uint RpcCAuthnDefault = 0xFFFFFFFF;

    private const uint SessionFlagDynamic = 1;   // FWPM_SESSION_FLAG_DYNAMIC
    private const uint ProviderFlagPersistent = 1;  // FWPM_PROVIDER_FLAG_PERSISTENT
    private const uint SubLayerFlagPersistent = 1;  // FWPM_SUBLAYER_FLAG_PERSISTENT

    private FWPM_ENGINE_HANDLE _handle;
    private bool _disposed;

    private WfpEngine(FWPM_ENGINE_HANDLE handle, bool dynamicSession)
    {
        _handle = handle;
        IsDynamic = dynamicSession;
    }

    /// <summary>True when this session owns its filters (they vanish when it closes).</summary>
    public bool IsDynamic { get; }

    /// <summary>
    /// Opens a session on the local filtering engine.
    /// dynamicSession: the filters are removed automatically when the session closes, so a crash
    /// leaves the firewall unchanged.
    /// </summary>
    public static unsafe WfpEngine Open(bool dynamicSession)
    {
        using NativeArena arena = new();
        FWPM_SESSION0* session = arena.Alloc<FWPM_SESSION0>(1);
        session->displayData.name = new PWSTR(arena.String("CalvoVan"));
        session->displayData.description = new PWSTR(arena.String("CalvoVan firewall rules"));
        session->flags = dynamicSession ? SessionFlagDynamic : 0;
        session->txnWaitTimeoutInMSec = 15000;

        FWPM_ENGINE_HANDLE handle;
        uint result = PInvoke.FwpmEngineOpen0(default, RpcCAuthnDefault, null, session, &handle);
        if (result != 0)
            throw new WfpException("FwpmEngineOpen0", result);

        return new WfpEngine(handle, dynamicSession);
    }

    /// <summary>
    /// Fingerprints a program the way WFP identifies it, as the app id blob of its image path.
    /// Throws a WfpException when WFP cannot produce it.
    /// </summary>
    public static unsafe byte[] GetAppId(string path)
    {
        FWP_BYTE_BLOB* blob;
        uint result = PInvoke.FwpmGetAppIdFromFileName0(path, out blob);
        if (result != 0)
            throw new WfpException("FwpmGetAppIdFromFileName0", result);
        try
        {
            return new ReadOnlySpan<byte>((void*)blob->data, (int)blob->size).ToArray();
        }
        finally
        {
            void* p = blob; PInvoke.FwpmFreeMemory0(&p);
        }
    }

    /// <summary>Begins a transaction, runs the work, and commits - or aborts if it throws.</summary>
    public void InTransaction(Action body)
    {
        ThrowIfDisposed();
        uint result = PInvoke.FwpmTransactionBegin0(_handle, 0);
        if (result != 0)
            throw new WfpException("FwpmTransactionBegin0", result);
        try
        {
            body();
        }
        catch
        {
            PInvoke.FwpmTransactionAbort0(_handle);
            throw;
        }
        result = PInvoke.FwpmTransactionCommit0(_handle);
        if (result != 0)
            throw new WfpException("FwpmTransactionCommit0", result);
    }

    /// <summary>
    /// Ensures our provider and sub-layer exist. Call inside <see cref="InTransaction"/>;
    /// "already exists" counts as success.
    /// </summary>
    public unsafe void EnsureProviderAndSubLayer(bool persistent)
    {
        ThrowIfDisposed();
        using NativeArena arena = new();

        FWPM_PROVIDER0* provider = arena.Alloc<FWPM_PROVIDER0>(1);
        provider->providerKey = ProviderKey;
        provider->displayData.name = new PWSTR(arena.String("CalvoVan"));
        provider->displayData.description = new PWSTR(arena.String("CalvoVan traffic rules"));
        provider->flags = persistent ? ProviderFlagPersistent : 0;
        uint result = PInvoke.FwpmProviderAdd0(_handle, provider, default);
        if (result != 0 && result != 0x80320009 /* FWP_E_ALREADY_EXISTS */)
            throw new WfpException("FwpmProviderAdd0", result);

        FWPM_SUBLAYER0* subLayer = arena.Alloc<FWPM_SUBLAYER0>(1);
        subLayer->subLayerKey = SubLayerKey;
        subLayer->displayData.name = new PWSTR(arena.String("CalvoVan rules"));
        subLayer->displayData.description = new PWSTR(arena.String("CalvoVan per-application rules"));
        subLayer->flags = persistent ? SubLayerFlagPersistent : 0;
        Guid providerKey = ProviderKey;
        subLayer->providerKey = &providerKey;
        subLayer->weight = 0x8000;
        result = PInvoke.FwpmSubLayerAdd0(_handle, subLayer, default);
        if (result != 0 && result != 0x80320009 /* FWP_E_ALREADY_EXISTS */)
            throw new WfpException("FwpmSubLayerAdd0", result);
    }

    /// <summary>Lists this program's filters only - provider filters left by other products are ignored.</summary>
    public unsafe IReadOnlyList<WfpFilterInfo> ListFilters()
    {
        ThrowIfDisposed();
        List<WfpFilterInfo> owned = [];

        FWPM_FILTER_ENUM_HANDLE handle;
        uint result = PInvoke.FwpmFilterCreateEnumHandle0(_handle, null, &handle);
        if (result != 0)
            throw new WfpException("FwpmFilterCreateEnumHandle0", result);
        try
        {
            const uint pageSize = 100;
            FWPM_FILTER0** entries;
            uint returned;
            do
            {
                result = PInvoke.FwpmFilterEnum0(_handle, handle, pageSize, &entries, &returned);
                if (result != 0)
                    throw new WfpException("FwpmFilterEnum0", result);
                try
                {
                    for (int i = 0; i < returned; i++)
                    {
                        FWPM_FILTER0* entry = entries[i];
                        if (entry->providerKey == null || *entry->providerKey != ProviderKey)
                            continue;

                        ulong weight = entry->weight.type == FWP_DATA_TYPE.FWP_UINT64 && entry->weight.Anonymous.uint64 != null
                            ? *entry->weight.Anonymous.uint64
                            : 0;
                        owned.Add(new WfpFilterInfo(
                            entry->filterId,
                            entry->displayData.name.ToString() ?? string.Empty,
                            entry->layerKey,
                            entry->action.type == FWP_ACTION_TYPE.FWP_ACTION_BLOCK,
                            (entry->flags & FWPM_FILTER_FLAGS.FWPM_FILTER_FLAG_PERSISTENT) != 0,
                            weight));
                    }
                }
                finally
                {
                    void* freed = entries;
                    PInvoke.FwpmFreeMemory0(&freed);
                }
            }
            while (returned >= pageSize);
        }
        finally
        {
            PInvoke.FwpmFilterDestroyEnumHandle0(_handle, handle);
        }
        return owned;
    }

    /// <summary>
    /// Subscribes to "connection blocked" events. Dispose the returned object to stop.
    /// </summary>
    public IDisposable SubscribeBlocked(Action<BlockedConnection> onBlocked, Func<ulong, string> filterName)
    {
        ThrowIfDisposed();
        return new BlockSubscription(_handle, onBlocked, filterName);
    }

    /// <summary>
    /// Whether a service uses a per-service SID, and what kind - the SID is the only condition
    /// that separates one service's traffic from its sibling services in the same svchost.exe.
    /// </summary>
    public static unsafe ServiceSidType GetServiceSidType(string serviceName)
    {
        using var scm = PInvoke.OpenSCManager(null, null, 1 /* SC_MANAGER_CONNECT */);
        if (scm.IsInvalid)
            throw new WfpException("OpenSCManager", (uint)Marshal.GetLastWin32Error());

        using var service = PInvoke.OpenService(scm, serviceName, 1 /* SERVICE_QUERY_CONFIG */);
        if (service.IsInvalid)
            return ServiceSidType.NotFound;

        SERVICE_SID_INFO info = default;
        uint needed;
        if (!PInvoke.QueryServiceConfig2W(new SC_HANDLE(service.DangerousGetHandle()),
            SERVICE_CONFIG.SERVICE_CONFIG_SERVICE_SID_INFO, (byte*)&info,
            (uint)sizeof(SERVICE_SID_INFO), &needed))
            return ServiceSidType.NotFound;

        return info.dwServiceSidType switch
        {
            0 => ServiceSidType.None,   // SERVICE_SID_TYPE_NONE
            3 => ServiceSidType.Restricted,   // SERVICE_SID_TYPE_RESTRICTED
            _ => ServiceSidType.Unrestricted,
        };
    }

    /// <summary>
    /// The service SID's security descriptor as the blob FWPM_CONDITION_ALE_USER_ID wants -
    /// "NT SERVICE\&lt;name&gt;" expressed in SDDL.
    /// </summary>
    public static unsafe byte[] GetServiceDescriptor(string serviceName)
    {
        if (!PInvoke.ConvertStringSecurityDescriptorToSecurityDescriptor(
            ServiceSid.Sddl(serviceName), 1 /* SDDL_REVISION_1 */, out PSECURITY_DESCRIPTOR sd, out _))
            throw new WfpException("ConvertStringSecurityDescriptorToSecurityDescriptor",
                (uint)Marshal.GetLastWin32Error());
        try
        {
            return new ReadOnlySpan<byte>((void*)sd.Value, (int)PInvoke.GetSecurityDescriptorLength(sd)).ToArray();
        }
        finally
        {
            PInvoke.LocalFree(new HLOCAL(sd.Value));
        }
    }

    // --- "remove everything" ------------------------------------------------------

    /// <summary>
    /// Removes every filter this program owns (provider-scoped), then its sub-layer and
    /// provider. Returns how many filters were removed. Other products' filters are untouched.
    /// </summary>
    public unsafe int DeleteEverything()
    {
        ThrowIfDisposed();
        int removed = 0;
        InTransaction(() =>
        {
            foreach (WfpFilterInfo filter in ListFilters())
            {
                uint result = PInvoke.FwpmFilterDeleteById0(_handle, filter.Id);
                if (result != 0 && result != 0x80320003 /* FWP_E_FILTER_NOT_FOUND */)
                    throw new WfpException("FwpmFilterDeleteById0", result);
                removed++;
            }

            Guid subLayerKey = SubLayerKey;
            uint subResult = PInvoke.FwpmSubLayerDeleteByKey0(_handle, &subLayerKey);
            if (subResult != 0 && subResult != 0x80320007 /* FWP_E_SUBLAYER_NOT_FOUND */ && subResult != 0x80320008 /* FWP_E_NOT_FOUND */)
                throw new WfpException("FwpmSubLayerDeleteByKey0", subResult);

            Guid providerKey = ProviderKey;
            uint providerResult = PInvoke.FwpmProviderDeleteByKey0(_handle, &providerKey);
            if (providerResult != 0 && providerResult != 0x80320005 /* FWP_E_PROVIDER_NOT_FOUND */ && providerResult != 0x80320008 /* FWP_E_NOT_FOUND */)
                throw new WfpException("FwpmProviderDeleteByKey0", providerResult);
        });
        return removed;
    }

    // --- apply --------------------------------------------------------------

    /// <summary>
    /// In one transaction: removes every filter this program previously wrote (provider-scoped -
    /// other products untouched), re-ensures the provider and sub-layer, then adds the given rules.
    /// Rules that cannot be built are skipped and reported; any WFP failure aborts and the
    /// firewall keeps what it had.
    /// </summary>
    public unsafe WfpApplyResult Apply(IReadOnlyList<WfpFilterSpec> specs, bool persistent)
    {
        ThrowIfDisposed();
        List<string> skipped = [];
        int added = 0;

        InTransaction(() =>
        {
            foreach (WfpFilterInfo old in ListFilters())
            {
                uint result = PInvoke.FwpmFilterDeleteById0(_handle, old.Id);
                if (result != 0 && result != 0x80320003 /* FWP_E_FILTER_NOT_FOUND */)
                    throw new WfpException("FwpmFilterDeleteById0", result);
            }

            EnsureProviderAndSubLayer(persistent);

            Dictionary<string, byte[]?> appIds = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, byte[]?> serviceDescriptors = new(StringComparer.OrdinalIgnoreCase);
            foreach (WfpFilterSpec spec in specs)
            {
                using NativeArena arena = new();
                if (!TryBuild(spec, arena, appIds, serviceDescriptors, persistent, out FWPM_FILTER0 filter, out string reason))
                {
                    skipped.Add(spec.Name + ": " + reason);
                    continue;
                }
                ulong filterId;
                uint result = PInvoke.FwpmFilterAdd0(_handle, &filter, default, &filterId);
                if (result != 0)
                    throw new WfpException("FwpmFilterAdd0", result);
                added++;
            }
        });
        return new WfpApplyResult(added, skipped);
    }

    /// <summary>
    /// Builds one FWPM_FILTER0 from a spec, or explains why it cannot be built (program or
    /// service not found). Conditions follow the spec's order; ports and addresses match the
    /// remote end of the connection. Arrays and blobs live in the caller's arena.
    /// </summary>
    private unsafe bool TryBuild(WfpFilterSpec spec, NativeArena arena,
        Dictionary<string, byte[]?> appIds, Dictionary<string, byte[]?> serviceDescriptors,
        bool persistent, out FWPM_FILTER0 filter, out string reason)
    {
        filter = default;
        reason = string.Empty;
        List<FWPM_FILTER_CONDITION0> conditions = [];

        foreach (WfpCondition condition in spec.Conditions)
        {
            switch (condition)
            {
                case AppIdCondition app:
                    if (!appIds.TryGetValue(app.Path, out byte[]? bytes))
                    {
                        try { bytes = GetAppId(app.Path); } catch (WfpException) { bytes = null; }
                        appIds[app.Path] = bytes;
                    }
                    if (bytes is null)
                    {
                        reason = "the program '" + app.Path + "' was not found on this computer";
                        return false;
                    }
                    FWP_BYTE_BLOB* blob = arena.Alloc<FWP_BYTE_BLOB>(1);
                    byte* data = arena.Alloc<byte>(bytes.Length);
                    bytes.CopyTo(new Span<byte>(data, bytes.Length));
                    blob->size = (uint)bytes.Length;
                    blob->data = data;
                    conditions.Add(new FWPM_FILTER_CONDITION0
                    {
                        fieldKey = PInvoke.FWPM_CONDITION_ALE_APP_ID,
                        matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
                        conditionValue = { type = FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE, Anonymous = { byteBlob = blob } },
                    });
                    break;

                case ServiceCondition service:
                    // Hosted services live in svchost.exe under a shared account, so the SID of the
                    // service is the only thing that tells one service's traffic from another's.
                    if (!serviceDescriptors.TryGetValue(service.ServiceName, out byte[]? sd))
                    {
                        ServiceSidType sidType = GetServiceSidType(service.ServiceName);
                        sd = sidType is ServiceSidType.None or ServiceSidType.NotFound
                            ? null
                            : GetServiceDescriptor(service.ServiceName);
                        serviceDescriptors[service.ServiceName] = sd;
                        if (sd is null)
                        {
                            reason = sidType == ServiceSidType.None
                                ? "the service '" + service.ServiceName + "' has no service SID, so its traffic cannot be told apart"
                                : "the service '" + service.ServiceName + "' was not found";
                            return false;
                        }
                    }
                    if (sd is null)
                    {
                        reason = "the service '" + service.ServiceName + "' cannot be matched";
                        return false;
                    }
                    FWP_BYTE_BLOB* sidBlob = arena.Alloc<FWP_BYTE_BLOB>(1);
                    byte* sdData = arena.Alloc<byte>(sd.Length);
                    sd.CopyTo(new Span<byte>(sdData, sd.Length));
                    sidBlob->size = (uint)sd.Length;
                    sidBlob->data = sdData;
                    conditions.Add(new FWPM_FILTER_CONDITION0
                    {
                        fieldKey = PInvoke.FWPM_CONDITION_ALE_USER_ID,
                        matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
                        conditionValue = { type = FWP_DATA_TYPE.FWP_SECURITY_DESCRIPTOR_TYPE, Anonymous = { sd = sidBlob } },
                    });
                    break;

                case ProtocolCondition proto:
                    conditions.Add(new FWPM_FILTER_CONDITION0
                    {
                        fieldKey = PInvoke.FWPM_CONDITION_IP_PROTOCOL,
                        matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
                        conditionValue = { type = FWP_DATA_TYPE.FWP_UINT8, Anonymous = { uint8 = proto.Protocol } },
                    });
                    break;

                case RemotePortCondition port:
                    FWPM_FILTER_CONDITION0 portCondition = new() { fieldKey = PInvoke.FWPM_CONDITION_IP_REMOTE_PORT };
                    if (port.From == port.To)
                    {
                        portCondition.matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
                        portCondition.conditionValue.type = FWP_DATA_TYPE.FWP_UINT16;
                        portCondition.conditionValue.Anonymous.uint16 = (ushort)port.From;
                    }
                    else
                    {
                        FWP_RANGE0* range = arena.Alloc<FWP_RANGE0>(1);
                        range->valueLow.type = FWP_DATA_TYPE.FWP_UINT16;
                        range->valueLow.Anonymous.uint16 = (ushort)port.From;
                        range->valueHigh.type = FWP_DATA_TYPE.FWP_UINT16;
                        range->valueHigh.Anonymous.uint16 = (ushort)port.To;
                        portCondition.matchType = FWP_MATCH_TYPE.FWP_MATCH_RANGE;
                        portCondition.conditionValue.type = FWP_DATA_TYPE.FWP_RANGE_TYPE;
                        portCondition.conditionValue.Anonymous.rangeValue = range;
                    }
                    conditions.Add(portCondition);
                    break;

                case RemoteAddressCondition address:
                    foreach (IpRange range in address.Ranges)
                    {
                        FWPM_FILTER_CONDITION0 addressCondition = new()
                        {
                            fieldKey = PInvoke.FWPM_CONDITION_IP_REMOTE_ADDRESS,
                            matchType = FWP_MATCH_TYPE.FWP_MATCH_RANGE,
                        };
                        FWP_RANGE0* addressRange = arena.Alloc<FWP_RANGE0>(1);
                        if (range.IsV6)
                        {
                            FWP_BYTE_ARRAY16* low = arena.Alloc<FWP_BYTE_ARRAY16>(1);
                            FWP_BYTE_ARRAY16* high = arena.Alloc<FWP_BYTE_ARRAY16>(1);
                            range.FromAddress.TryWriteBytes(new Span<byte>(low, 16), out _);
                            range.ToAddressValue.TryWriteBytes(new Span<byte>(high, 16), out _);
                            addressRange->valueLow.type = FWP_DATA_TYPE.FWP_BYTE_ARRAY16_TYPE;
                            addressRange->valueLow.Anonymous.byteArray16 = low;
                            addressRange->valueHigh.type = FWP_DATA_TYPE.FWP_BYTE_ARRAY16_TYPE;
                            addressRange->valueHigh.Anonymous.byteArray16 = high;
                        }
                        else
                        {
                            addressRange->valueLow.type = FWP_DATA_TYPE.FWP_UINT32;
                            addressRange->valueLow.Anonymous.uint32 = (uint)range.From;
                            addressRange->valueHigh.type = FWP_DATA_TYPE.FWP_UINT32;
                            addressRange->valueHigh.Anonymous.uint32 = (uint)range.To;
                        }
                        addressCondition.conditionValue.type = FWP_DATA_TYPE.FWP_RANGE_TYPE;
                        addressCondition.conditionValue.Anonymous.rangeValue = addressRange;
                        conditions.Add(addressCondition);
                    }
                    break;
            }
        }

        FWPM_FILTER_CONDITION0* conditionArray = arena.Alloc<FWPM_FILTER_CONDITION0>(conditions.Count);
        for (int i = 0; i < conditions.Count; i++)
            conditionArray[i] = conditions[i];
        ulong* weight = arena.Alloc<ulong>(1);
        *weight = spec.Weight;
        Guid* providerKey = arena.Alloc<Guid>(1);
        *providerKey = ProviderKey;

        filter = new FWPM_FILTER0
        {
            displayData = { name = new PWSTR(arena.String(spec.Name)), description = new PWSTR(arena.String("CalvoVan rule " + spec.RuleId.ToString("N"))) },
            flags = persistent ? FWPM_FILTER_FLAGS.FWPM_FILTER_FLAG_PERSISTENT : 0,
            providerKey = providerKey,
            layerKey = LayerKey(spec.Layer),
            subLayerKey = SubLayerKey,
            weight = { type = FWP_DATA_TYPE.FWP_UINT64, Anonymous = { uint64 = weight } },
            numFilterConditions = (uint)conditions.Count,
            filterCondition = conditionArray,
            action = { type = spec.Action == WfpAction.Block ? FWP_ACTION_TYPE.FWP_ACTION_BLOCK : FWP_ACTION_TYPE.FWP_ACTION_PERMIT },
        };
        return true;
    }

    /// <summary>The ALE authorization layer a filter belongs to.</summary>
    public static Guid LayerKey(WfpLayer layer) => layer switch
    {
        WfpLayer.ConnectV4 => PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
        WfpLayer.ConnectV6 => PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
        WfpLayer.RecvAcceptV4 => PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
        _ => PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6,
    };

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        PInvoke.FwpmEngineClose0(_handle);
        _handle = default;
    }
}
