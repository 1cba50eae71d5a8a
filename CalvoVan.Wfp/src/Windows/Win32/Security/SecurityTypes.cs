namespace Windows.Win32.Security;

/// <summary>A security identifier; <see cref="SubAuthority"/> is the first of <see cref="SubAuthorityCount"/> values.</summary>
internal struct SID
{
    internal byte Revision;
    internal byte SubAuthorityCount;
    internal SID_IDENTIFIER_AUTHORITY IdentifierAuthority;
    internal uint SubAuthority;
}

/// <summary>A handle to the service control manager or to a service.</summary>
internal readonly struct SC_HANDLE
{
    internal readonly nint Value;

    internal SC_HANDLE(nint value) => Value = value;
}
