/*
 * Tests RecoveryExporter end to end. Scanned builds a FAT image labelled PHOTOS with a deleted
 * letter and a JPEG whose directory entry is wiped, then scans it. Export writes the items with
 * fixed options under a run folder. The tests check folder layout, SHA-256 hashes, counts and
 * reports, a partly overwritten letter, a second run's folder name, and an item whose folder
 * cannot be made.
 */
using System.Security.Cryptography;
using BribeRio.Recovery.Core.Export;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.Core.Tests;

public class ExportTests
{
    private static readonly byte[] Letter = Samples.Random(7000, 51), Photo = Samples.Jpeg(6000, 52);

    /// <summary>A FAT volume labelled PHOTOS with a deleted letter (in Docs unless a folder is
    /// given) and a JPEG whose directory entry is wiped, scanned with the deep scan.</summary>
    private static (string Image, IReadOnlyList<RecoveredItem> Items) Scanned(TempDir dir, Action<string>? change = null, string folder = "/Docs")
    {
        var image = Tool.Fat(dir, "fat.img", 8, "-n", "PHOTOS");
        if (folder.Length > 0) Tool.Run("mmd", null, "-i", image, "::" + folder);
        Tool.Copy(image, Letter, folder + "/Letter to Anna.txt");
        Tool.Copy(image, Photo, "/WIPED.JPG");
        Tool.Delete(image, folder + "/Letter to Anna.txt");
        Tool.Delete(image, "/WIPED.JPG");
        // Leaves only the deleted marker in the JPEG's entry, so the photo is found only by
        // carving.
        Tool.Patch(image, Tool.Find(image, "IPED   JPG"u8.ToArray()) - 1, [0xE5, .. new byte[31]]);
        // Runs after both deletions and before the scan, so a change can reuse the freed clusters.
        change?.Invoke(image);
        return (image, Scan.Run(image, new ScanOptions()).Items);
    }

    private static ExportSummary Export(string image, IReadOnlyList<RecoveredItem> items, string target, Func<string, string>? folderName = null)
    {
        using var source = new ImageFileSource(image);
        var options = new ExportOptions
        {
            TargetFolder = target,
            RunFolderName = "BribeRio Recovery 2026-12-14 10-30",
            FolderName = folderName ?? (s => s == "$deep" ? "Deep scan" : s),
            Texts = ReportTexts.English,
            SourceName = "fat.img",
        };
        return new RecoveryExporter().Export(source, items, options, null, CancellationToken.None);
    }

    [Fact]
    public void DeletedAndCarvedFilesAreSavedUnderTheirPlacesWithReports()
    {
        using var dir = new TempDir();
        var (image, items) = Scanned(dir);

        var summary = Export(image, items, dir.File("out"));

        var run = dir.File("out/BribeRio Recovery 2026-12-14 10-30");
        Assert.Equal(run, summary.RootFolder);
        // The volume label forms the first folder, followed by the item's folder path.
        Assert.Equal(Letter, File.ReadAllBytes(Path.Combine(run, "PHOTOS/Docs/Letter to Anna.txt")));
        Assert.Equal(Photo, File.ReadAllBytes(Path.Combine(run, "Deep scan/JPG/IMG_00001.jpg")));
        // Hashes appear in export order, the letter before the photo.
        Assert.Equal([Convert.ToHexStringLower(SHA256.HashData(Letter)), Convert.ToHexStringLower(SHA256.HashData(Photo))], summary.Files.Select(f => f.Sha256));
        Assert.Equal((2, 0, 0), (summary.Saved, summary.Partial, summary.Failed));
        foreach (var report in new[] { summary.ReportHtml!, summary.ReportCsv! })
        {
            var text = File.ReadAllText(report);
            Assert.Contains("Letter to Anna.txt", text);
            Assert.Contains("IMG_00001.jpg", text);
        }
        Assert.Equal(Path.Combine(run, "Report.csv"), summary.ReportCsv);
    }

    [Fact]
    public void OverwrittenItemIsSavedWithProblemsAndSecondRunGetsItsOwnFolder()
    {
        using var dir = new TempDir();
        // A new file takes the first free clusters: part of the deleted letter's.
        var (image, items) = Scanned(dir, img => Tool.Copy(img, Samples.Random(3000, 53), "/NEW.BIN"));
        var letter = items.Where(i => i.Name == "Letter to Anna.txt").ToList();
        Assert.Equal(Prospect.PartlyOverwritten, letter[0].Prospect);

        var first = Export(image, letter, dir.File("out"));
        var before = File.ReadAllBytes(first.ReportCsv!);
        // A second export with the same run folder name gets " (2)" appended and leaves the first
        // report unchanged.
        var second = Export(image, letter, dir.File("out"));

        Assert.Equal(ExportStatus.SavedWithProblems, first.Files[0].Status);
        // Report fields are separated by semicolons: status, name, location, relative path and
        // size.
        Assert.Contains("With limitations;Letter to Anna.txt;PHOTOS › /Docs/Letter to Anna.txt;PHOTOS/Docs/Letter to Anna.txt;7000;", File.ReadAllText(first.ReportCsv!));
        Assert.Contains("data blocks partly or wholly overwritten", File.ReadAllText(first.ReportCsv!));
        Assert.Equal(dir.File("out/BribeRio Recovery 2026-12-14 10-30 (2)"), second.RootFolder);
        Assert.Equal(before, File.ReadAllBytes(first.ReportCsv!));
    }

    [Fact]
    public void ItemWhoseFolderIsBlockedFailsAndIsReported()
    {
        using var dir = new TempDir();
        var (image, items) = Scanned(dir, folder: "");
        // The deep scan's folders are named so that the photo's folder is the letter's path:
        // the letter is saved first, and a file then stands where the folder must go.
        var summary = Export(image, items, dir.File("out"), s => s switch { "$deep" => "PHOTOS", "JPG" => "Letter to Anna.txt", _ => s });

        // The failed photo does not stop the export; it gets a problem text and is reported as
        // "Not saved".
        Assert.Equal([ExportStatus.Saved, ExportStatus.Failed], summary.Files.Select(f => f.Status));
        Assert.False(string.IsNullOrEmpty(summary.Files[1].Problem));
        Assert.Contains("Not saved;IMG_00001.jpg", File.ReadAllText(summary.ReportCsv!));
    }
}
