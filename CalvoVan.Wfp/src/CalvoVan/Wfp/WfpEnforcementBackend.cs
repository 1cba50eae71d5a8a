/*
 * Compiles a policy snapshot into WFP filters and either describes them (Preview), installs them
 * (ApplyAsync) or removes them (UndoAsync). Persistent mode opens a short-lived session for each
 * apply, while the default mode lazily opens one session, keeps it in _session and reuses it until
 * undo, disposal or a failed apply. Every change to _session and _subscription happens under
 * _gate, so concurrent apply, undo and dispose calls run one at a time. After each non-persistent
 * apply, the filter id-to-name map is rebuilt so that block notifications can be labelled.
 */
using CalvoVan.Policy;

namespace CalvoVan.Wfp;

public sealed class WfpEnforcementBackend : IEnforcementBackend, IDisposable
{
    private readonly bool _persistent;
    private readonly Func<bool> _isAdmin;
    private readonly Func<bool, IWfpSession> _open;
    private readonly object _gate = new();
    private IWfpSession? _session;
    private IDisposable? _subscription;
    /// <summary>
    /// Replaced as a whole on each apply rather than mutated, so the notification callback reads
    /// either the old map or the new one.
    /// </summary>
    private IReadOnlyDictionary<ulong, string> _filterNames = new Dictionary<ulong, string>();

    public IProcessTree ProcessTree { get; init; } = new SystemProcessTree();

    public WfpEnforcementBackend(bool persistent = false, Func<bool>? isAdministrator = null,
        Func<bool, IWfpSession>? sessionFactory = null)
    {
        _persistent = persistent;
        _isAdmin = isAdministrator ?? WindowsEnforcement.IsAdministrator;
        // The bool passed to the factory is the "dynamic" flag: the held session is opened with
        // true and each persistent or undo session with false.
        _open = sessionFactory ?? (dynamic => WfpEngine.Open(dynamic));
    }

    public string TreeSignature(PolicySnapshot snapshot) =>
        WfpRuleCompiler.TreeSignature(snapshot, ProcessTree);

    public string Name => _persistent
        ? "Windows Filtering Platform (persistent)"
        : "Windows Filtering Platform";

    public event Action<BlockedConnection>? Blocked;

    public string? EventsWarning { get; private set; }

    public EnforcementResult Preview(PolicySnapshot snapshot)
    {
        var compiled = WfpRuleCompiler.Compile(snapshot, DateTime.Now, DateTimeOffset.UtcNow, ProcessTree);
        return new EnforcementResult(
            changedSystem: false,
            previewOnly: true,
            filtersAdded: compiled.Filters.Count,
            warnings: compiled.Warnings,
            preview: Describe(compiled));
    }

    public Task<EnforcementResult> ApplyAsync(PolicySnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var compiled = WfpRuleCompiler.Compile(snapshot, DateTime.Now, DateTimeOffset.UtcNow, ProcessTree);
        var preview = Describe(compiled);

        // The policy and admin checks return before any session is opened, reporting no change and
        // zero filters but still carrying the preview and compile warnings.
        var unsupported = EnforcementPolicySupport.UnsupportedReason(snapshot);
        if (unsupported is not null)
            return Task.FromResult(new EnforcementResult(false, false, 0, compiled.Warnings, preview, unsupported));

        if (!_isAdmin())
            return Task.FromResult(new EnforcementResult(false, false, 0, compiled.Warnings, preview,
                "Administrator rights are required to change WFP filters."));

        return Task.Run(() =>
        {
            lock (_gate)
            {
                try
                {
                    if (_persistent)
                    {
                        // The session is disposed at the end of this block, and the held dynamic
                        // session is left untouched.
                        using var session = _open(false);
                        var result = session.Apply(compiled.Filters, persistent: true);
                        return Success(compiled, preview, result);
                    }

                    // The session is opened on the first non-persistent apply and reused by later
                    // ones, so each apply goes through the same session.
                    _session ??= _open(true);
                    var applied = _session.Apply(compiled.Filters, persistent: false);
                    RefreshEvents(_session);
                    return Success(compiled, preview, applied);
                }
                catch (Exception e) when (e is WfpException or InvalidOperationException)
                {
                    // Only WfpException and InvalidOperationException become failed results, and
                    // other exceptions fault the task. The held session and subscription are
                    // dropped so that the next apply opens a fresh one.
                    _subscription?.Dispose();
                    _subscription = null;
                    _session?.Dispose();
                    _session = null;
                    return new EnforcementResult(false, false, 0, compiled.Warnings, preview, e.Message);
                }
            }
        }, cancellationToken);
    }

    public Task<EnforcementResult> UndoAsync(CancellationToken cancellationToken = default)
    {
        if (!_isAdmin())
            return Task.FromResult(new EnforcementResult(false, false, 0, Array.Empty<string>(), string.Empty,
                "Administrator rights are required to change WFP filters."));

        return Task.Run(() =>
        {
            lock (_gate)
            {
                try
                {
                    // The held session is closed first, and then a separate non-dynamic session
                    // deletes everything.
                    _subscription?.Dispose();
                    _subscription = null;
                    _session?.Dispose();
                    _session = null;
                    using var session = _open(false);
                    session.DeleteEverything();
                    return new EnforcementResult(true, false, 0, Array.Empty<string>(), string.Empty);
                }
                catch (Exception e) when (e is WfpException or InvalidOperationException)
                {
                    return new EnforcementResult(false, false, 0, Array.Empty<string>(), string.Empty, e.Message);
                }
            }
        }, cancellationToken);
    }

    private void RefreshEvents(IWfpSession session)
    {
        _filterNames = session.ListFilters().ToDictionary(f => f.Id, f => f.Name);
        // The subscription is made once per held session and is recreated only after the session
        // has been dropped.
        if (_subscription is not null) return;
        try
        {
            _subscription = session.SubscribeBlocked(blocked => Blocked?.Invoke(blocked),
                id => _filterNames.GetValueOrDefault(id));
            EventsWarning = null;
        }
        catch (WfpException e)
        {
            // A subscription failure does not fail the apply. Because _subscription stays null,
            // the next apply retries it.
            EventsWarning = "Block notifications are unavailable: " + e.Message;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _subscription?.Dispose();
            _subscription = null;
            _session?.Dispose();
            _session = null;
        }
    }

    private static EnforcementResult Success(WfpCompileResult compiled, string preview, WfpApplyResult result)
    {
        var warnings = new List<string>(compiled.Warnings);
        // Skipped entries follow the compile warnings, each with a "Skipped: " prefix.
        warnings.AddRange(result.Skipped.Select(s => "Skipped: " + s));
        return new EnforcementResult(true, false, result.FiltersAdded, warnings, preview);
    }

    private static string Describe(WfpCompileResult compiled)
    {
        var lines = new System.Text.StringBuilder();
        foreach (var spec in compiled.Filters)
            lines.AppendLine(spec.Describe());
        // TrimEnd drops the last newline, and a compile with no filters gives an empty string.
        return lines.ToString().TrimEnd();
    }
}
