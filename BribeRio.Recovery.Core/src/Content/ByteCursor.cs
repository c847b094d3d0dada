using System.Buffers.Binary;

namespace BribeRio.Recovery.Core.Content;

/// <summary>
/// Random-access byte reads backed by a single read buffer — one device read
/// per buffer fill instead of one per byte.
/// </summary>
internal sealed class ByteCursor
{
    private readonly IRandomReader _reader;
    private readonly byte[] _buf;
    private int _bufLen;
    /// <summary>
    /// Start −1 with length 0 leaves no position inside the buffer, so the first At always fills.
    /// </summary>
    private long _bufStart = -1;

    public ByteCursor(IRandomReader reader, int bufferSize = 256 * 1024)
    { _reader = reader; _buf = new byte[bufferSize]; }

    public IRandomReader Reader => _reader;

    /// <summary>
    /// Returns the byte as 0–255, or −1 when the position is negative or past readable data.
    /// Callers can tell "no data" apart from a zero byte.
    /// </summary>
    public int At(long pos)
    {
        if (pos < 0) return -1;
        if (pos < _bufStart || pos >= _bufStart + _bufLen)
            { if (!Fill(pos)) return -1; }
        return _buf[pos - _bufStart];
    }

    private bool Fill(long pos)
    {
        _bufStart = pos;
        _bufLen = _reader.ReadAt(pos, _buf);
        // ReadAt may hand back bytes past the declared length. Clamping hides them, and Max(0, …)
        // keeps a position beyond the end at zero rather than negative.
        if (_reader.Length is { } len)
            _bufLen = (int)Math.Min(_bufLen, Math.Max(0, len - pos));
        return _bufLen > 0;
    }

    public int Read(long pos, Span<byte> dst)
    {
        int done = 0;
        while (done < dst.Length)
        {
            if (At(pos + done) < 0) break;
            // At has just made pos + done lie inside the buffer, so take stops at the buffer end.
            // Example: a 256 KiB buffer at 0 and 8 bytes wanted at 262140 gives take 4, then a
            // refill at 262144 supplies the other 4.
            int take = (int)Math.Min(dst.Length - done, _bufStart + _bufLen - (pos + done));
            _buf.AsSpan((int)(pos + done - _bufStart), take).CopyTo(dst[done..]);
            done += take;
        }
        return done;
    }

    /// <summary>
    /// 16-bit values are 0–65535, so −1 cannot clash with real data. The 32-bit readers return long
    /// for the same reason.
    /// </summary>
    public int BE16(long pos)
    {
        int a = At(pos), b = At(pos + 1);
        return (a >= 0 && b >= 0) ? (a << 8 | b) : -1;
    }

    public long BE32(long pos)
    {
        Span<byte> b = stackalloc byte[4];
        return Read(pos, b) == 4 ? BinaryPrimitives.ReadUInt32BigEndian(b) : -1;
    }

    public long LE32(long pos)
    {
        Span<byte> b = stackalloc byte[4];
        return Read(pos, b) == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(b) : -1;
    }

    public int LE16(long pos)
    {
        int a = At(pos), b = At(pos + 1);
        return (a >= 0 && b >= 0) ? (b << 8 | a) : -1;
    }

    /// <summary>Offset of the first <paramref name="value"/> byte at or after
    /// <paramref name="pos"/> (searching up to <paramref name="maxPos"/>), or
    /// −1 — searches whole buffer spans, not per-byte At().</summary>
    public long IndexOf(long pos, byte value, long maxPos)
    {
        while (pos < maxPos)
        {
            if (At(pos) < 0) return -1;
            // Each step is bounded by both the buffered bytes and maxPos.
            int o = (int)(pos - _bufStart), len = (int)Math.Min(_bufLen - o, maxPos - pos);
            int i = _buf.AsSpan(o, len).IndexOf(value);
            if (i >= 0) return pos + i;
            pos += len;
        }
        return -1;
    }

    /// <summary>Offset of the first occurrence of <paramref name="pattern"/> at
    /// or after <paramref name="pos"/> (searching up to <paramref name="maxPos"/>),
    /// or −1.</summary>
    public long IndexOf(long pos, ReadOnlySpan<byte> pattern, long maxPos)
    {
        while (pos < maxPos)
        {
            // Only the first byte has to lie before maxPos. The remaining bytes are checked
            // through At, which may refill past a buffer edge.
            var first = IndexOf(pos, pattern[0], maxPos);
            if (first < 0) return -1;
            bool match = true;
            for (int i = 1; i < pattern.Length; i++)
                if (At(first + i) != pattern[i]) { match = false; break; }
            if (match) return first;
            // Resuming one past the candidate finds overlapping occurrences.
            pos = first + 1;
        }
        return -1;
    }

}
