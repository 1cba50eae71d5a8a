/*
 * Holds user, domain and password as pointers to 16-bit character buffers, each with its own
 * length field.
 */
namespace Windows.Win32.System.Rpc;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
internal struct SEC_WINNT_AUTH_IDENTITY_W
{
    internal unsafe ushort* User;
    internal uint UserLength;
    internal unsafe ushort* Domain;
    internal uint DomainLength;
    internal unsafe ushort* Password;
    internal uint PasswordLength;
    /// <summary>
    /// Tells how the three strings are encoded.
    /// </summary>
    internal SEC_WINNT_AUTH_IDENTITY Flags;
}
