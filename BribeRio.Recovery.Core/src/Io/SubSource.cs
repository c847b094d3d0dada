namespace BribeRio.Recovery.Core.Io;

/// <summary>
/// A window of a parent source, such as a partition without a drive letter read from its
/// disk. Offsets are relative to the window. Disposing it disposes the parent.
/// </summary>
public sealed class SubSource : IBlockSource
{
    private readonly long _offset;

    public SubSource(IBlockSource parent, long offset, long length, string displayName)
    {
        Parent = parent;
        _offset = offset;
        Length = length;
        DisplayName = displayName;
    }

    public IBlockSource Parent { get; }
    public long Length { get; }
    public int SectorSize => Parent.SectorSize;
    public string Identity => $"{Parent.Identity}@{_offset}+{Length}";
    public string DisplayName { get; }
    public SourceKind Kind => SourceKind.Volume;

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset >= Length) return 0;
        return Parent.Read(_offset + offset, buffer[..(int)Math.Min(buffer.Length, Length - offset)]);
    }

    public void Dispose() => Parent.Dispose();
}
