using System.Runtime.CompilerServices;

namespace Windows.Win32;

/// <summary>Six bytes inline.</summary>
[InlineArray(6)]
internal struct __byte_6
{
    private byte _element0;
}

/// <summary>Sixteen bytes inline.</summary>
[InlineArray(16)]
internal struct __byte_16
{
    private byte _element0;
}

/// <summary>MAX_PATH (260) UTF-16 characters inline.</summary>
[InlineArray(260)]
internal struct __char_260
{
    private char _element0;
}
