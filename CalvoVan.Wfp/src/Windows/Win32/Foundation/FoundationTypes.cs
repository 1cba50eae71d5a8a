namespace Windows.Win32.Foundation;

/// <summary>A pointer to a null-terminated UTF-16 string (LPWSTR).</summary>
internal readonly unsafe struct PWSTR
{
    internal readonly char* Value;

    internal PWSTR(char* value) => Value = value;

    /// <summary>The string pointed to, or null for a null pointer.</summary>
    public override string? ToString() => Value is null ? null : new string(Value);
}

/// <summary>The Win32 32-bit boolean.</summary>
internal readonly struct BOOL
{
    private readonly int _value;

    internal BOOL(bool value) => _value = value ? 1 : 0;

    public static implicit operator bool(BOOL value) => value._value != 0;

    public static implicit operator BOOL(bool value) => new(value);
}

/// <summary>A generic kernel object handle.</summary>
internal readonly struct HANDLE
{
    internal readonly nint Value;

    internal HANDLE(nint value) => Value = value;
}

/// <summary>A local memory handle, as LocalAlloc returns and LocalFree takes.</summary>
internal readonly unsafe struct HLOCAL
{
    internal readonly void* Value;

    internal HLOCAL(void* value) => Value = value;
}

/// <summary>A pointer to a SID.</summary>
internal readonly unsafe struct PSID
{
    internal readonly void* Value;

    internal PSID(void* value) => Value = value;
}

/// <summary>A pointer to a SECURITY_DESCRIPTOR.</summary>
internal readonly unsafe struct PSECURITY_DESCRIPTOR
{
    internal readonly void* Value;

    internal PSECURITY_DESCRIPTOR(void* value) => Value = value;
}

/// <summary>A 64-bit count of 100-nanosecond intervals since 1601-01-01 (UTC).</summary>
internal struct FILETIME
{
    internal uint dwLowDateTime;
    internal uint dwHighDateTime;
}
