using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Export;

/// <summary>
/// Saves recovered items into a new run folder under the target, each under its place
/// (volume and folder path, or the deep scan's type folder), and writes the HTML and CSV
/// reports there. Bytes come only through <see cref="ItemReader"/>, so sparse, resident and
/// compressed items are written as their real content. Nothing already in the target is
/// overwritten: a taken name gets a numbered suffix.
/// </summary>
public sealed class RecoveryExporter
{
    private const int BufferSize = 1 << 20;

    public ExportSummary Export(IBlockSource source, IReadOnlyList<RecoveredItem> items, ExportOptions options, IProgress<ExportProgress>? progress, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        var root = Unique(Path.Combine(options.TargetFolder, Clean(options.RunFolderName)));
        Directory.CreateDirectory(root);
        var summary = new ExportSummary { RootFolder = root };

        var reader = new TolerantReader(source);
        long badBytes = 0;
        reader.BadRange += (_, length) => badBytes += length;
        long bytesTotal = items.Sum(i => i.Size), bytesDone = 0;
        var buffer = new byte[BufferSize];

        for (int n = 0; n < items.Count; n++)
        {
            token.ThrowIfCancellationRequested();
            var item = items[n];
            progress?.Report(new ExportProgress(n, items.Count, bytesDone, bytesTotal, item.Name));
            var file = new ExportedFile { Item = item };
            summary.Files.Add(file);
            badBytes = 0;
            long start = bytesDone;
            try
            {
                var folder = Path.Combine([root, .. PlaceOf(item).Select(s => Clean(options.FolderName(s)))]);
                Directory.CreateDirectory(folder);
                var path = Unique(Path.Combine(folder, Clean(item.Name)));
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                    var input = new ItemReader(source, item, reader);
                    for (long pos = 0; pos < item.Size;)
                    {
                        token.ThrowIfCancellationRequested();
                        int read = input.ReadAt(pos, buffer.AsSpan(0, (int)Math.Min(buffer.Length, item.Size - pos)));
                        if (read <= 0) break;
                        output.Write(buffer, 0, read);
                        hash.AppendData(buffer, 0, read);
                        pos += read;
                        bytesDone += read;
                        progress?.Report(new ExportProgress(n, items.Count, bytesDone, bytesTotal, item.Name));
                    }
                }
                file.SavedPath = path;
                file.BytesWritten = new FileInfo(path).Length;
                file.Sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
                file.Problem = Problems(item, badBytes, options.Texts);
                file.Status = file.Problem is null ? ExportStatus.Saved : ExportStatus.SavedWithProblems;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // This item ends here; the rest are still saved.
                file.Status = ExportStatus.Failed;
                file.Problem = ex.Message;
            }
            bytesDone = start + item.Size;
        }

        summary.Saved = summary.Files.Count(f => f.Status == ExportStatus.Saved);
        summary.Partial = summary.Files.Count(f => f.Status == ExportStatus.SavedWithProblems);
        summary.Failed = summary.Files.Count(f => f.Status == ExportStatus.Failed);
        progress?.Report(new ExportProgress(items.Count, items.Count, bytesTotal, bytesTotal, ""));
        summary.Duration = clock.Elapsed;
        ReportWriter.Write(summary, options);
        return summary;
    }

    /// <summary>Folder segments below the run folder: the volume and the folder path for
    /// file-system items, the type folder ("$deep", "JPG") for carved ones.</summary>
    private static IEnumerable<string> PlaceOf(RecoveredItem item)
    {
        var folder = item.Folder.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return item.Origin == ItemOrigin.DeepScan ? folder : [item.VolumeName, .. folder];
    }

    private static string? Problems(RecoveredItem item, long badBytes, ReportTexts t)
    {
        var problems = new List<string>();
        if (item.Integrity == Integrity.Damaged)
            problems.Add(item.IntegrityNote is null ? t.ProblemDamaged : $"{t.ProblemDamaged} ({item.IntegrityNote})");
        if ((item.Flags & ItemFlags.Truncated) != 0) problems.Add(t.ProblemTruncated);
        if (item.Prospect is Prospect.PartlyOverwritten or Prospect.Overwritten) problems.Add(t.ProblemOverwritten);
        if (badBytes > 0) problems.Add(string.Format(CultureInfo.GetCultureInfo(t.Culture), t.ProblemReadErrors, badBytes));
        return problems.Count == 0 ? null : string.Join("; ", problems);
    }

    private static readonly char[] Invalid = [.. "<>:\"/\\|?*", .. Enumerable.Range(0, 32).Select(i => (char)i)];

    /// <summary>A name without the characters a Windows file name cannot hold; "_" when
    /// nothing is left.</summary>
    private static string Clean(string name)
    {
        var s = string.Concat(name.Split(Invalid)).TrimEnd('.', ' ');
        return s.Length == 0 ? "_" : s;
    }

    /// <summary>The path itself when nothing stands there, else "name (2).ext", "name (3).ext" …</summary>
    private static string Unique(string path)
    {
        string dir = Path.GetDirectoryName(path)!, stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
            path = Path.Combine(dir, $"{stem} ({i}){ext}");
        return path;
    }
}
