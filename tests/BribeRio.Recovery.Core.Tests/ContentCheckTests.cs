/*
 * Checks the content check run after a quick scan of a FAT image. Three deleted JPEGs are used:
 * one whose content was overwritten with random bytes, one zeroed, and one left as it was.
 */
namespace BribeRio.Recovery.Core.Tests;

public class ContentCheckTests
{
    [Fact]
    public void OverwrittenClustersGiveHeaderMismatchAndZeroedOnesZero()
    {
        using var dir = new TempDir();
        var image = Tool.Fat(dir, "fat.img", 8);
        byte[] a = Samples.Jpeg(5000, 21), b = Samples.Jpeg(5000, 22), c = Samples.Jpeg(5000, 23);
        Tool.Copy(image, a, "/A.JPG");
        Tool.Copy(image, b, "/B.JPG");
        Tool.Copy(image, c, "/C.JPG");
        foreach (var name in new[] { "/A.JPG", "/B.JPG", "/C.JPG" }) Tool.Delete(image, name);
        // The file's first 64 bytes locate its content in the image; its whole length is then
        // replaced, with random bytes for A and with zeros for B.
        Tool.Patch(image, Tool.Find(image, a[..64]), Samples.Random(a.Length, 5));
        Tool.Patch(image, Tool.Find(image, b[..64]), new byte[b.Length]);

        var (engine, items) = Scan.Run(image, Scan.Quick());

        Assert.True(engine.CheckDone);
        // Sorted by name, A, B and C give header mismatch, zero and valid.
        Assert.Equal([(Integrity.Damaged, "HEADER_MISMATCH"), (Integrity.Damaged, "ZERO"), (Integrity.Valid, null)],
            items.OrderBy(i => i.Name).Select(i => (i.Integrity, i.IntegrityNote)));
    }
}
