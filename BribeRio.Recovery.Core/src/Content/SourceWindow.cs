using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Content;

/// <summary>
/// The source from a candidate start onwards, for the deep scan's parsers. Its Length is
/// null: a carved file's end is unknown, so the parsers stop at the next file start or zero
/// run. Reads go through the tolerant reader and end at <see cref="Limit"/>.
/// </summary>
internal sealed class SourceWindow : IRandomReader
{
    private readonly long _start;
    private readonly TolerantReader _reader;

    public SourceWindow(IBlockSource source, long start, long maxLength, TolerantReader reader)
    {
        _start = start;
        _reader = reader;
        Limit = Math.Max(0, Math.Min(maxLength, source.Length - start));
    }

    /// <summary>The parser's MaxLength or what is left of the source, whichever is smaller.</summary>
    public long Limit { get; }

    public long? Length => null;

    public int ReadAt(long pos, Span<byte> buffer)
    {
        if (pos < 0 || pos >= Limit) return 0;
        return _reader.Read(_start + pos, buffer[..(int)Math.Min(buffer.Length, Limit - pos)]);
    }
}
