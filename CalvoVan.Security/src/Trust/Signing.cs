using System;
using System.Security.Cryptography;
using System.Text;

namespace CalvoVan.Security.Trust;

/// <summary>ECDSA signing over the NIST P-256 curve, in the same PEM formats openssl produces.</summary>
public static class Signing
{
    /// <summary>Generate a new signing key pair.</summary>
    public static (string PrivatePem, string PublicPem) GenerateKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    public static string Sign(ReadOnlySpan<byte> data, string privatePem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privatePem.AsSpan());
        return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256));
    }

    public static bool Verify(ReadOnlySpan<byte> data, string signatureBase64, string publicPem)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicPem))
            return false;

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicPem.AsSpan());
            return key.VerifyData(data, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        // A signature that does not match, a wrong key, or text that is not base64 all mean "no",
        // never "unknown": the caller must be able to trust a true result.
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The bytes an update is signed over: a fixed prefix, the version and the file's SHA-256
    /// checksum in lower case, one per line.
    /// </summary>
    public static byte[] UpdateStatement(string version, string sha256Hex)
        => Encoding.UTF8.GetBytes("calvovan-update\n" + version.Trim() + "\n" + sha256Hex.Trim().ToLowerInvariant());
}
