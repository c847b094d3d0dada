using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace BribeRio.Recovery.Core.Io;

/// <summary>
/// A raw disk image file (dd, img, a fixed VHD). A fixed VHD is read without its 512-byte
/// footer; dynamic and differencing VHDs throw <c>NotSupportedException("VHD_DYNAMIC")</c>.
/// </summary>
public sealed class ImageFileSource : IBlockSource
{
    private const int VhdFooter = 512;
    private readonly SafeFileHandle _handle;

    public ImageFileSource(string path)
    {
        Identity = Path.GetFullPath(path);
        DisplayName = Path.GetFileName(Identity);
        _handle = File.OpenHandle(Identity, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.RandomAccess);
        Length = RandomAccess.GetLength(_handle);
        if (Length >= VhdFooter)
        {
            Span<byte> footer = stackalloc byte[VhdFooter];
            RandomAccess.Read(_handle, footer, Length - VhdFooter);
            if (footer[..8].SequenceEqual("conectix"u8))
            {
                // The disk type sits at byte 60 of the footer: 2 fixed, 3 dynamic, 4 differencing.
                if (BinaryPrimitives.ReadUInt32BigEndian(footer[60..]) != 2)
                {
                    _handle.Dispose();
                    throw new NotSupportedException("VHD_DYNAMIC");
                }
                Length -= VhdFooter;
            }
        }
    }

    public long Length { get; }
    public int SectorSize => 512;
    public string Identity { get; }
    public string DisplayName { get; }
    public SourceKind Kind => SourceKind.ImageFile;

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset >= Length) return 0;
        return RandomAccess.Read(_handle, buffer[..(int)Math.Min(buffer.Length, Length - offset)], offset);
    }

    public void Dispose() => _handle.Dispose();
}
