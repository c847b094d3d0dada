/*
 * Exercises DiskImager copying a source into an image file and writing a JSON map beside the
 * target. A clean 5 MiB copy must match byte for byte and carry its SHA-256 in both the result and
 * the map. An unreadable range must be zero-filled and recorded in the event, the result and the
 * map. A cancelled run must resume from the map's position, unless the map names another source.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BribeRio.Recovery.Core.Imaging;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.Core.Tests;

public class ImagingTests
{
    /// <summary>Reports on the calling thread, so the test sees every reading in order.</summary>
    private sealed class Sync<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Deserializes the map the imager wrote at MapPathFor's path, so each assertion checks what
    /// was left on disk rather than only what Run returned.
    /// </summary>
    private static ImageMap Map(string image) => JsonSerializer.Deserialize<ImageMap>(File.ReadAllText(DiskImager.MapPathFor(image)))!;

    [Fact]
    public void ImageOfAnImageFileIsEqualAndHashed()
    {
        using var dir = new TempDir();
        var original = dir.File("disk.img");
        File.WriteAllBytes(original, Samples.Random(5 << 20, 1));
        var target = dir.File("copy.img");
        ImagingProgress? last = null;

        using var source = new ImageFileSource(original);
        var result = new DiskImager().Run(source, target, new PauseGate(), new Sync<ImagingProgress>(p => last = p), CancellationToken.None);

        var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(original)));
        Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(target));
        Assert.Equal((true, hash, 5L << 20), (result.Completed, result.Sha256, result.Bytes));
        Assert.Equal((true, hash), (Map(target).Completed, Map(target).Sha256));
        // The final progress reading must show every byte done.
        Assert.Equal(last!.Total, last.Done);
    }

    [Fact]
    public void UnreadableRegionBecomesZerosAndIsRecorded()
    {
        using var dir = new TempDir();
        var data = Samples.Random(1 << 20, 2);
        var target = dir.File("copy.img");
        var imager = new DiskImager();
        var fired = new List<(long, long)>();
        imager.BadRange += (o, l) => fired.Add((o, l));

        var result = imager.Run(new FlakySource(data, 4096, 8192), target, new PauseGate(), null, CancellationToken.None);

        var image = File.ReadAllBytes(target);
        Assert.True(result.Completed);
        Assert.Equal(new byte[4096], image[4096..8192]);
        Assert.Equal(data[..4096], image[..4096]);
        Assert.Equal(data[8192..], image[8192..]);
        Assert.Equal([(4096L, 4096L)], fired);
        Assert.Equal([new Extent(4096, 4096)], result.BadRanges);
        Assert.Equal(4096, result.BadBytes);
        // The map stores each bad range as an [offset, length] pair, here 4096 bytes at offset
        // 4096.
        Assert.Equal([4096L, 4096L], Assert.Single(Map(target).BadRanges));
    }

    [Fact]
    public void CancelledRunResumesWhereItStoppedAndForeignMapIsIgnored()
    {
        using var dir = new TempDir();
        var data = Samples.Random(10 << 20, 3);
        var target = dir.File("copy.img");
        var cts = new CancellationTokenSource();
        var first = new DiskImager();
        // Cancelling inside the first RangeCopied handler stops the run after one range; the test
        // expects the map position at 4 MiB, the end of that range.
        first.RangeCopied += (_, _) => cts.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => first.Run(new FlakySource(data), target, new PauseGate(), null, cts.Token));
        long reached = Map(target).Position;
        Assert.Equal(4L << 20, reached);

        var source = new FlakySource(data);
        var result = new DiskImager().Run(source, target, new PauseGate(), null, CancellationToken.None);

        // The resumed run must not reread anything below the saved position, yet its hash must
        // still cover all 10 MiB.
        Assert.True(source.Reads.Min() >= reached);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(data)), result.Sha256);
        Assert.Equal(data, File.ReadAllBytes(target));

        // A map of another source: the copy starts again at zero.
        var other = new FlakySource(data) { Identity = "memory:other" };
        new DiskImager().Run(other, target, new PauseGate(), null, CancellationToken.None);
        Assert.Equal(0, other.Reads.Min());
    }
}
