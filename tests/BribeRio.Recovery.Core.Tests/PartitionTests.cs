/*
 * Writes a partition table onto a blank 20 MiB disk and patches two FAT images into it at given
 * byte offsets. A quick scan must then find both volumes at the right positions and recover the
 * one deleted file from the second. One test uses an MBR with a logical partition, the other a
 * GPT.
 */
namespace BribeRio.Recovery.Core.Tests;

public class PartitionTests
{
    /// <summary>A 20 MiB disk whose first partition holds an empty FAT volume and whose second
    /// holds one with a deleted file.</summary>
    private static string Disk(TempDir dir, Action<string> table, long first, long second)
    {
        var disk = dir.File("disk.img");
        // SetLength gives the disk its size without writing data before the table tool runs.
        using (var f = File.Create(disk)) f.SetLength(20L << 20);
        table(disk);
        var a = Tool.Fat(dir, "a.img", 4);
        var b = Tool.Fat(dir, "b.img", 8);
        Tool.Copy(b, Samples.Random(3000, 3), "/GONE.BIN");
        Tool.Delete(b, "/GONE.BIN");
        Tool.Patch(disk, first, File.ReadAllBytes(a));
        Tool.Patch(disk, second, File.ReadAllBytes(b));
        return disk;
    }

    [Fact]
    public void MbrWithLogicalPartitionGivesBothVolumesAndTheDeletedFile()
    {
        using var dir = new TempDir();
        // A primary partition at sector 2048, an extended partition from 12288 and a logical one
        // inside it at 14336; the logical one is expected as index 5.
        var disk = Disk(dir, d => Tool.Run("sfdisk", "label: dos\nstart=2048, size=8192, type=e\nstart=12288, size=28000, type=5\nstart=14336, size=16384, type=e\n", d),
            2048 * 512, 14336 * 512);

        var (engine, items) = Scan.Run(disk, Scan.Quick());

        Assert.Equal([(1, 2048L * 512, FsType.Fat12), (5, 14336L * 512, FsType.Fat12)],
            engine.Volumes.Select(v => (v.Index, v.Offset, v.FileSystem)));
        var item = Assert.Single(items);
        // Without a long name the deleted entry's lost first letter shows as "_".
        Assert.Equal(("_ONE.BIN", 5), (item.Name, item.VolumeIndex));
        Assert.True(item.Flags.HasFlag(ItemFlags.NameIncomplete));
        Assert.Equal(Samples.Random(3000, 3), Scan.ReadBack(disk, item));
    }

    [Fact]
    public void GptGivesBothVolumesWithNamesAndTheDeletedFile()
    {
        using var dir = new TempDir();
        // Two partitions at sectors 2048 and 10240; only partition 1 gets type code 0700 and a
        // name.
        var disk = Disk(dir, d => Tool.Run("sgdisk", null, "-n", "1:2048:+4M", "-t", "1:0700", "-c", "1:First", "-n", "2:10240:+8M", "-t", "2:0700", d),
            2048 * 512, 10240 * 512);

        var (engine, items) = Scan.Run(disk, Scan.Quick());

        Assert.Equal([(1, 2048L * 512, 4L << 20), (2, 10240L * 512, 8L << 20)],
            engine.Volumes.Select(v => (v.Index, v.Offset, v.Length)));
        // Type code 0700 is expected back by its name.
        Assert.Equal("Basic data", engine.Volumes[0].PartitionType);
        var item = Assert.Single(items);
        Assert.Equal(2, item.VolumeIndex);
        Assert.Equal(Samples.Random(3000, 3), Scan.ReadBack(disk, item));
    }
}
