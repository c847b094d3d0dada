/*
 * Checks saving and resuming a search. A scan of a FAT image is cancelled after its first
 * deep-scan region, saved through SessionStore, loaded again and continued with ScanResumeState.
 * The resumed run must report the saved items first, add only new finds past the saved offset and
 * never repeat an id. The fingerprint must match the unchanged image and differ after a byte
 * changes, and malformed or incomplete session files must be refused.
 */
using System.Text.Json;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Scanning;
using BribeRio.Recovery.Core.Sessions;

namespace BribeRio.Recovery.Core.Tests;

public class SessionTests
{
    /// <summary>Records what the engine reports, and cancels at the first scanned region.</summary>
    private sealed class Recorder(CancellationTokenSource? cancelAtFirstRegion = null) : NullScanListener
    {
        public List<IReadOnlyList<RecoveredItem>> Found { get; } = [];
        public override void OnItemsFound(IReadOnlyList<RecoveredItem> items) => Found.Add(items);
        /// <summary>
        /// Cancelling from the region callback makes Run throw before the deep scan finishes.
        /// </summary>
        public override void OnRegionScanned(long offset, long length) => cancelAtFirstRegion?.Cancel();
    }

    [Fact]
    public void SavedSearchContinuesWhereItStopped()
    {
        using var dir = new TempDir();
        var image = Tool.Fat(dir, "fat.img", 16);
        byte[] early = Samples.Jpeg(4000, 61), late = Samples.Jpeg(4000, 62);
        Tool.Copy(image, Samples.Random(2000, 63), "/LETTER.TXT");
        Tool.Copy(image, early, "/EARLY.JPG");
        // The 6 MiB filler separates the two JPEGs; the test expects EARLY.JPG to be found before
        // the cancel and LATE.JPG only after resuming.
        Tool.Copy(image, Samples.Random(6 << 20, 64), "/FILLER.BIN");
        Tool.Copy(image, late, "/LATE.JPG");
        foreach (var name in new[] { "/LETTER.TXT", "/EARLY.JPG", "/LATE.JPG" }) Tool.Delete(image, name);
        foreach (var name in new[] { "ARLY   JPG", "ATE    JPG" })
            Tool.Patch(image, Tool.Find(image, System.Text.Encoding.ASCII.GetBytes(name)) - 1, [0xE5, .. new byte[31]]);

        // The first search is cancelled after its first deep-scan region; the App saves it.
        var options = new ScanOptions();
        var cts = new CancellationTokenSource();
        SessionData saved;
        using (var source = new ImageFileSource(image))
        {
            var engine = new ScanEngine(source, options, new Recorder(cts), null);
            Assert.ThrowsAny<OperationCanceledException>(() => engine.Run(cts.Token));
            Assert.True(engine.DeepScanPosition > 0);
            saved = new SessionData
            {
                SourceKind = source.Kind, SourceIdentity = source.Identity, SourceName = source.DisplayName, SourceLength = source.Length,
                QuickScan = options.QuickScan, DeepScan = options.DeepScan, DeepScanFreeSpaceOnly = options.DeepScanFreeSpaceOnly,
                IncludeExistingFiles = options.IncludeExistingFiles, DeepScanTypes = [.. options.DeepScanTypes],
                QuickScanDone = engine.QuickScanDone, CheckDone = engine.CheckDone, DeepScanDone = engine.DeepScanDone,
                DeepScanOffset = engine.DeepScanPosition, Items = engine.Items.Select(SessionItem.From).ToList(),
                Fingerprint = SessionStore.Fingerprint(source),
            };
        }
        var path = dir.File("search" + SessionStore.Extension);
        SessionStore.Save(path, saved);

        // Continued the way the start page does it.
        var data = SessionStore.Load(path);
        // Saved items are reused only when the quick scan had finished.
        var resume = new ScanResumeState
        {
            Items = data.QuickScanDone ? data.Items.Select(i => i.ToItem()).ToList() : [],
            QuickScanDone = data.QuickScanDone, CheckDone = data.CheckDone, DeepScanOffset = data.DeepScanOffset,
        };
        var recorder = new Recorder();
        using (var source = new ImageFileSource(data.SourceIdentity))
        {
            Assert.Equal(data.Fingerprint, SessionStore.Fingerprint(source));
            new ScanEngine(source, SessionStore.OptionsOf(data), recorder, resume).Run(CancellationToken.None);
        }

        var before = saved.Items.Select(i => i.Id).ToList();
        // The first batch the resumed run reports must be the saved items, in their saved order.
        Assert.Equal(before, recorder.Found[0].Select(i => i.Id));
        var all = recorder.Found.SelectMany(b => b).ToList();
        Assert.Equal(all.Count, all.Select(i => i.Id).Distinct().Count());
        // Only LETTER.TXT keeps a directory entry, and its lost first letter shows as "_".
        Assert.Equal(["_ETTER.TXT"], all.Where(i => i.Origin == ItemOrigin.FileSystem).Select(i => i.Name));
        var added = all.Skip(before.Count).ToList();
        // New finds must start at or after the saved offset and get ids above every saved one.
        Assert.All(added, i => Assert.True(i.FirstOffset >= data.DeepScanOffset && i.Id > before.Max()));
        Assert.Equal(late, Scan.ReadBack(image, Assert.Single(added)));
        Assert.Equal(early, Scan.ReadBack(image, Assert.Single(all, i => i.Origin == ItemOrigin.DeepScan && i.Id <= before.Max())));

        // Changing 8 bytes at offset 3 must change the fingerprint.
        Tool.Patch(image, 3, "CHANGED!"u8.ToArray());
        using (var changed = new ImageFileSource(image))
            Assert.NotEqual(data.Fingerprint, SessionStore.Fingerprint(changed));
    }

    [Fact]
    public void FileThatIsNotASavedSearchIsRefused()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("a.oorecovery"), "not json");
        File.WriteAllText(dir.File("b.oorecovery"), "{\"Items\":[]}");
        // Text that is not JSON fails in the deserializer; JSON without the session's data fails
        // the store's own check.
        Assert.Throws<JsonException>(() => SessionStore.Load(dir.File("a.oorecovery")));
        Assert.Throws<InvalidDataException>(() => SessionStore.Load(dir.File("b.oorecovery")));
    }
}
