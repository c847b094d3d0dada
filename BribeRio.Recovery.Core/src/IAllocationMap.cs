namespace BribeRio.Recovery.Core;

/// <summary>
/// Which parts of a volume the file system still considers allocated.
/// </summary>
public interface IAllocationMap
{
    /// <summary>Bytes of [offset, offset+length) that are allocated, capped at
    /// <paramref name="length"/>.</summary>
    long CountAllocatedBytes(long absoluteOffset, long length);

    /// <summary>True when the volume allocates the byte at
    /// <paramref name="absoluteOffset"/>.</summary>
    bool IsAllocated(long absoluteOffset);

    /// <summary>Absolute free extents.</summary>
    IEnumerable<Extent> FreeExtents();
}
