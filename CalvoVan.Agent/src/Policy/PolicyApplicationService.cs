/*
 * Keeps one policy in memory and a JSON copy on disk, and evaluates flows against it. LoadAsync
 * restores the disk copy, for example at startup; ApplyAsync writes a new policy to the file
 * before making it active; Evaluate hands the active policy to a PolicyEvaluator, or allows
 * everything when none is held.
 */
using System.Text.Json;
using CalvoVan.Core.Models;
using CalvoVan.Security.Policies;

namespace CalvoVan.Agent.Policy;

public sealed class PolicyApplicationService
{
    private readonly string _path;
    private CalvoVan.Core.Models.Policy? _activePolicy;
    private readonly PolicyEvaluator _evaluator = new();

    public PolicyApplicationService()
    {
        // DoNotVerify returns the folder path even if it does not exist yet; the CreateDirectory
        // call below creates it.
        string directory =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "CalvoVan",
                "Agent");

        Directory.CreateDirectory(directory);

        _path = Path.Combine(directory, "active-policy.json");
    }

    public CalvoVan.Core.Models.Policy? ActivePolicy => _activePolicy;

    public async Task LoadAsync(
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path))
        {
            return;
        }

        try
        {
            await using FileStream stream = File.OpenRead(_path);

            // A file holding the JSON literal null deserializes to null, leaving no active policy.
            _activePolicy =
                await JsonSerializer.DeserializeAsync<CalvoVan.Core.Models.Policy>(
                    stream,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any failure, including unreadable JSON, an I/O error or cancellation, clears the
            // policy instead of throwing.
            _activePolicy = null;
        }
    }

    public async Task ApplyAsync(
        CalvoVan.Core.Models.Policy policy,
        CancellationToken cancellationToken = default)
    {
        // Serializing into a side file and then moving it over the real one means a failure part
        // way leaves the previous file intact.
        string temporary = _path + ".tmp";

        await using (FileStream stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(
                    stream,
                    policy,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporary, _path, overwrite: true);

        // The in-memory policy changes only after the file move succeeded, so memory never runs
        // ahead of disk.
        _activePolicy = policy;
    }

    public PolicyEvaluationResult Evaluate(
        Flow flow,
        DateTimeOffset? nowUtc = null)
    {
        if (_activePolicy is not null)
        {
            return
                _evaluator.Evaluate(
                    _activePolicy,
                    flow,
                    nowUtc ?? DateTimeOffset.UtcNow);
        }

        // With no policy the flow is unmatched and allowed, with nothing blocked, limited or
        // alerted.
        return
            new PolicyEvaluationResult(
                Matched: false,
                Action: CalvoVan.Core.Enums.PolicyAction.Allow,
                Reason: "No active policy.",
                WouldBlock: false,
                WouldLimit: false,
                WouldAlert: false);
    }
}
