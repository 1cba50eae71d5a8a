using System.Text;
using System.Text.Json;
using CalvoVan.Policy;
using CalvoVan.Protocols.V1;
using CalvoVan.Wfp;

namespace CalvoVan.Agent.Policy;

/// <summary>
/// Owns the policy the controller gave this computer and makes it real.
///
/// Receiving a policy does nothing by itself; this class validates it, compiles it, and drives
/// whichever enforcement backend the operator chose. It also keeps the compiled rules fresh:
/// schedule and quota profiles depend on the clock and on what has been sent so far, so the rules
/// are recompiled periodically and again when a limit is exceeded — and only touch the operating
/// system when the result actually changed.
///
/// The stored copy is what makes a restart keep protecting the device whether or not the
/// controller is reachable at that moment.
/// </summary>
public sealed class ManagedPolicyService
{
    private readonly IEnforcementBackend? _backend;
    private readonly string _path;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Func<DateTime> _localNow;
    private readonly Func<string, string>? _expandPath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ManagedPolicyDocument? _active;
    private Stored? _activeStored;
    private string _activeSignature = string.Empty;

    public ManagedPolicyService(
        IEnforcementBackend? backend,
        string directory,
        Func<DateTimeOffset>? utcNow = null,
        Func<DateTime>? localNow = null,
        Func<string, string>? expandPath = null)
    {
        _backend = backend;
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "managed-policy.json");
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _localNow = localNow ?? (() => DateTime.Now);
        _expandPath = expandPath;
    }

    public string BackendName => _backend?.Name ?? "none";

    public Guid? ActivePolicyId => _active?.PolicyId;

    public long ActiveVersion => _active?.Version ?? 0;

    /// <summary>
    /// Builds the backend from configuration. "Wfp" asks Windows Filtering Platform for rules that
    /// survive even killing the process; "WindowsFirewall" shows plainly in wf.msc; "None" opts
    /// out of enforcement entirely.
    /// </summary>
    public static IEnforcementBackend? CreateBackend(string? kind, bool persistent)
    {
        return kind?.ToLowerInvariant() switch
        {
            "wfp" => new CompositeEnforcement(
                "Windows Filtering Platform + QoS",
                new WfpEnforcementBackend(persistent),
                new WindowsEnforcement(plans: PlanKinds.Qos)),
            "none" => null,
            _ => new WindowsEnforcement(),
        };
    }

    public async Task<PolicyAck?> ApplyAsync(string policyId, string version, string checksum, ReadOnlyMemory<byte> json, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!string.IsNullOrEmpty(checksum) &&
                !string.Equals(checksum, ManagedPolicySerializer.Checksum(json.Span), StringComparison.OrdinalIgnoreCase))
            {
                return Fail(policyId, version, "The policy does not match its checksum; it was damaged or changed on the way.");
            }

            var document = Parse(json.Span, out var error);
            if (document is null)
            {
                return Fail(policyId, version, error!);
            }

            if (_active is not null && document.PolicyId == _active.PolicyId && document.Version < _active.Version)
            {
                return Fail(policyId, version, $"Version {document.Version} is older than the active version {_active.Version}; it was ignored.");
            }

            var stored = new Stored(checksum is { Length: > 0 } ? checksum.ToUpperInvariant() : ManagedPolicySerializer.Checksum(json.Span), Encoding.UTF8.GetString(json.Span), _utcNow());
            return await ApplyDocumentAsync(document, stored, persist: true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Applies the policy left on disk from a previous run, without contacting the server.</summary>
    public async Task<PolicyAck?> RestoreAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            Stored? stored;
            try
            {
                var text = await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false);
                stored = JsonSerializer.Deserialize<Stored>(text);
            }
            catch (JsonException)
            {
                stored = null;
            }

            if (stored is null)
            {
                return Fail(string.Empty, string.Empty, "The stored policy could not be read; it was ignored.");
            }

            if (!string.Equals(stored.Checksum, ManagedPolicySerializer.Checksum(stored.Json), StringComparison.OrdinalIgnoreCase))
            {
                return Fail(string.Empty, string.Empty, "The stored policy was modified on this computer (checksum mismatch); it was not applied.");
            }

            var document = Parse(System.Text.Encoding.UTF8.GetBytes(stored.Json), out var error);
            if (document is null)
            {
                return Fail(string.Empty, string.Empty, error!);
            }

            return await ApplyDocumentAsync(document, stored, persist: false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Recompiles the active policy; returns an acknowledgement only when the rules had to change
    /// (a day started or ended, or a quota was reached). Safe to call often.
    /// </summary>
    public async Task<PolicyAck?> TickAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_active is null || _activeStored is null)
            {
                return null;
            }

            var compiled = ManagedPolicyCompiler.Compile(_active, _utcNow(), _localNow(), _expandPath);
            if (compiled.ActiveSignature == _activeSignature)
            {
                return null;
            }

            return await ApplyDocumentAsync(_active, _activeStored, persist: false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes every rule and forgets the policy.
    ///
    /// WFP rules deliberately outlive the process, so stopping the service alone does not lift
    /// them; this is the way to take them away.
    /// </summary>
    public async Task<PolicyAck> RevokeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var policyId = _active?.PolicyId.ToString("D") ?? string.Empty;
            var removed = _backend is null
                ? null
                : await _backend.UndoAsync(cancellationToken).ConfigureAwait(false);

            if (removed is { Applied: false })
            {
                return Fail(policyId, string.Empty, removed.Error ?? "The rules could not be removed.");
            }

            _active = null;
            _activeStored = null;
            _activeSignature = string.Empty;

            if (File.Exists(_path))
            {
                File.Delete(_path);
            }

            return new PolicyAck { PolicyId = policyId, Applied = true, Backend = BackendName };
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<PolicyAck> ApplyDocumentAsync(ManagedPolicyDocument document, Stored stored, bool persist, CancellationToken cancellationToken)
    {
        var policyId = document.PolicyId.ToString("D");
        var version = document.Version.ToString();

        var compiled = ManagedPolicyCompiler.Compile(document, _utcNow(), _localNow(), _expandPath);
        if (!compiled.IsValid)
        {
            return Fail(policyId, version, string.Join(" ", compiled.Errors));
        }

        if (_backend is null)
        {
            return Fail(policyId, version, "Enforcement is turned off on this computer (Agent:Enforcement is None); the policy was not applied.");
        }

        var snapshot = PolicySnapshot.Compile(compiled.Bundle);
        var result = await _backend.ApplyAsync(snapshot, cancellationToken).ConfigureAwait(false);
        if (!result.Applied)
        {
            // Nothing of this policy is in force — every plan rolled back on its way out — so the
            // recorded state must not pretend otherwise. If an older policy was in force, get its
            // rules back: leaving the computer unprotected because a replacement failed to apply
            // would be worse than keeping the previous behaviour.
            var failed = Fail(policyId, version, result.Error ?? "The rules could not be applied.");
            failed.Warnings.AddRange(result.Warnings);
            if (_active is not null && _activeStored is not null && !ReferenceEquals(_active, document))
            {
                var previous = ManagedPolicyCompiler.Compile(_active, _utcNow(), _localNow(), _expandPath);
                var kept = previous.IsValid && (await _backend.ApplyAsync(PolicySnapshot.Compile(previous.Bundle), cancellationToken).ConfigureAwait(false)).Applied;
                failed.Warnings.Add(kept ? "The previous policy was kept." : "The previous policy could not be restored.");
            }
            return failed;
        }

        if (persist)
        {
            await SaveAsync(stored, cancellationToken).ConfigureAwait(false);
        }

        _active = document;
        _activeStored = stored;
        _activeSignature = compiled.ActiveSignature;

        var ack = new PolicyAck { PolicyId = policyId, Version = version, Applied = true, RulesApplied = (uint)result.RulesApplied, Backend = _backend.Name };
        ack.Warnings.AddRange(compiled.Warnings);
        ack.Warnings.AddRange(result.Warnings);
        return ack;
    }

    private static ManagedPolicyDocument? Parse(ReadOnlySpan<byte> json, out string? error)
    {
        error = null;
        try
        {
            // The current format always carries the schema marker; a payload without one is an
            // old-format (or unknown) document, not an empty current-format one.
            using (var document = JsonDocument.Parse(json.ToArray()))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty("schema", out _))
                {
                    error = "The policy is in an old or unknown format; update the server.";
                    return null;
                }
            }

            var parsed = ManagedPolicySerializer.Deserialize(json);
            if (parsed is null)
            {
                error = "The policy is empty.";
            }

            return parsed;
        }
        catch (JsonException ex)
        {
            error = $"The policy could not be read: {ex.Message}";
            return null;
        }
    }

    private async Task SaveAsync(Stored stored, CancellationToken cancellationToken)
    {
        var temporary = _path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(stored), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, _path, overwrite: true);
    }

    private static PolicyAck Fail(string policyId, string version, string error) =>
        new() { PolicyId = policyId, Version = version, Applied = false, Error = error };

    /// <summary>What is kept on disk: the document exactly as it was received, with its
    /// checksum, so it can be reapplied and re-verified after a restart.</summary>
    private sealed record Stored(string Checksum, string Json, DateTimeOffset ReceivedUtc);
}
