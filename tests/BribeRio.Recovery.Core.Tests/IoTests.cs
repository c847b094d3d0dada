/*
 * Unit tests for the I/O layer over in-memory FlakySource data and small files. TolerantReader
 * zero-fills failing sectors, and ItemReader assembles an item from extents or resident bytes.
 * ImageFileSource strips a fixed VHD footer and refuses a dynamic one. ClusterBitmap turns bitmap
 * bits into absolute byte offsets.
 */
using System.Buffers.Binary;
using BribeRio.Recovery.Core.FileSystems;
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Tests;

public class IoTests
{
    [Fact]
    public void TolerantReaderZeroesBadSectorsAndReportsEachRunOnce()
    {
        var data = Samples.Random(8192, 1);
        var reader = new TolerantReader(new FlakySource(data, 1024, 2048));
        var bad = new List<(long, long)>();
        reader.BadRange += (o, l) => bad.Add((o, l));

        var buf = new byte[8192];
        Assert.Equal(8192, reader.Read(0, buf));

        Assert.Equal([(1024L, 1024L)], bad);
        Assert.Equal(new byte[1024], buf[1024..2048]);
        Assert.Equal(data[..1024], buf[..1024]);
        Assert.Equal(data[2048..], buf[2048..]);
        // A read near the end is clipped: from 8092 only 8192 - 8092 = 100 bytes remain, not the
        // 512 asked for.
        Assert.Equal(100, reader.Read(8092, new byte[512]));
    }

    [Fact]
    public void ItemReaderMapsExtentsSparseRunsValidLengthAndResidentData()
    {
        var data = Samples.Random(4096, 2);
        var source = new FlakySource(data);
        // An extent offset of -1 marks a sparse run that reads as 1000 zeros; extents are laid out
        // in list order, not by offset, so the last one maps file bytes 2000..3000 to source bytes
        // 0..1000.
        var item = new RecoveredItem { Size = 3000, Extents = [new(2048, 1000), new(-1, 1000), new(0, 1000)] };
        var buf = new byte[3000];
        Assert.Equal(3000, new ItemReader(source, item, null).ReadAt(0, buf));
        Assert.Equal([.. data[2048..3048], .. new byte[1000], .. data[..1000]], buf);

        // Bytes past ValidLength read as zeros even though the extent holds data there.
        item.ValidLength = 2500;
        new ItemReader(source, item, null).ReadAt(0, buf);
        Assert.Equal(new byte[500], buf[2500..]);

        var resident = new RecoveredItem { Size = 5, ResidentData = [1, 2, 3, 4, 5] };
        var small = new byte[10];
        // Resident data is read from the item itself; from offset 2 of a 5-byte item only 3 bytes
        // remain.
        Assert.Equal(3, new ItemReader(source, resident, null).ReadAt(2, small));
        Assert.Equal([3, 4, 5], small[..3]);
    }

    [Fact]
    public void FixedVhdLosesItsFooterAndDynamicVhdIsRefused()
    {
        using var dir = new TempDir();
        var disk = Samples.Random(4096, 3);
        byte[] Footer(uint type)
        {
            var f = new byte[512];
            "conectix"u8.CopyTo(f);
            // A VHD footer starts with the cookie and holds the big-endian disk type at offset 60:
            // 2 is fixed, 3 is dynamic.
            BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(60), type);
            return f;
        }
        File.WriteAllBytes(dir.File("fixed.vhd"), [.. disk, .. Footer(2)]);
        File.WriteAllBytes(dir.File("dynamic.vhd"), [.. Footer(3), .. disk, .. Footer(3)]);

        using (var fixedVhd = new ImageFileSource(dir.File("fixed.vhd")))
            Assert.Equal((4096L, "fixed.vhd", SourceKind.ImageFile), (fixedVhd.Length, fixedVhd.DisplayName, fixedVhd.Kind));
        Assert.Equal("VHD_DYNAMIC", Assert.Throws<NotSupportedException>(() => new ImageFileSource(dir.File("dynamic.vhd"))).Message);
    }

    [Fact]
    public void ClusterBitmapCountsBytesAndGivesAbsoluteFreeExtents()
    {
        // Clusters of 100 bytes from offset 1000; 0, 1 and 65 are allocated.
        var bitmap = new ClusterBitmap(1000, 100, 70);
        bitmap.LoadBytes([0b0000_0011, 0, 0, 0, 0, 0, 0, 0, 0b0000_0010]);

        // Free clusters 2..64 give offset 1000 + 2*100 = 1200 and length 63*100 = 6300; free
        // clusters 66..69 give 1000 + 66*100 = 7600 and 400.
        Assert.Equal([new Extent(1200, 6300), new Extent(7600, 400)], bitmap.FreeExtents());
        Assert.Equal(150, bitmap.CountAllocatedBytes(1050, 200));   // half of cluster 0, cluster 1, half of free cluster 2
        Assert.Equal(50, bitmap.CountAllocatedBytes(950, 50));      // before the heap counts as allocated
        // 7550 falls in cluster (7550 - 1000) / 100 = 65, which is allocated; 7650 falls in free
        // cluster 66.
        Assert.True(bitmap.IsAllocated(7550) && !bitmap.IsAllocated(7650));
        Assert.Equal(3, bitmap.CountAllocatedClusters(0, 70));
    }
}
