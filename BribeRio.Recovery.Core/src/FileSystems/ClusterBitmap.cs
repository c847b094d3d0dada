using System.Numerics;
using System.Runtime.InteropServices;

namespace BribeRio.Recovery.Core.FileSystems;

/// <summary>
/// One bit per cluster of a volume's cluster heap, set when the file system allocates the
/// cluster. Bit i stands for the cluster at <c>absoluteBase + i * clusterSize</c>. Bytes
/// outside the heap (boot sector, FAT, a tail shorter than a cluster) belong to the file
/// system itself and count as allocated.
/// </summary>
public sealed class ClusterBitmap : IAllocationMap
{
    private readonly long _base;
    private readonly long _clusterSize;
    private readonly long _count;
    private readonly ulong[] _bits;

    public ClusterBitmap(long absoluteBase, long clusterSize, long clusterCount)
    {
        _base = absoluteBase;
        _clusterSize = clusterSize;
        _count = Math.Max(0, clusterCount);
        _bits = new ulong[(_count + 63) / 64];
    }

    private long HeapEnd => _base + _count * _clusterSize;

    public void Set(long cluster) => _bits[cluster >> 6] |= 1UL << (int)(cluster & 63);

    public bool Get(long cluster) => (_bits[cluster >> 6] & (1UL << (int)(cluster & 63))) != 0;

    /// <summary>Loads an on-disk bitmap: bit 0 of byte 0 is cluster 0.</summary>
    public void LoadBytes(ReadOnlySpan<byte> bytes)
    {
        var dst = MemoryMarshal.AsBytes(_bits.AsSpan());
        bytes[..Math.Min(bytes.Length, dst.Length)].CopyTo(dst);
        // Bits past the last cluster are padding and must not count.
        if (_count % 64 != 0) _bits[^1] &= (1UL << (int)(_count % 64)) - 1;
    }

    /// <summary>Allocated clusters in [first, first+count); clusters past the heap count as
    /// allocated.</summary>
    public long CountAllocatedClusters(long first, long count)
    {
        if (count <= 0) return 0;
        long from = Math.Max(0, first), to = Math.Min(_count, first + count);
        long n = count - Math.Max(0, to - from);
        while (from < to)
        {
            int bit = (int)(from & 63);
            int take = (int)Math.Min(64 - bit, to - from);
            ulong mask = take == 64 ? ulong.MaxValue : ((1UL << take) - 1) << bit;
            n += BitOperations.PopCount(_bits[from >> 6] & mask);
            from += take;
        }
        return n;
    }

    public long CountAllocatedBytes(long absoluteOffset, long length)
    {
        if (length <= 0) return 0;
        long s = Math.Max(absoluteOffset, _base), e = Math.Min(absoluteOffset + length, HeapEnd);
        if (e <= s) return length;
        long bytes = length - (e - s);
        long c0 = (s - _base) / _clusterSize, c1 = (e - 1 - _base) / _clusterSize;
        if (c0 == c1) return bytes + (Get(c0) ? e - s : 0);
        // Partial first and last clusters count by the bytes of the range inside them.
        if (Get(c0)) bytes += _base + (c0 + 1) * _clusterSize - s;
        if (Get(c1)) bytes += e - (_base + c1 * _clusterSize);
        return bytes + CountAllocatedClusters(c0 + 1, c1 - c0 - 1) * _clusterSize;
    }

    public bool IsAllocated(long absoluteOffset)
        => absoluteOffset < _base || absoluteOffset >= HeapEnd || Get((absoluteOffset - _base) / _clusterSize);

    public IEnumerable<Extent> FreeExtents()
    {
        long c = 0;
        while (c < _count)
        {
            // Whole words that are all allocated, or all free, are stepped over at once.
            if (Get(c)) { c += (c & 63) == 0 && _bits[c >> 6] == ulong.MaxValue ? 64 : 1; continue; }
            long start = c;
            while (c < _count && !Get(c)) c += (c & 63) == 0 && _bits[c >> 6] == 0 ? 64 : 1;
            c = Math.Min(c, _count);
            yield return new Extent(_base + start * _clusterSize, (c - start) * _clusterSize);
        }
    }
}
