namespace BribeRio.Recovery.Core.Io;

/// <summary>
/// Reads through bad sectors instead of failing. A read that throws IOException is repeated
/// sector by sector; sectors that still fail come back as zeros, and each run of them is
/// reported once through <see cref="BadRange"/>.
/// </summary>
public sealed class TolerantReader
{
    private readonly IBlockSource _source;

    public TolerantReader(IBlockSource source) => _source = source;

    /// <summary>Offset and length of a run of unreadable bytes.</summary>
    public event Action<long, long>? BadRange;

    /// <summary>Fills the buffer; the count is short only at the end of the source.</summary>
    public int Read(long offset, Span<byte> buffer)
    {
        int want = (int)Math.Clamp(_source.Length - offset, 0, buffer.Length);
        try
        {
            return ReadFully(_source, offset, buffer[..want]);
        }
        catch (IOException)
        {
            return ReadBySector(offset, buffer[..want]);
        }
    }

    /// <summary>Reads until the buffer is full or the source ends; read errors are thrown.</summary>
    internal static int ReadFully(IBlockSource source, long offset, Span<byte> buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            int n = source.Read(offset + done, buffer[done..]);
            if (n <= 0) break;
            done += n;
        }
        return done;
    }

    private int ReadBySector(long offset, Span<byte> buffer)
    {
        int sector = Math.Max(1, _source.SectorSize);
        long badStart = -1;
        int pos = 0;
        while (pos < buffer.Length)
        {
            // Each piece ends at the next sector boundary of the source.
            long at = offset + pos;
            int len = (int)Math.Min(buffer.Length - pos, sector - at % sector);
            var piece = buffer.Slice(pos, len);
            bool bad = false;
            try
            {
                piece[ReadFully(_source, at, piece)..].Clear();
            }
            catch (IOException)
            {
                piece.Clear();
                bad = true;
            }
            if (bad && badStart < 0) badStart = at;
            if (!bad && badStart >= 0) { BadRange?.Invoke(badStart, at - badStart); badStart = -1; }
            pos += len;
        }
        if (badStart >= 0) BadRange?.Invoke(badStart, offset + pos - badStart);
        return buffer.Length;
    }
}
