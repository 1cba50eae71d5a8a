/*
 * Holds result records for WFP filter work and an arena that hands out zeroed native blocks,
 * recording each so one Dispose frees them all.
 */
using System.Runtime.InteropServices;

namespace CalvoVan.Wfp;

public sealed record WfpFilterInfo(
    ulong Id,
    string Name,
    Guid LayerKey,
    bool IsBlock,
    bool IsPersistent,
    ulong Weight);

public sealed record WfpApplyResult(
    int FiltersAdded,
    IReadOnlyList<string> Skipped);

/// <summary>Zero-init heap arena for WFP structs (handles internal-pointer fields).</summary>
internal sealed class NativeArena : IDisposable
{
    private readonly List<nint> _blocks = new();

    public unsafe T* Alloc<T>(int count = 1) where T : unmanaged
    {
        // A count below one still allocates one element, so Alloc<char>(0) returns one zeroed
        // char.
        void* p = NativeMemory.AllocZeroed((nuint)(sizeof(T) * Math.Max(1, count)));
        _blocks.Add((nint)p);
        return (T*)p;
    }

    public unsafe char* String(string value)
    {
        // The extra char stays zero and ends the string.
        char* p = Alloc<char>(value.Length + 1);
        value.AsSpan().CopyTo(new Span<char>(p, value.Length));
        return p;
    }

    public unsafe void Dispose()
    {
        foreach (nint p in _blocks)
        {
            NativeMemory.Free((void*)p);
        }
        // Clearing keeps a second Dispose from freeing the same blocks again.
        _blocks.Clear();
    }
}
