using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Security;

// fwptypes.h: the data values, ranges and enumerations every WFP object uses.
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

/// <summary>The type held by an <see cref="FWP_VALUE0"/> or <see cref="FWP_CONDITION_VALUE0"/>.</summary>
internal enum FWP_DATA_TYPE : int
{
    FWP_EMPTY = 0,
    FWP_UINT8 = 1,
    FWP_UINT16 = 2,
    FWP_UINT32 = 3,
    FWP_UINT64 = 4,
    FWP_INT8 = 5,
    FWP_INT16 = 6,
    FWP_INT32 = 7,
    FWP_INT64 = 8,
    FWP_FLOAT = 9,
    FWP_DOUBLE = 10,
    FWP_BYTE_ARRAY16_TYPE = 11,
    FWP_BYTE_BLOB_TYPE = 12,
    FWP_SID = 13,
    FWP_SECURITY_DESCRIPTOR_TYPE = 14,
    FWP_TOKEN_INFORMATION_TYPE = 15,
    FWP_TOKEN_ACCESS_INFORMATION_TYPE = 16,
    FWP_UNICODE_STRING_TYPE = 17,
    FWP_BYTE_ARRAY6_TYPE = 18,
    FWP_SINGLE_DATA_TYPE_MAX = 255,
    FWP_V4_ADDR_MASK = 256,
    FWP_V6_ADDR_MASK = 257,
    FWP_RANGE_TYPE = 258,
    FWP_DATA_TYPE_MAX = 259,
}

/// <summary>How a filter condition compares its value.</summary>
internal enum FWP_MATCH_TYPE : int
{
    FWP_MATCH_EQUAL = 0,
    FWP_MATCH_GREATER = 1,
    FWP_MATCH_LESS = 2,
    FWP_MATCH_GREATER_OR_EQUAL = 3,
    FWP_MATCH_LESS_OR_EQUAL = 4,
    FWP_MATCH_RANGE = 5,
    FWP_MATCH_FLAGS_ALL_SET = 6,
    FWP_MATCH_FLAGS_ANY_SET = 7,
    FWP_MATCH_FLAGS_NONE_SET = 8,
    FWP_MATCH_EQUAL_CASE_INSENSITIVE = 9,
    FWP_MATCH_NOT_EQUAL = 10,
    FWP_MATCH_PREFIX = 11,
    FWP_MATCH_NOT_PREFIX = 12,
    FWP_MATCH_TYPE_MAX = 13,
}

/// <summary>What a filter does when all its conditions match.</summary>
internal enum FWP_ACTION_TYPE : uint
{
    FWP_ACTION_BLOCK = 0x00001001,
    FWP_ACTION_PERMIT = 0x00001002,
    FWP_ACTION_CALLOUT_TERMINATING = 0x00005003,
    FWP_ACTION_CALLOUT_INSPECTION = 0x00006004,
    FWP_ACTION_CALLOUT_UNKNOWN = 0x00004005,
    FWP_ACTION_CONTINUE = 0x00002006,
    FWP_ACTION_NONE = 0x00000007,
    FWP_ACTION_NONE_NO_MATCH = 0x00000008,
}

/// <summary>How the conditions of a filter enumeration template are read.</summary>
internal enum FWP_FILTER_ENUM_TYPE : int
{
    FWP_FILTER_ENUM_FULLY_CONTAINED = 0,
    FWP_FILTER_ENUM_OVERLAPPING = 1,
    FWP_FILTER_ENUM_TYPE_MAX = 2,
}

/// <summary>The IP version of an event or layer.</summary>
internal enum FWP_IP_VERSION : int
{
    FWP_IP_VERSION_V4 = 0,
    FWP_IP_VERSION_V6 = 1,
    FWP_IP_VERSION_NONE = 2,
    FWP_IP_VERSION_MAX = 3,
}

/// <summary>An address family.</summary>
internal enum FWP_AF : int
{
    FWP_AF_INET = 0,
    FWP_AF_INET6 = 1,
    FWP_AF_ETHER = 2,
    FWP_AF_NONE = 3,
}

/// <summary>Exactly six bytes (a MAC address).</summary>
internal struct FWP_BYTE_ARRAY6
{
    internal __byte_6 byteArray6;
}

/// <summary>Exactly sixteen bytes (an IPv6 address, network order).</summary>
internal struct FWP_BYTE_ARRAY16
{
    internal __byte_16 byteArray16;
}

