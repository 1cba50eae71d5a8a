namespace CalvoVan.Agent.Commands;

/// <summary>
/// Semicolon-separated key=value arguments, the v1 shape in the endpoint
/// contract: "seconds=120;megabytes=25;selected_pcap_mode=headers-only".
/// Matching is case-insensitive; unknown keys are the caller's problem to
/// ignore or reject — this only parses.
/// </summary>
public sealed class CommandArgs
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public static CommandArgs Parse(string? text)
    {
        var result = new CommandArgs();
        foreach (var pair in (text ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals <= 0) continue;
            result._values[pair[..equals].Trim()] = pair[(equals + 1)..].Trim();
        }

        return result;
    }

    public string? Get(string key) => _values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

    public int GetInt(string key, int defaultValue, int min, int max)
    {
        var raw = Get(key);
        if (raw is null) return defaultValue;
        if (!int.TryParse(raw, out var value) || value < min || value > max)
            throw new ArgumentException($"'{key}' must be a number from {min} to {max}.");
        return value;
    }
}
