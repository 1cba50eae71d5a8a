// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), used by the agent's build off Windows.
// Same API; the data is sealed with AES-GCM under a key derived (HKDF-SHA256) from this machine's
// /etc/machine-id, the scope (the user's name for CurrentUser) and the caller's entropy, so a blob
// opens only on the same machine, in the same scope, with the same entropy.
namespace System.Security.Cryptography;

/// <summary>Whose secret protects the data.</summary>
public enum DataProtectionScope
{
    /// <summary>Bound to the current user on this machine.</summary>
    CurrentUser = 0,

    /// <summary>Bound to this machine.</summary>
    LocalMachine = 1,
}

/// <summary>Protects and unprotects data bound to this machine (and user), like DPAPI.</summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Encrypts <paramref name="userData"/>; only <see cref="Unprotect"/> on this machine, in the same scope and with the same entropy, opens it.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return blob;
    }

    /// <summary>Decrypts a blob made by <see cref="Protect"/>.</summary>
    /// <exception cref="CryptographicException">The blob is damaged, or was made on another machine, in another scope or with other entropy.</exception>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not a protected blob.");
        var data = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), data);
        return data;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        var machine = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.FirstOrDefault(File.Exists)
            ?? throw new CryptographicException("This machine has no machine-id to bind the data to.");
        var secret = File.ReadAllText(machine).Trim() + (scope == DataProtectionScope.CurrentUser ? "/" + Environment.UserName : string.Empty);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Text.Encoding.UTF8.GetBytes(secret), 32, entropy ?? [], "DPAPI stand-in"u8.ToArray());
    }
}
