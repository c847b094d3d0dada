namespace BribeRio.Recovery.Core.Content;

/// <summary>Random byte access for parsers.</summary>
public interface IRandomReader
{
    /// <summary>
    /// Returns the count actually read. Fewer than buffer.Length means end of data.
    /// </summary>
    int ReadAt(long pos, Span<byte> buffer);
    /// <summary>
    /// Null when the length is unknown. ByteCursor then relies on the ReadAt count alone.
    /// </summary>
    long? Length { get; }
}
