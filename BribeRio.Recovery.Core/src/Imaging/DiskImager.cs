/*
 * Copies a block source into an image file in 4 MiB chunks while keeping a JSON side map that
 * records how far the copy got, the bad ranges seen and, at the end, the SHA-256 of the image. Run
 * resumes from the map only when it describes the same source and the image is long enough,
 * rehashing the kept prefix so the final hash covers the whole image. The map is rewritten on
 * pause, every three seconds, on cancellation and on completion, each time through a temporary
 * file.
 */
namespace BribeRio.Recovery.Core.Imaging;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Scanning;

public sealed record ImagingProgress(long Done, long Total, double BytesPerSecond, long BadBytes, long Position);

public sealed class ImagingResult
{
    public string ImagePath { get; init; } = "";
    public string MapPath { get; init; } = "";
    public List<Extent> BadRanges { get; } = new();
    public long Bytes { get; set; }
    public long BadBytes { get; set; }
    public string? Sha256 { get; set; }
    public bool Completed { get; set; }
}

/// <summary>Resumable sector-by-sector disk imager with a bad-range map.</summary>
public sealed class DiskImager
{
    private const int Chunk = 4 * 1024 * 1024;

    /// <summary>
    /// Raised with the offset and length of each unreadable range the reader reports during this
    /// run; ranges restored from a map are not raised again.
    /// </summary>
    public event Action<long, long>? BadRange;
    public event Action<long, long>? RangeCopied;

    public static string MapPathFor(string imagePath) => imagePath + ".map.json";

    public ImagingResult Run(IBlockSource source, string imagePath, PauseGate pause, IProgress<ImagingProgress>? progress, CancellationToken token)
    {
        string mapPath = MapPathFor(imagePath);
        var result = new ImagingResult { ImagePath = imagePath, MapPath = mapPath };
        ImageMap? map = LoadMap(mapPath);
        long pos = 0;
        // Resume only if the map names the same source identity and length and the image holds at
        // least the saved position; otherwise a fresh map is used and pos stays 0, so the file is
        // truncated to empty below.
        if (map != null && map.Source == source.Identity && map.Length == source.Length && File.Exists(imagePath) && new FileInfo(imagePath).Length >= map.Position)
        {
            pos = map.Position;
            foreach (long[] r in map.BadRanges) result.BadRanges.Add(new Extent(r[0], r[1]));
        }
        else
            map = new ImageMap { Source = source.Identity, Length = source.Length };

        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[Chunk];
        using var fs = new FileStream(imagePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1 << 20);
        // resume: rehash existing data from the start so the hash stays continuous
        if (pos > 0)
        {
            fs.Position = 0;
            long remaining = pos;
            while (remaining > 0)
            {
                int n = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (n <= 0) break;
                hasher.AppendData(buffer, 0, n);
                remaining -= n;
            }
        }
        // Drops any bytes past the saved position, since the map does not cover them, and new
        // writes continue from there.
        fs.SetLength(pos);
        fs.Position = pos;

        var reader = new TolerantReader(source);
        reader.BadRange += (o, l) =>
        {
            result.BadRanges.Add(new Extent(o, l));
            BadRange?.Invoke(o, l);
        };
        var sw = Stopwatch.StartNew();
        var mapClock = Stopwatch.StartNew();
        long done = pos, doneThisRun = 0;
        try
        {
            while (done < source.Length)
            {
                token.ThrowIfCancellationRequested();
                if (pause.IsPaused)
                {
                    // Saving before blocking lets a process killed while paused resume from this
                    // point.
                    SaveMap(mapPath, map, done, result, false, null);
                    fs.Flush();
                    pause.Wait(token);
                }
                // The last chunk is shortened: a 10 MiB source is read as 4, 4 and 2 MiB.
                int n = (int)Math.Min(Chunk, source.Length - done);
                reader.Read(done, buffer.AsSpan(0, n));
                fs.Write(buffer, 0, n);
                hasher.AppendData(buffer, 0, n);
                RangeCopied?.Invoke(done, n);
                done += n;
                doneThisRun += n;
                // Speed counts only this run's bytes over this run's time, with the 0.001-second
                // floor avoiding division by zero on the first report.
                if (progress != null)
                    progress.Report(new ImagingProgress(done, source.Length, doneThisRun / Math.Max(0.001, sw.Elapsed.TotalSeconds), result.BadRanges.Sum(r => r.Length), done));
                if (mapClock.ElapsedMilliseconds > 3000)
                {
                    fs.Flush();
                    SaveMap(mapPath, map, done, result, false, null);
                    mapClock.Restart();
                }
            }
            fs.Flush(flushToDisk: true);
            result.Completed = true;
            result.Sha256 = Convert.ToHexStringLower(hasher.GetHashAndReset());
            SaveMap(mapPath, map, done, result, true, result.Sha256);
        }
        catch (OperationCanceledException)
        {
            // The map is saved with the last fully written position before the exception is
            // rethrown, so no result is returned on cancellation.
            fs.Flush();
            SaveMap(mapPath, map, done, result, false, null);
            throw;
        }
        result.Bytes = done;
        result.BadBytes = result.BadRanges.Sum(r => r.Length);
        return result;
    }

    private static ImageMap? LoadMap(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<ImageMap>(File.ReadAllText(path)) : null; }
        catch (JsonException) { return null; }
    }

    private static void SaveMap(string path, ImageMap map, long position, ImagingResult result, bool completed, string? sha)
    {
        map.Position = position;
        map.Completed = completed;
        map.Sha256 = sha;
        map.UpdatedUtc = DateTime.UtcNow;
        map.BadRanges = result.BadRanges.Select(r => new[] { r.Offset, r.Length }).ToList();
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
        // Writing to a .tmp file and then moving it over the map means a save interrupted
        // mid-write leaves the previous map intact rather than half-written JSON.
        File.Move(tmp, path, overwrite: true);
    }
}

public sealed class ImageMap
{
    public string Source { get; set; } = "";
    public long Length { get; set; }
    public long Position { get; set; }
    public bool Completed { get; set; }
    public string? Sha256 { get; set; }
    public DateTime UpdatedUtc { get; set; }
    /// <summary>
    /// Each entry is a two-element array of offset then length, as written by SaveMap and read back
    /// in Run.
    /// </summary>
    public List<long[]> BadRanges { get; set; } = new();
}
