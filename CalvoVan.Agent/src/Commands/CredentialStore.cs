using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalvoVan.Agent.Commands;

/// <summary>
/// The agent's operational credential, rotatable from the endpoint command
/// surface without editing the configuration file, stored as JSON:
///
///   { "Current": "&lt;base64 of the key, DPAPI-protected&gt;",
///     "Previous": "&lt;the old key, also protected&gt;", "RotatedAtUtc": … }
///
/// Rotation keeps Previous so the transition is rollback-capable rather
/// than a brick: if the control channel later fails to confirm, the
/// operator rolls back to the old key with the same command vocabulary.
/// Under DPAPI machine scope the stored keys are bound to this machine.
/// </summary>
public sealed class CredentialStore
{
    // Entropy constant alongside DPAPI's machine binding: a decryption
    // attempt without this exact value fails, so a copied file is not, by
    // itself, a usable key.
    private static readonly byte[] Entropy = "CalvoVan.Agent.Credentials.v1"u8.ToArray();

    public const int MinLength = 16;
    public const int MaxLength = 256;

    private readonly string _path;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    public CredentialStore(string path, Func<byte[], byte[]>? protect = null, Func<byte[], byte[]>? unprotect = null)
    {
        _path = path;
        _protect = protect ?? (data => ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine));
        _unprotect = unprotect ?? (data => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine));
    }

    /// <summary>When the credential was last rotated, in API time; null when
    /// the agent has never rotated (it is using its configured key).</summary>
    public DateTimeOffset? RotatedAtUtc => Load().RotatedAtUtc;

    /// <summary>The operational key now: the stored credential when a
    /// rotation happened, otherwise the configured one.</summary>
    public string? Current(string? configured) => Open(Load().Current) ?? configured;

    /// <summary>The key shape rules: 16–256 characters, no whitespace or
    /// control characters.</summary>
    public static bool IsAcceptable(string? key) =>
        key is { Length: >= MinLength and <= MaxLength } && key.All(c => c > ' ' && c < '\x7F');

    /// <summary>Activates the new key and keeps the replaced one for rollback
    /// (the stored current key, else — for the first ever rotation — the
    /// configured key the agent was running on). Returns false when the new
    /// key fails the shape rules.</summary>
    public bool Rotate(string? newKey, string? configured, DateTimeOffset now)
    {
        if (!IsAcceptable(newKey)) return false;
        var stored = Load();
        var replaced = Open(stored.Current) ?? configured;
        Save(new Stored(Seal(newKey!), replaced is null ? null : Seal(replaced), now));
        return true;
    }

    /// <summary>Reactivates the key a rotation replaced; false when there is
    /// nothing to roll back to (no rotation has happened on this host).</summary>
    public bool Rollback(DateTimeOffset now)
    {
        var stored = Load();
        if (stored.Previous is null) return false;
        Save(new Stored(stored.Previous, null, now));
        return true;
    }

    private string Seal(string key) => Convert.ToBase64String(_protect(System.Text.Encoding.UTF8.GetBytes(key)));

    // null when the blob cannot be decrypted under this machine/entropy
    // (copied file, hardware change) — the caller falls back to configured.
    private string? Open(string? sealedKey)
    {
        if (sealedKey is null) return null;
        try { return System.Text.Encoding.UTF8.GetString(_unprotect(Convert.FromBase64String(sealedKey))); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    private Stored Load()
    {
        try
        {
            return !File.Exists(_path)
                ? new Stored(null, null, null)
                : JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path)) ?? new Stored(null, null, null);
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return new Stored(null, null, null); }
    }

    private void Save(Stored stored)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(stored));
        File.Move(temp, _path, overwrite: true);
    }

    private sealed record Stored(string? Current, string? Previous, DateTimeOffset? RotatedAtUtc);
}