/// <summary>A counted array of bytes.</summary>
internal unsafe struct FWP_BYTE_BLOB
{
    internal uint size;
    internal byte* data;
}

/// <summary>An IPv4 address and mask, host order.</summary>
internal struct FWP_V4_ADDR_AND_MASK
{
    internal uint addr;
    internal uint mask;
}

/// <summary>An IPv6 address and prefix length.</summary>
internal struct FWP_V6_ADDR_AND_MASK
{
    internal __byte_16 addr;
    internal byte prefixLength;
}

/// <summary>The SIDs used for user-mode classification.</summary>
internal unsafe struct FWP_TOKEN_INFORMATION
{
    internal uint sidCount;
    internal SID_AND_ATTRIBUTES* sids;
    internal uint restrictedSidCount;
    internal SID_AND_ATTRIBUTES* restrictedSids;
}

/// <summary>A tagged data value.</summary>
internal struct FWP_VALUE0
{
    /// <summary>The value, selected by <see cref="type"/>.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct _Anonymous_e__Union
    {
        [FieldOffset(0)] internal byte uint8;
        [FieldOffset(0)] internal ushort uint16;
        [FieldOffset(0)] internal uint uint32;
        [FieldOffset(0)] internal ulong* uint64;
        [FieldOffset(0)] internal sbyte int8;
        [FieldOffset(0)] internal short int16;
        [FieldOffset(0)] internal int int32;
        [FieldOffset(0)] internal long* int64;
        [FieldOffset(0)] internal float float32;
        [FieldOffset(0)] internal double* double64;
        [FieldOffset(0)] internal FWP_BYTE_ARRAY16* byteArray16;
        [FieldOffset(0)] internal FWP_BYTE_BLOB* byteBlob;
        [FieldOffset(0)] internal SID* sid;
        [FieldOffset(0)] internal FWP_BYTE_BLOB* sd;
        [FieldOffset(0)] internal FWP_TOKEN_INFORMATION* tokenInformation;
        [FieldOffset(0)] internal FWP_BYTE_BLOB* tokenAccessInformation;
        [FieldOffset(0)] internal PWSTR unicodeString;
        [FieldOffset(0)] internal FWP_BYTE_ARRAY6* byteArray6;
    }

    internal FWP_DATA_TYPE type;
    internal _Anonymous_e__Union Anonymous;
}

/// <summary>A tagged value a filter condition compares against.</summary>
internal struct FWP_CONDITION_VALUE0
{
    /// <summary>The value, selected by <see cref="type"/>.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct _Anonymous_e__Union
    {
        [FieldOffset(0)] internal byte uint8;
        [FieldOffset(0)] internal ushort uint16;
        [FieldOffset(0)] internal uint uint32;
        [FieldOffset(0)] internal ulong* uint64;
        [FieldOffset(0)] internal sbyte int8;
        [FieldOffset(0)] internal short int16;
        [FieldOffset(0)] internal int int32;
        [FieldOffset(0)] internal long* int64;
        [FieldOffset(0)] internal float float32;
        [FieldOffset(0)] internal double* double64;
        [FieldOffset(0)] internal FWP_BYTE_ARRAY16* byteArray16;
        [FieldOffset(0)] internal FWP_BYTE_BLOB* byteBlob;
        [FieldOffset(0)] internal SID* sid;
        [FieldOffset(0)] internal FWP_BYTE_BLOB* sd;
        [FieldOffset(0)] internal FWP_TOKEN_INFORMATION* tokenInformation;
        [FieldOffset(0)] internal FWP_BYTE_BLOB* tokenAccessInformation;
        [FieldOffset(0)] internal PWSTR unicodeString;
        [FieldOffset(0)] internal FWP_BYTE_ARRAY6* byteArray6;
        [FieldOffset(0)] internal FWP_V4_ADDR_AND_MASK* v4AddrMask;
        [FieldOffset(0)] internal FWP_V6_ADDR_AND_MASK* v6AddrMask;
        [FieldOffset(0)] internal FWP_RANGE0* rangeValue;
    }

    internal FWP_DATA_TYPE type;
    internal _Anonymous_e__Union Anonymous;
}

/// <summary>An inclusive range of two values of one type.</summary>
internal struct FWP_RANGE0
{
    internal FWP_VALUE0 valueLow;
    internal FWP_VALUE0 valueHigh;
}
