/*
 * Tests deep-scan carving. Raw builds a zero-filled 256 KiB image with files at chosen offsets.
 * FAT images made with the Tool helpers test free-space carving alongside file-system records.
 * Scan.Run returns the items in the order the assertions list them, and ReadBack compares the
 * recovered bytes with the originals.
 */
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.Core.Tests;

public class DeepScanTests
{
    /// <summary>
    /// The image is created at 256 KiB, and every listed file is written at its offset; the tests
    /// use 4 KiB-aligned offsets.
    /// </summary>
    private static string Raw(TempDir dir, params (long Offset, byte[] Bytes)[] files)
    {
        var image = dir.File("raw.img");
        using (var f = File.Create(image)) f.SetLength(256 * 1024);
        foreach (var (offset, bytes) in files) Tool.Patch(image, offset, bytes);
        return image;
    }

    [Fact]
    public void CarvesJpegPngPdfAndDocxFromARawImage()
    {
        using var dir = new TempDir();
        byte[] jpeg = Samples.Jpeg(3000), png = Samples.Png(2000), pdf = Samples.Pdf(), docx = Samples.Docx();
        var image = Raw(dir, (4096, jpeg), (16384, png), (32768, pdf), (49152, docx));

        var (_, items) = Scan.Run(image, new ScanOptions());

        // Carved names are numbered per prefix: IMG_ for JPEG and PNG, DOC_ for PDF and DOCX, each
        // counting from 00001 in offset order.
        Assert.Equal(
            [("IMG_00001.jpg", 4096L, jpeg.Length), ("IMG_00002.png", 16384L, png.Length), ("DOC_00001.pdf", 32768L, pdf.Length), ("DOC_00002.docx", 49152L, docx.Length)],
            items.Select(i => (i.Name, i.FirstOffset, (int)i.Size)));
        Assert.All(items, i => Assert.Equal((Integrity.Valid, ItemOrigin.DeepScan), (i.Integrity, i.Origin)));
        Assert.Equal("$deep/DOCX", items[3].Folder);
        Assert.Equal(docx, Scan.ReadBack(image, items[3]));
    }

    [Fact]
    public void TruncatedAndCorruptedFilesAreDamagedWithTheirNote()
    {
        using var dir = new TempDir();
        // Cutting the JPEG to 2000 of 3000 bytes should give TRUNCATED; flipping PNG byte 500
        // should give CRC.
        var jpeg = Samples.Jpeg(3000)[..2000];
        var png = Samples.Png(2000);
        png[500] ^= 0x55;
        var image = Raw(dir, (4096, jpeg), (16384, png));

        var (_, items) = Scan.Run(image, new ScanOptions());

        Assert.Equal([("jpg", Integrity.Damaged, "TRUNCATED"), ("png", Integrity.Damaged, "CRC")],
            items.Select(i => (i.Extension, i.Integrity, i.IntegrityNote)));
        Assert.True(items[0].Flags.HasFlag(ItemFlags.Truncated));
    }

    [Fact]
    public void FreeSpaceCarvingFindsWipedFileConfirmsKnownOneAndSkipsLiveOne()
    {
        using var dir = new TempDir();
        var image = Tool.Fat(dir, "fat.img", 8);
        byte[] live = Samples.Jpeg(5000, 11), known = Samples.Jpeg(6000, 12), wiped = Samples.Jpeg(7000, 13);
        Tool.Copy(image, live, "/LIVE.JPG");
        Tool.Copy(image, known, "/KNOWN.JPG");
        Tool.Copy(image, wiped, "/WIPED.JPG");
        Tool.Delete(image, "/KNOWN.JPG");
        Tool.Delete(image, "/WIPED.JPG");
        // Find locates the name text, and the entry starts one byte earlier. Writing 0xE5 and 31
        // zeros keeps a deleted marker but removes name, cluster and size, so only carving can
        // find WIPED.JPG.
        long entry = Tool.Find(image, "IPED   JPG"u8.ToArray()) - 1;
        Tool.Patch(image, entry, [0xE5, .. new byte[31]]);

        var (_, items) = Scan.Run(image, new ScanOptions());

        var fs = Assert.Single(items, i => i.Origin == ItemOrigin.FileSystem);
        // KNOWN.JPG comes back with its first character replaced by an underscore, as the
        // assertion expects.
        Assert.Equal("_NOWN.JPG", fs.Name);
        // The carver also met KNOWN.JPG's clusters; it flags the file-system item instead of
        // listing the file a second time.
        Assert.True(fs.Flags.HasFlag(ItemFlags.ConfirmedByDeepScan));
        var carved = Assert.Single(items, i => i.Origin == ItemOrigin.DeepScan);
        Assert.Equal(Tool.Find(image, wiped[..64]), carved.FirstOffset);
        Assert.Equal((Prospect.Good, Integrity.Valid), (carved.Prospect, carved.Integrity));
        Assert.Equal(wiped, Scan.ReadBack(image, carved));
    }
}
