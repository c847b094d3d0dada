/*
 * Test helpers that build disk images and sample files, then run the scan engine over them. A test
 * makes a TempDir, formats a FAT image with Tool.Fat, adds or removes Samples bytes through mtools
 * with Tool.Copy and Tool.Delete, can overwrite raw bytes with Tool.Patch at an offset found by
 * Tool.Find, and then checks results with Scan.Run and Scan.ReadBack. BytesReader and FlakySource
 * feed parsers and the engine from memory, and FlakySource throws inside a chosen byte range so
 * tests can exercise read failures.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using BribeRio.Recovery.Core;
using BribeRio.Recovery.Core.Content;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.Core.Tests;

/// <summary>A scratch folder for the images a test makes; deleted afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own new folder under the system temp path, prefixed "briberio-".
    /// Dispose deletes it recursively, along with everything inside.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("briberio-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, true);
}

internal static class Tool
{
    /// <summary>Runs a Debian tool (mkfs.vfat, mcopy, sfdisk …) and fails the test on a nonzero exit.</summary>
    public static void Run(string file, string? stdin, params string[] args)
    {
        // Standard input is redirected only when text is supplied. With a null stdin, the child
        // inherits the parent's input.
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = stdin is not null };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // This is set for every tool run. mtools reads it to skip its sanity checks on the image.
        psi.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var p = Process.Start(psi)!;
        if (stdin is not null) { p.StandardInput.Write(stdin); p.StandardInput.Close(); }
        // Stderr is read asynchronously while stdout is drained synchronously, so the child cannot
        // stall on a full pipe that nobody reads. The error text is used only when the exit code
        // is nonzero.
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {string.Join(' ', args)}: {err.Result}");
    }

    /// <summary>A FAT image of the given size in MiB, made by mkfs.vfat.</summary>
    public static string Fat(TempDir dir, string name, int mib, params string[] mkfsArgs)
    {
        var path = dir.File(name);
        // The file is sized before mkfs.vfat formats it to fill that space. The 1024L keeps the
        // product in long, so 32 MiB gives 33,554,432 bytes without int overflow.
        using (var f = System.IO.File.Create(path)) f.SetLength(mib * 1024L * 1024);
        // The caller's mkfs options come first and the image path comes last.
        Run("mkfs.vfat", null, [.. mkfsArgs, path]);
        return path;
    }

    public static void Copy(string image, byte[] content, string target)
    {
        // mcopy copies from a host file, so the bytes pass through a sibling ".put" file. The "::"
        // prefix marks the target as a path inside the image.
        var tmp = image + ".put";
        System.IO.File.WriteAllBytes(tmp, content);
        Run("mcopy", null, "-i", image, tmp, "::" + target);
        System.IO.File.Delete(tmp);
    }

    public static void Delete(string image, string target) => Run("mdel", null, "-i", image, "::" + target);

    /// <summary>Writes bytes into a file at an offset, like dd conv=notrunc.</summary>
    public static void Patch(string path, long offset, byte[] bytes)
    {
        // FileMode.Open does not truncate, so bytes outside the patched range stay as they were.
        // Writing past the end extends the file.
        using var f = new FileStream(path, FileMode.Open, FileAccess.Write);
        f.Position = offset;
        f.Write(bytes);
    }

    /// <summary>Offset of the first occurrence of a byte pattern in a file.</summary>
    public static long Find(string path, byte[] pattern)
    {
        var all = System.IO.File.ReadAllBytes(path);
        // The whole file is loaded into memory. The result is -1 when the pattern does not occur.
        return all.AsSpan().IndexOf(pattern);
    }
}

internal static class Scan
{
    /// <summary>Runs the engine as the App does, over an image file, and returns its items.</summary>
    public static (ScanEngine Engine, IReadOnlyList<RecoveredItem> Items) Run(string image, ScanOptions options, ScanResumeState? resume = null, CancellationToken token = default)
    {
        using var source = new ImageFileSource(image);
        // NullScanListener receives the engine's listener calls without any effect. A non-null
        // resume state lets a test continue a scan from a saved state.
        var engine = new ScanEngine(source, options, new NullScanListener(), resume);
        engine.Run(token);
        return (engine, engine.Items);
    }

    public static ScanOptions Quick(bool existing = false) => new() { DeepScan = false, IncludeExistingFiles = existing };

    public static byte[] ReadBack(string image, RecoveredItem item)
    {
        using var source = new ImageFileSource(image);
        var data = new byte[item.Size];
        // The reader must return exactly item.Size bytes from offset 0. A short read fails the
        // test instead of returning zero-padded data.
        Assert.Equal(data.Length, new ItemReader(source, item, null).ReadAt(0, data));
        return data;
    }
}

/// <summary>Small files that pass the format parsers, built byte by byte.</summary>
internal static class Samples
{
    public static byte[] Random(int length, int seed)
    {
        var b = new byte[length];
        new Random(seed).NextBytes(b);
        return b;
    }

    /// <summary>SOI, APP0, DQT, SOF0, DHT, SOS, entropy data without 0xFF, EOI.</summary>
    public static byte[] Jpeg(int entropy, int seed = 1)
    {
        var m = new MemoryStream();
        void Segment(byte marker, int length)
        {
            // The big-endian length field counts its own two bytes. For example, 65 payload bytes
            // are written as 0x00 0x43. Seeding each payload with seed+marker makes the segments
            // differ from each other.
            m.Write([0xFF, marker, (byte)((length + 2) >> 8), (byte)(length + 2)]);
            m.Write(Random(length, seed + marker));
        }
        m.Write([0xFF, 0xD8]);
        Segment(0xE0, 14);
        Segment(0xDB, 65);
        Segment(0xC0, 15);
        Segment(0xC4, 30);
        Segment(0xDA, 10);
        // Every 0xFF in the entropy data becomes 0xFE, so the first 0xFF after the SOS header is
        // the EOI marker.
        m.Write(Random(entropy, seed).Select(b => b == 0xFF ? (byte)0xFE : b).ToArray());
        m.Write([0xFF, 0xD9]);
        return m.ToArray();
    }

    public static byte[] Png(int data, int seed = 2)
    {
        var m = new MemoryStream();
        m.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        // Per the PNG standard, this is width 16, height 16, bit depth 8, colour type 2
        // (truecolour), and zero compression, filter and interlace.
        Chunk(m, "IHDR", [0, 0, 0, 16, 0, 0, 0, 16, 8, 2, 0, 0, 0]);
        Chunk(m, "IDAT", Random(data, seed));
        Chunk(m, "IEND", []);
        return m.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var t = Encoding.ASCII.GetBytes(type);
        // The big-endian length counts only the data, not the type or the CRC.
        s.Write([(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length]);
        s.Write(t);
        s.Write(data);
        // The CRC is taken over the type bytes and then the data, as PNG requires.
        uint crc = Crc32.Update(Crc32.Compute(t), data);
        s.Write([(byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc]);
    }

    public static byte[] Pdf()
    {
        var body = "%PDF-1.4\n1 0 obj\n<< /Type /Catalog >>\nendobj\n";
        // ASCII gives one byte per character, so the body length is the byte offset of "xref" that
        // startxref must point to. Object 1 sits at offset 9, right after "%PDF-1.4\n".
        int xref = body.Length;
        var text = body + "xref\n0 2\n0000000000 65535 f \n0000000009 00000 n \ntrailer\n<< /Size 2 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n";
        return Encoding.ASCII.GetBytes(text);
    }

    /// <summary>A zip holding the parts of a Word document.</summary>
    public static byte[] Docx()
    {
        var m = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. Disposal writes the
        // central directory before ToArray runs.
        using (var zip = new ZipArchive(m, ZipArchiveMode.Create, true))
        {
            Add(zip, "[Content_Types].xml", "<Types/>", CompressionLevel.Optimal);
            // 200 repeats of the text give 3,200 compressible characters. With app.xml stored
            // uncompressed, the zip holds both deflated and stored entries.
            Add(zip, "word/document.xml", "<w:document>" + string.Concat(Enumerable.Repeat("Hello recovery. ", 200)) + "</w:document>", CompressionLevel.Optimal);
            Add(zip, "docProps/app.xml", "<Properties/>", CompressionLevel.NoCompression);
        }
        return m.ToArray();
    }

    private static void Add(ZipArchive zip, string name, string text, CompressionLevel level)
    {
        using var s = zip.CreateEntry(name, level).Open();
        s.Write(Encoding.UTF8.GetBytes(text));
    }
}

/// <summary>Parser input from memory, with or without a known length.</summary>
internal sealed class BytesReader(byte[] data, bool knownLength = true) : IRandomReader
{
    /// <summary>
    /// Passing knownLength false reports a null Length, for testing parsers on input of unknown
    /// size.
    /// </summary>
    public long? Length => knownLength ? data.Length : null;

    public int ReadAt(long pos, Span<byte> buffer)
    {
        // Reads at or past the end return 0. A read near the tail returns only the bytes that
        // remain.
        if (pos >= data.Length) return 0;
        int n = (int)Math.Min(buffer.Length, data.Length - pos);
        data.AsSpan((int)pos, n).CopyTo(buffer);
        return n;
    }
}

/// <summary>A source in memory whose reads throw IOException inside [BadStart, BadEnd).</summary>
internal sealed class FlakySource(byte[] data, long badStart = 0, long badEnd = 0) : IBlockSource
{
    public long Length => data.Length;
    public int SectorSize => 512;
    public string Identity { get; init; } = "memory:flaky";
    public string DisplayName => "flaky";
    public SourceKind Kind => SourceKind.Memory;
    public List<long> Reads { get; } = [];

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset >= data.Length) return 0;
        int n = (int)Math.Min(buffer.Length, data.Length - offset);
        // The read throws when [offset, offset+n) overlaps [badStart, badEnd). With 512 and 1024,
        // a 512-byte read at 0 succeeds but a 1024-byte read at 0 throws. The default 0,0 never
        // throws.
        if (offset < badEnd && offset + n > badStart) throw new IOException("bad sector");
        // Only reads that succeed are logged, in the order they happen.
        Reads.Add(offset);
        data.AsSpan((int)offset, n).CopyTo(buffer);
        return n;
    }

    public void Dispose() { }
}
