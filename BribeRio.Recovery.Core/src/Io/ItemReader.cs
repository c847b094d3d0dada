using BribeRio.Recovery.Core.Content;

namespace BribeRio.Recovery.Core.Io;

/// <summary>
/// The bytes of one recovered item: file positions are mapped through its extents onto the
/// source. Sparse extents read as zeros, resident data is served from the item itself, and
/// bytes past a smaller, nonzero ValidLength read as zeros. With a <see cref="TolerantReader"/>
/// unreadable sectors read as zeros too; without one, read errors are thrown.
/// NTFS-compressed items read decompressed, one compression unit at a time: a unit whose
/// clusters are all on the disk is stored as is, one that ends in a sparse run holds LZNT1
/// data, an all-sparse one is zeros.
/// </summary>
public sealed class ItemReader : IRandomReader
{
    private readonly IBlockSource _source;
    private readonly RecoveredItem _item;
    private readonly TolerantReader? _reader;
    private byte[]? _unit;
    private long _unitIndex = -1;

    public ItemReader(IBlockSource source, RecoveredItem item, TolerantReader? reader)
    {
        _source = source;
        _item = item;
        _reader = reader;
    }

    public long? Length => _item.Size;

    public int ReadAt(long pos, Span<byte> buffer)
    {
        if (pos < 0 || pos >= _item.Size) return 0;
        var dst = buffer[..(int)Math.Min(buffer.Length, _item.Size - pos)];
        int done;
        if (_item.ResidentData is { } data)
        {
            done = (int)Math.Clamp(data.Length - pos, 0, dst.Length);
            data.AsSpan((int)pos, done).CopyTo(dst);
        }
        else if ((_item.Flags & ItemFlags.Compressed) != 0 && _item.CompressionUnitBytes > 0)
        {
            done = ReadCompressed(pos, dst);
        }
        else
        {
            done = ReadExtents(pos, dst);
        }
        long valid = _item.ValidLength;
        if (valid > 0 && valid < _item.Size && pos + done > valid)
            dst[(int)Math.Max(0, valid - pos)..done].Clear();
        return done;
    }

    private int ReadExtents(long pos, Span<byte> dst)
    {
        int done = 0;
        long start = 0;
        foreach (var e in _item.Extents)
        {
            if (done == dst.Length) break;
            long at = pos + done;
            if (at >= start + e.Length) { start += e.Length; continue; }
            long inside = at - start;
            int n = (int)Math.Min(dst.Length - done, e.Length - inside);
            var part = dst.Slice(done, n);
            if (e.IsSparse)
            {
                part.Clear();
            }
            else
            {
                int got = ReadSource(e.Offset + inside, part);
                // The source ends inside this extent: the item ends there too.
                if (got < n) return done + got;
            }
            done += n;
            start += e.Length;
        }
        return done;
    }

    private int ReadCompressed(long pos, Span<byte> dst)
    {
        int size = _item.CompressionUnitBytes;
        for (int done = 0; done < dst.Length;)
        {
            long u = (pos + done) / size;
            int inside = (int)(pos + done - u * size);
            int n = Math.Min(dst.Length - done, size - inside);
            Unit(u).AsSpan(inside, n).CopyTo(dst[done..]);
            done += n;
        }
        return dst.Length;
    }

    /// <summary>The plain bytes of compression unit <paramref name="u"/>; the last one is kept,
    /// so reading a unit piece by piece decodes it once.</summary>
    private byte[] Unit(long u)
    {
        int size = _item.CompressionUnitBytes;
        if (_unitIndex == u) return _unit!;
        var unit = _unit ??= new byte[size];
        Array.Clear(unit);
        long start = u * size, at = 0, real = 0;
        // The unit's bytes that lie on the disk; in a compressed unit they come before its
        // sparse tail.
        foreach (var e in _item.Extents)
        {
            long from = Math.Max(at, start), to = Math.Min(at + e.Length, start + size);
            if (from < to && !e.IsSparse) real += to - from;
            at += e.Length;
        }
        if (real == size)
        {
            ReadExtents(start, unit);
        }
        else if (real > 0)
        {
            var packed = new byte[real];
            ReadExtents(start, packed);
            Lznt1.Decompress(packed, unit);
        }
        _unitIndex = u;
        return unit;
    }

    private int ReadSource(long offset, Span<byte> buffer)
        => _reader?.Read(offset, buffer) ?? TolerantReader.ReadFully(_source, offset, buffer);
}
