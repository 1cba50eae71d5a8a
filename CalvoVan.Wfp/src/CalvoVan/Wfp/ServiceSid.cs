using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace CalvoVan.Wfp;

/// <summary>
/// Per-service SIDs. "NT SERVICE\&lt;name&gt;" is S-1-5-80 followed by the SHA-1 of the upper-cased
/// service name (UTF-16LE), read as five little-endian 32-bit values - the same on every computer.
/// </summary>
public static class ServiceSid
{
    /// <summary>A service name has 1 to 256 characters and no slash or backslash.</summary>
    public static bool IsValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 256 && name.IndexOfAny(['/', '\\']) < 0;

    /// <summary>
    /// The security descriptor, in SDDL, for an <c>FWPM_CONDITION_ALE_USER_ID</c> condition that matches
    /// the service's SID: its DACL grants FWP_ACTRL_MATCH_FILTER ("CC") to NT SERVICE\&lt;name&gt;.
    /// </summary>
    public static string Sddl(string serviceName) => $"D:(A;;CC;;;{Sid(serviceName)})";

    private static string Sid(string serviceName)
    {
        byte[] hash = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
        var sid = new StringBuilder("S-1-5-80");
        for (int i = 0; i < hash.Length; i += 4)
        {
            sid.Append('-').Append(BinaryPrimitives.ReadUInt32LittleEndian(hash.AsSpan(i)));
        }
        return sid.ToString();
    }
}
