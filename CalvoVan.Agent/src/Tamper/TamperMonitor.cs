/*
 * Watches node-identity.json and appsettings.json beside the executable by SHA-256 hash. Each
 * Check reports a missing file, or a hash that differs from the one seen on the previous Check, as
 * a critical TamperEvent. The first Check only records baselines, so it can report missing files
 * but never changes.
 */
using System.Security.Cryptography;

namespace CalvoVan.Agent.Tamper;

public sealed class TamperMonitor
{
    private readonly string _identityPath;
    private readonly string _configPath;
    private string? _identityHash;
    private string? _configHash;

    public TamperMonitor()
    {
        _identityPath = Path.Combine(AppContext.BaseDirectory, "node-identity.json");
        _configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    }

    public IReadOnlyList<TamperEvent> Check()
    {
        var events = new List<TamperEvent>();
        CheckFile(_identityPath, "identity_modified", ref _identityHash, events);
        CheckFile(_configPath, "config_modified", ref _configHash, events);
        return events;
    }

    private static void CheckFile(string path, string type, ref string? knownHash, List<TamperEvent> events)
    {
        if (!File.Exists(path))
        {
            // The known hash is left as it was, so a file that returns unchanged raises no change
            // event.
            events.Add(new TamperEvent(type, $"Expected file is missing: {path}", DateTimeOffset.UtcNow, true));
            return;
        }

        using var stream = File.OpenRead(path);
        string hash = Convert.ToHexString(SHA256.HashData(stream));
        // A null known hash means the first sighting; ToHexString yields upper case and the
        // comparison ignores case.
        if (knownHash is not null && !string.Equals(knownHash, hash, StringComparison.OrdinalIgnoreCase))
        {
            events.Add(new TamperEvent(type, $"File hash changed: {path}", DateTimeOffset.UtcNow, true));
        }

        // The baseline moves to the new hash, so each change is reported once.
        knownHash = hash;
    }
}
