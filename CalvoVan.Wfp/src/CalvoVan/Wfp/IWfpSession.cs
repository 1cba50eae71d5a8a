namespace CalvoVan.Wfp;

/// <summary>
/// The WFP operations the service needs, behind one interface.
/// </summary>
public interface IWfpSession : IDisposable
{
    /// <summary>Replaces everything owned by this product with <paramref name="specs"/>.</summary>
    WfpApplyResult Apply(IReadOnlyList<WfpFilterSpec> specs, bool persistent);

    /// <summary>Removes everything owned by this product and nothing else.</summary>
    int DeleteEverything();

    /// <summary>Filters this product owns in the filtering engine.</summary>
    IReadOnlyList<WfpFilterInfo> ListFilters();

    /// <summary>Subscribes to dropped connections; dispose to unsubscribe.</summary>
    IDisposable SubscribeBlocked(Action<BlockedConnection> onBlocked, Func<ulong, string> filterName);
}
