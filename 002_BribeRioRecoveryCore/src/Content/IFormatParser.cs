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

/// <summary>
/// One parser per family (not per extension).
/// </summary>
public interface IFormatParser
{
    string Key { get; }
    bool MatchesHeader(ReadOnlySpan<byte> head);

    /// <summary>
    /// Decide the extent. <paramref name="limit"/> is exclusive and marks where
    /// the next carved item begins; never return a larger length.
    /// </summary>
    FormatResult Parse(IRandomReader reader, long limit);

    long MaxLength { get; }
}
