/*
 * Builds a FAT image with a folder, a deleted long-named file and a live file, then checks two
 * things: a quick scan reports only the deleted file, with its name, folder, size and bytes
 * intact, and asking for existing files adds the live one, flagged as existing.
 */
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.Core.Tests;

public class FatScanTests
{
    [Fact]
    public void DeletedLongNameInFolderComesBackWithItsBytes()
    {
        using var dir = new TempDir();
        var image = Tool.Fat(dir, "fat.img", 8);
        var content = Samples.Random(5000, 7);
        Tool.Run("mmd", null, "-i", image, "::/Photos");
        Tool.Copy(image, content, "/Photos/Holiday picture long name.jpg");
        Tool.Copy(image, Samples.Random(300, 8), "/LIVE.TXT");
        Tool.Delete(image, "/Photos/Holiday picture long name.jpg");

        // Without existing: true the scan is expected to report the deleted file alone, so
        // LIVE.TXT must not appear in this list.
        var (_, items) = Scan.Run(image, Scan.Quick());

        var item = Assert.Single(items);
        Assert.Equal("Holiday picture long name.jpg", item.Name);
        Assert.Equal("Photos", item.Folder);
        Assert.Equal(5000, item.Size);
        Assert.True(item.IsDeleted);
        Assert.Equal(Prospect.Good, item.Prospect);
        Assert.Equal(content, Scan.ReadBack(image, item));

        var (_, withExisting) = Scan.Run(image, Scan.Quick(existing: true));
        var live = Assert.Single(withExisting, i => i.Name == "LIVE.TXT");
        Assert.False(live.IsDeleted);
        Assert.True(live.Flags.HasFlag(ItemFlags.Existing));
    }
}
