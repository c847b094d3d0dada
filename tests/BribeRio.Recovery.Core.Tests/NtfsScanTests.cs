/*
 * Builds real NTFS images with mkntfs and ntfscp, then edits MFT records and the $Bitmap directly
 * through NtfsImage. These edits stage folder chains, deleted files, a stream moved into an
 * extension record and overwritten clusters. Each helper rereads the whole image file and patches
 * bytes in place, so edits apply in call order and later reads see earlier patches. A quick scan
 * then has to report the right names, folders, sizes, resident data, bytes and integrity verdicts.
 */
using System.Buffers.Binary;
using System.Text;

namespace BribeRio.Recovery.Core.Tests;

public class NtfsScanTests
{
    /// <summary>An image made by mkntfs with files put in by ntfscp; MFT records are then
    /// patched in place (in-use and directory flags, parent references, $Bitmap bits).</summary>
    private sealed class NtfsImage
    {
        private const int RecordSize = 1024;
        /// <summary>
        /// Cluster size in bytes and byte offset of the MFT, both taken from the boot sector in the
        /// constructor.
        /// </summary>
        private readonly long _cluster, _mft;

        public NtfsImage(TempDir dir, params (string Name, byte[] Content)[] files)
        {
            Path = dir.File("ntfs.img");
            using (var f = File.Create(Path)) f.SetLength(16 << 20);
            Tool.Run("mkntfs", null, "-F", "-q", "-f", "-L", "NTFSVOL", Path);
            foreach (var (name, content) in files)
            {
                var local = dir.File("put");
                File.WriteAllBytes(local, content);
                Tool.Run("ntfscp", null, Path, local, "/" + name);
            }
            var boot = Bytes(0, 512);
            // Bytes per sector at boot offset 11 times sectors per cluster at offset 13, e.g. 512
            // * 8 = 4096.
            _cluster = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11)) * (long)boot[13];
            // The MFT's starting cluster number is stored at boot sector offset 48.
            _mft = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(48)) * _cluster;
        }

        public string Path { get; }

        private byte[] Bytes(long offset, int count) => File.ReadAllBytes(Path).AsSpan((int)offset, count).ToArray();

        private long Record(long number) => _mft + number * RecordSize;

        /// <summary>Record number of the file with this $FILE_NAME.</summary>
        public long Find(string name)
        {
            // Starts past the first 16 records, which NTFS keeps for its own metadata, and stops
            // at 256. Records without the FILE signature are skipped.
            for (long n = 16; n < 256; n++)
            {
                var rec = Bytes(Record(n), RecordSize);
                if (!rec.AsSpan(0, 4).SequenceEqual("FILE"u8)) continue;
                // In the $FILE_NAME value the name length in characters is at byte 64 and the
                // UTF-16 name starts at byte 66.
                if (Attribute(rec, 0x30) is int a && Encoding.Unicode.GetString(rec, a + 66, rec[a + 64] * 2) == name) return n;
            }
            throw new InvalidOperationException(name);
        }

        /// <summary>Offset of an attribute's value (resident) or header (non-resident) in a record.</summary>
        private static int? Attribute(byte[] rec, uint type)
        {
            // Walks the attributes from the first-attribute offset at 0x14, stepping by each
            // attribute's length at +4 until the 0xFFFFFFFF end marker. Byte 8 is the non-resident
            // flag; for a resident attribute, the value offset at +20 is added.
            for (int p = BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(0x14)); BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(p)) != 0xFFFFFFFF; p += BinaryPrimitives.ReadInt32LittleEndian(rec.AsSpan(p + 4)))
                if (BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(p)) == type)
                    return rec[p + 8] == 0 ? p + BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(p + 20)) : p;
            return null;
        }

        /// <summary>First run of a record's non-resident $DATA, in bytes.</summary>
        public (long Offset, long Length) Data(long number)
        {
            var rec = Bytes(Record(number), RecordSize);
            int a = Attribute(rec, 0x80)!.Value;
            int r = a + BinaryPrimitives.ReadUInt16LittleEndian(rec.AsSpan(a + 0x20));
            // The run header's low nibble is the byte count of the length field and its high
            // nibble that of the offset field; both fields are read little-endian below.
            int lenSize = rec[r] & 0xF, offSize = rec[r] >> 4;
            long count = 0, lcn = 0;
            for (int i = 0; i < lenSize; i++) count |= (long)rec[r + 1 + i] << (8 * i);
            for (int i = 0; i < offSize; i++) lcn |= (long)rec[r + 1 + lenSize + i] << (8 * i);
            // Only the first run is decoded, so its LCN is absolute; e.g. header 0x21 means a
            // 1-byte cluster count followed by a 2-byte LCN.
            return (lcn * _cluster, count * _cluster);
        }

        public void MakeDirectory(long number) => SetFlags(number, 2, true);

        /// <summary>Clears the record's in-use flag and frees its clusters in $Bitmap.</summary>
        public void Delete(long number)
        {
            SetFlags(number, 1, false);
            var (offset, length) = Data(number);
            var (bitmap, _) = Data(6);
            // Cluster c is bit c % 8 of byte c / 8 in the data of record 6, $Bitmap; e.g. cluster
            // 19 is bit 3 of byte 2.
            for (long c = offset / _cluster; c < (offset + length) / _cluster; c++)
            {
                var b = Bytes(bitmap + c / 8, 1);
                Tool.Patch(Path, bitmap + c / 8, [(byte)(b[0] & ~(1 << (int)(c % 8)))]);
            }
        }

        private void SetFlags(long number, ushort flag, bool on)
        {
            // Record flags live at 0x16: bit 1 means in use, bit 2 means directory.
            var f = BinaryPrimitives.ReadUInt16LittleEndian(Bytes(Record(number) + 0x16, 2));
            f = (ushort)(on ? f | flag : f & ~flag);
            Tool.Patch(Path, Record(number) + 0x16, BitConverter.GetBytes(f));
        }

        /// <summary>Copies the record into the free record <paramref name="extension"/> as its
        /// extension, then turns the base record's $DATA into an $ATTRIBUTE_LIST: the stream with
        /// its VCN 0 and size now lives in the extension record only.</summary>
        public void MoveDataToExtension(long number, long extension)
        {
            var rec = Bytes(Record(number), RecordSize);
            Tool.Patch(Path, Record(extension), rec);
            // Offset 0x20 holds the base record reference, here the base number with sequence
            // zero.
            Tool.Patch(Path, Record(extension) + 0x20, BitConverter.GetBytes((ulong)number));
            // Attribute gives the header offset for non-resident $DATA, so this rewrites its type
            // field to 0x20, $ATTRIBUTE_LIST.
            Tool.Patch(Path, Record(number) + Attribute(rec, 0x80)!.Value, BitConverter.GetBytes(0x20u));
        }

        public void SetParent(long number, long parent)
        {
            var rec = Bytes(Record(number), RecordSize);
            // The parent's sequence number, read from its record at 0x10, fills the top 16 bits;
            // e.g. record 64 with sequence 1 gives 0x0001000000000040. $FILE_NAME is resident, so
            // the patch lands on its value, whose first 8 bytes are this reference.
            ulong seq = BinaryPrimitives.ReadUInt16LittleEndian(Bytes(Record(parent) + 0x10, 2));
            Tool.Patch(Path, Record(number) + Attribute(rec, 0x30)!.Value, BitConverter.GetBytes((ulong)parent | seq << 48));
        }
    }

    [Fact]
    public void FilesComeWithFolderChainAndDeletedOneIsGood()
    {
        using var dir = new TempDir();
        byte[] report = Samples.Random(20000, 31), small = "hello small\n"u8.ToArray(), gone = Samples.Png(9000);
        var img = new NtfsImage(dir, ("A", [1]), ("B", [2]), ("report.bin", report), ("small.txt", small), ("gone.png", gone));
        long a = img.Find("A"), b = img.Find("B"), r = img.Find("report.bin");
        // A and B start as plain files, are turned into directories by flag, and are then chained
        // so report.bin sits under A/B.
        img.MakeDirectory(a);
        img.MakeDirectory(b);
        img.SetParent(b, a);
        img.SetParent(r, b);
        img.Delete(img.Find("gone.png"));

        var (engine, items) = Scan.Run(img.Path, Scan.Quick(existing: true));

        Assert.Equal(("NTFSVOL", FsType.Ntfs), (engine.Volumes[0].Label, engine.Volumes[0].FileSystem));
        var reportItem = Assert.Single(items, i => i.Name == "report.bin");
        Assert.Equal(("A/B", 20000L, false), (reportItem.Folder, reportItem.Size, reportItem.IsDeleted));
        Assert.Equal(report, Scan.ReadBack(img.Path, reportItem));
        var smallItem = Assert.Single(items, i => i.Name == "small.txt");
        Assert.Equal(small, smallItem.ResidentData);
        Assert.Equal(small, Scan.ReadBack(img.Path, smallItem));

        var goneItem = Assert.Single(items, i => i.IsDeleted);
        // gone.png stayed in the root, so its folder is empty; its freed clusters were left as
        // they were, and the test expects Good.
        Assert.Equal(("gone.png", "", Prospect.Good), (goneItem.Name, goneItem.Folder, goneItem.Prospect));
        Assert.Equal(gone, Scan.ReadBack(img.Path, goneItem));
    }

    [Fact]
    public void StreamWhoseFirstSegmentLivesInAnExtensionRecordKeepsItsSize()
    {
        using var dir = new TempDir();
        byte[] content = Samples.Random(20000, 51);
        var img = new NtfsImage(dir, ("frag.bin", content));
        long f = img.Find("frag.bin");
        img.Delete(f);
        // The test deletes first, so the copied extension record also carries the cleared in-use
        // flag.
        img.MoveDataToExtension(f, 30);

        var (_, items) = Scan.Run(img.Path, Scan.Quick());

        var item = Assert.Single(items);
        Assert.Equal(("frag.bin", 20000L), (item.Name, item.Size));
        Assert.Equal(content, Scan.ReadBack(img.Path, item));
    }

    [Fact]
    public void CheckPhaseJudgesDeletedFilesByTheirBytes()
    {
        using var dir = new TempDir();
        byte[] intact = Samples.Png(5000, 41), reused = Samples.Png(5000, 42);
        var img = new NtfsImage(dir, ("intact.png", intact), ("reused.png", reused));
        img.Delete(img.Find("intact.png"));
        long r = img.Find("reused.png");
        img.Delete(r);
        // Random bytes over the first run replace the PNG start; the check phase is expected to
        // name this HEADER_MISMATCH.
        Tool.Patch(img.Path, img.Data(r).Offset, Samples.Random(5000, 43));

        var (_, items) = Scan.Run(img.Path, Scan.Quick());

        Assert.Equal([("intact.png", Integrity.Valid, null), ("reused.png", Integrity.Damaged, "HEADER_MISMATCH")],
            items.OrderBy(i => i.Name).Select(i => (i.Name, i.Integrity, i.IntegrityNote)));
    }
}
