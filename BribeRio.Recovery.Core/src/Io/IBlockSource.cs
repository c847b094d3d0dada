namespace BribeRio.Recovery.Core.Io;

/// <summary>
/// The reading layer.  Everything above this interface — file-system parsing,
/// carving, hashing — is byte-agnostic, so one code path serves every source.
/// 
/// Reads are positional (no seek), so different regions can be read
/// concurrently.
/// </summary>
public interface IBlockSource : IDisposable
{
    /// <summary>
    /// Total size in bytes, counted in the same absolute offsets that Read takes.
    /// </summary>
    long Length { get; }

    /// <summary>Bytes per device sector.</summary>
    int SectorSize { get; }

    /// <summary>Stable identity of the source.</summary>
    string Identity { get; }

    /// <summary>
    /// For showing to the user. Identity is what distinguishes sources.
    /// </summary>
    string DisplayName { get; }
    SourceKind Kind { get; }

    /// <summary>Read up to buffer.Length bytes at an absolute offset.  Returns
    /// the number of bytes actually read; a short read means end of data.</summary>
    int Read(long offset, Span<byte> buffer);
}
