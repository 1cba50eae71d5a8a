namespace CalvoVan.Policy;

/// <summary>Something that makes a policy snapshot real on this computer.</summary>
public interface IEnforcementBackend
{
    /// <summary>A name to show the user.</summary>
    string Name { get; }

    /// <summary>Puts the snapshot in force, replacing what this backend applied before.</summary>
    Task<EnforcementResult> ApplyAsync(PolicySnapshot snapshot, CancellationToken cancellationToken = default);

    /// <summary>Removes everything this backend applied.</summary>
    Task<EnforcementResult> UndoAsync(CancellationToken cancellationToken = default);
}

/// <summary>The outcome of applying, previewing or undoing a policy.</summary>
public sealed record EnforcementResult
{
    /// <summary>Creates a result.</summary>
    /// <param name="changedSystem">Whether the system now holds the requested state.</param>
    /// <param name="previewOnly">Whether nothing was meant to change.</param>
    /// <param name="filtersAdded">How many rules or filters were put in place.</param>
    /// <param name="warnings">What was dropped or weakened.</param>
    /// <param name="preview">A readable description of what is (or would be) applied.</param>
    /// <param name="error">Why it failed, or null.</param>
    public EnforcementResult(bool changedSystem, bool previewOnly, int filtersAdded, IReadOnlyList<string> warnings, string preview, string? error = null)
    {
        Applied = changedSystem;
        PreviewOnly = previewOnly;
        RulesApplied = filtersAdded;
        Warnings = warnings;
        Preview = preview;
        Error = error;
    }

    /// <summary>Whether the system now holds the requested state.</summary>
    public bool Applied { get; }
    /// <summary>Whether nothing was meant to change.</summary>
    public bool PreviewOnly { get; }
    /// <summary>How many rules or filters were put in place.</summary>
    public int RulesApplied { get; }
    /// <summary>What was dropped or weakened.</summary>
    public IReadOnlyList<string> Warnings { get; }
    /// <summary>A readable description of what is (or would be) applied.</summary>
    public string Preview { get; }
    /// <summary>Why it failed, or null.</summary>
    public string? Error { get; }

    internal static EnforcementResult Failed(IReadOnlyList<string> warnings, string preview, string error) =>
        new(false, false, 0, warnings, preview, error);
}

/// <summary>What the backends without the network driver cannot enforce.</summary>
public static class EnforcementPolicySupport
{
    /// <summary>
    /// Why the snapshot cannot be enforced without the network driver, or null. Only a block-all
    /// default is refused: applying its explicit rules alone would leave open everything the policy
    /// means to close. Other driver-only parts become warnings of the backends.
    /// </summary>
    public static string? UnsupportedReason(PolicySnapshot snapshot) =>
        snapshot.DefaultMode == DefaultPolicyMode.BlockAll
            ? "The policy blocks all traffic no rule allows; that needs the network driver, so it was not applied."
            : null;
}

/// <summary>Applies several backends as one; when one fails, the ones already applied are undone.</summary>
public sealed class CompositeEnforcement(string name, params IEnforcementBackend[] backends) : IEnforcementBackend
{
    /// <inheritdoc />
    public string Name => name;

    /// <inheritdoc />
    public async Task<EnforcementResult> ApplyAsync(PolicySnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();
        var previews = new List<string>();
        var applied = new List<IEnforcementBackend>();
        var rules = 0;
        foreach (var backend in backends)
        {
            var result = await backend.ApplyAsync(snapshot, cancellationToken).ConfigureAwait(false);
            warnings.AddRange(result.Warnings);
            if (!result.Applied)
            {
                applied.Reverse();
                foreach (var done in applied)
                {
                    var undone = await done.UndoAsync(cancellationToken).ConfigureAwait(false);
                    if (!undone.Applied)
                    {
                        warnings.Add($"{done.Name} could not be rolled back: {undone.Error}");
                    }
                }
                return EnforcementResult.Failed(warnings, string.Join(Environment.NewLine, previews), $"{backend.Name}: {result.Error}");
            }
            applied.Add(backend);
            previews.Add(result.Preview);
            rules += result.RulesApplied;
        }
        return new EnforcementResult(true, false, rules, warnings, string.Join(Environment.NewLine, previews));
    }

    /// <inheritdoc />
    public async Task<EnforcementResult> UndoAsync(CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        foreach (var backend in backends.Reverse())
        {
            var result = await backend.UndoAsync(cancellationToken).ConfigureAwait(false);
            if (!result.Applied)
            {
                errors.Add($"{backend.Name}: {result.Error}");
            }
        }
        return new EnforcementResult(errors.Count == 0, false, 0, [], string.Empty, errors.Count == 0 ? null : string.Join(" ", errors));
    }
}
