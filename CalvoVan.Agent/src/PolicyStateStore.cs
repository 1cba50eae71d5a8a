/*
 * Keeps one policy state as JSON in a per-user local application data folder. LoadAsync
 * deserializes the file. When the file is missing, unreadable or deserializes to null, it builds a
 * default state, writes it through SaveAsync and returns it. SaveAsync writes to a sibling
 * temporary file first and then moves it onto the real path.
 */
using System.IO;
using System.Text.Json;

namespace CalvoVan.Agent;

public sealed class PolicyStateStore
{
    private readonly string _path;

    public PolicyStateStore()
    {
        // DoNotVerify returns the path even if the folder is absent; CreateDirectory below creates
        // it.
        var stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CalvoVan", "Agent");
        Directory.CreateDirectory(stateRoot);
        _path = Path.Combine(stateRoot, "policy.json");
    }

    public async Task<AgentPolicyState> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_path))
        {
            try
            {
                await using var stream = File.OpenRead(_path);
                var state = await JsonSerializer.DeserializeAsync<AgentPolicyState>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (state is not null)
                {
                    return state;
                }
            }
            catch (Exception)
            {
                // Fall back to a default state if the file is unreadable.
            }
        }

        var fallback = new AgentPolicyState("local-default", string.Empty, DateTimeOffset.UtcNow);
        await SaveAsync(fallback, cancellationToken).ConfigureAwait(false);
        return fallback;
    }

    public async Task SaveAsync(AgentPolicyState state, CancellationToken cancellationToken = default)
    {
        var temporaryPath = _path + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, state, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // If serialization throws, policy.json is left untouched, because only a finished
        // temporary file replaces it.
        File.Move(temporaryPath, _path, overwrite: true);
    }
}
