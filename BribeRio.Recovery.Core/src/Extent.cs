namespace BribeRio.Recovery.Core;

/// <summary>
/// A run of bytes on the source, in absolute offsets. A negative offset marks a sparse run
/// (NtfsVolume stores them at -1): it has a length but no place on the disk.
/// </summary>
public readonly record struct Extent(long Offset, long Length)
{
    public long End => Offset + Length;
    public bool IsSparse => Offset < 0;
}
