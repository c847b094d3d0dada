using System.Text;
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Tests;

public class CompressionTests
{
    private const string Plain = "Hello, Hello, Hello!Hello, Hello, Hello!";

    /// <summary>
    /// One compressed chunk: 7 literals and a back-reference (offset 7, length 12) under flag
    /// byte 0x80; a literal and a back-reference (offset 20, length 20, past 16 bytes of output
    /// so with 5 offset bits) under flag byte 0x02; then the end marker.
    /// </summary>
    private static readonly byte[] Unit =
        [0x0D, 0xB0, 0x80, .. "Hello, "u8, 0x09, 0x60, 0x02, (byte)'!', 0x11, 0x98, 0x00, 0x00];

    [Fact]
    public void Lznt1ExpandsLiteralsAndBackReferences()
    {
        var dst = new byte[4096];
        Lznt1.Decompress(Unit, dst);
        Assert.Equal(Plain, Encoding.ASCII.GetString(dst, 0, Plain.Length));
        Assert.Equal(new byte[4096 - Plain.Length], dst[Plain.Length..]);
    }

    [Fact]
    public void CompressedItemReadsBackAsPlainContent()
    {
        // 512-byte clusters, 8 KiB units: unit 0 is compressed (one cluster, then sparse),
        // unit 1 is stored as is, unit 2 is all sparse.
        var stored = Samples.Random(8192, 9);
        var disk = new byte[16384];
        Unit.CopyTo(disk, 0);
        stored.CopyTo(disk, 4096);
        var item = new RecoveredItem
        {
            Size = 20000,
            Flags = ItemFlags.Compressed,
            CompressionUnitBytes = 8192,
            Extents = [new(0, 512), new(-1, 7680), new(4096, 8192), new(-1, 8192)],
        };

        var data = new byte[item.Size];
        Assert.Equal(20000, new ItemReader(new FlakySource(disk), item, null).ReadAt(0, data));

        Assert.Equal(Plain, Encoding.ASCII.GetString(data, 0, Plain.Length));
        Assert.Equal(new byte[8192 - Plain.Length], data[Plain.Length..8192]);
        Assert.Equal(stored, data[8192..16384]);
        Assert.Equal(new byte[20000 - 16384], data[16384..]);
    }
}
