/*
 * Tests the exFAT reader on an image formatted by mkfs.exfat. The ExFatImage helper writes raw
 * entry sets and file data straight into that image. Its constructor reads the boot sector and
 * root directory to learn the heap offset, cluster size, bitmap location and first free root slot.
 * Set builds an entry set, AddToRoot appends one at the next slot, and Content writes data and
 * marks live clusters in the bitmap. The test then scans and checks names, folders, states and the
 * bytes read back.
 */
using System.Buffers.Binary;
using System.Text;
using BribeRio.Recovery.Core.FileSystems.ExFat;

namespace BribeRio.Recovery.Core.Tests;

public class ExFatScanTests
{
    /// <summary>An image made by mkfs.exfat, with entry sets written straight into its directories.</summary>
    private sealed class ExFatImage
    {
        private readonly string _path;
        /// <summary>
        /// Byte offsets of the cluster heap and of the allocation bitmap's first cluster.
        /// </summary>
        private readonly long _heap, _bitmap;
        /// <summary>
        /// Byte offset of the next free 32-byte root entry; AddToRoot advances it by each set's
        /// length.
        /// </summary>
        private long _rootSlot;

        public ExFatImage(TempDir dir)
        {
            _path = dir.File("exfat.img");
            using (var f = File.Create(_path)) f.SetLength(8 << 20);
            Tool.Run("mkfs.exfat", null, "-L", "TESTVOL", _path);
            var boot = File.ReadAllBytes(_path).AsSpan(0, 512).ToArray();
            // Offsets 108 and 109 hold power-of-two shifts: shifts of 9 and 3 give 512-byte
            // sectors and 4096-byte clusters.
            int sector = 1 << boot[108];
            ClusterSize = sector << boot[109];
            // Offset 88 holds the heap start in sectors; offset 96 holds the root directory's
            // first cluster.
            _heap = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(88)) * (long)sector;
            long root = ClusterOffset(BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(96)));
            var entries = File.ReadAllBytes(_path).AsSpan((int)root, (int)ClusterSize).ToArray();
            int o = 0;
            // Walks the root until the first 0x00 entry type; 0x81 is the bitmap entry, whose
            // first cluster is at +20. The walk leaves o at the first free slot.
            for (; entries[o] != 0; o += 32)
                if (entries[o] == 0x81) _bitmap = ClusterOffset(BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(o + 20)));
            _rootSlot = root + o;
        }

        public string Path => _path;
        public long ClusterSize { get; }
        /// <summary>
        /// Cluster numbering starts at 2, so cluster 2 is the first cluster of the heap.
        /// </summary>
        public long ClusterOffset(uint cluster) => _heap + (cluster - 2) * ClusterSize;

        /// <summary>A File / Stream / Name set; InUse cleared on every entry when deleted.</summary>
        public static byte[] Set(string name, uint cluster, long size, bool directory, bool deleted)
        {
            // Each name entry holds 15 UTF-16 characters: "Holiday photo.png" has 17, needs 2, and
            // the set is 4 entries or 128 bytes.
            int names = (name.Length + 14) / 15;
            var set = new byte[(2 + names) * 32];
            set[0] = 0x85;
            // Secondary count: the stream entry plus the name entries.
            set[1] = (byte)(1 + names);
            set[4] = (byte)(directory ? 0x10 : 0x20);
            BinaryPrimitives.WriteUInt32LittleEndian(set.AsSpan(12), (46u << 25) | (12u << 21) | (14u << 16) | (10u << 11) | (30u << 5));
            // Stream extension entry: name length at 35, valid length at 40, first cluster at 52
            // and data length at 56, both lengths set to size.
            set[32] = 0xC0;
            set[33] = 0x03; // allocation possible, no FAT chain
            set[35] = (byte)name.Length;
            BinaryPrimitives.WriteInt64LittleEndian(set.AsSpan(40), size);
            BinaryPrimitives.WriteUInt32LittleEndian(set.AsSpan(52), cluster);
            BinaryPrimitives.WriteInt64LittleEndian(set.AsSpan(56), size);
            for (int i = 0; i < names; i++)
            {
                set[64 + i * 32] = 0xC1;
                Encoding.Unicode.GetBytes(name.Substring(i * 15, Math.Min(15, name.Length - i * 15))).CopyTo(set, 64 + i * 32 + 2);
            }
            // The checksum is computed while every entry still has its in-use bit set; a deleted
            // set keeps that checksum after the bits are cleared below.
            BinaryPrimitives.WriteUInt16LittleEndian(set.AsSpan(2), ExFatVolume.SetChecksum(set, forceInUse: false));
            if (deleted)
                for (int o = 0; o < set.Length; o += 32) set[o] &= 0x7F;
            return set;
        }

        public void AddToRoot(byte[] set)
        {
            Tool.Patch(_path, _rootSlot, set);
            _rootSlot += set.Length;
        }

        /// <summary>Writes a file's content at a cluster; a live one is marked in the bitmap.</summary>
        public void Content(uint cluster, byte[] content, bool live)
        {
            Tool.Patch(_path, ClusterOffset(cluster), content);
            if (!live) return;
            // Rounds up: 5000 bytes in 4096-byte clusters take 2 clusters.
            long count = (content.Length + ClusterSize - 1) / ClusterSize;
            // Only the first 512 bitmap bytes are read back and patched, enough for the clusters
            // used here; bit c stands for cluster c + 2.
            var bits = File.ReadAllBytes(_path).AsSpan((int)_bitmap, 512).ToArray();
            for (long c = cluster - 2; c < cluster - 2 + count; c++) bits[c / 8] |= (byte)(1 << (int)(c % 8));
            Tool.Patch(_path, _bitmap, bits);
        }
    }

    [Fact]
    public void DeletedFilesAreFoundWithNamesFoldersAndBytes()
    {
        using var dir = new TempDir();
        var img = new ExFatImage(dir);
        byte[] png = Samples.Png(6000), inner = Samples.Jpeg(3000), live = Samples.Random(1000, 4);
        img.Content(100, png, live: false);
        img.AddToRoot(ExFatImage.Set("Holiday photo.png", 100, png.Length, false, deleted: true));
        img.Content(200, live, live: true);
        img.AddToRoot(ExFatImage.Set("live.txt", 200, live.Length, false, deleted: false));
        img.Content(310, inner, live: false);
        // The deleted directory's content at cluster 300 is itself an entry set, for inner.jpg,
        // whose data sits at cluster 310.
        img.AddToRoot(ExFatImage.Set("Old folder", 300, img.ClusterSize, true, deleted: true));
        img.Content(300, ExFatImage.Set("inner.jpg", 310, inner.Length, false, deleted: true), live: false);

        var (engine, items) = Scan.Run(img.Path, Scan.Quick());

        Assert.Equal(("TESTVOL", FsType.ExFat), (engine.Volumes[0].Label, engine.Volumes[0].FileSystem));
        // The quick scan without existing files lists only deleted files; the deleted directory
        // gives its name as inner.jpg's folder rather than an item of its own.
        Assert.Equal([("Holiday photo.png", ""), ("inner.jpg", "Old folder")], items.Select(i => (i.Name, i.Folder)));
        var photo = items[0];
        Assert.Equal((png.Length, true, Prospect.Good, Integrity.Valid), (photo.Size, photo.IsDeleted, photo.Prospect, photo.Integrity));
        Assert.Equal(png, Scan.ReadBack(img.Path, photo));
        Assert.Equal(inner, Scan.ReadBack(img.Path, items[1]));

        // With existing files included, the live file appears as well and reads back intact.
        var (_, withExisting) = Scan.Run(img.Path, Scan.Quick(existing: true));
        Assert.Equal(live, Scan.ReadBack(img.Path, Assert.Single(withExisting, i => !i.IsDeleted)));
    }
}
