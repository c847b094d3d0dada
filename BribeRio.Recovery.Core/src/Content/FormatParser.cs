using BribeRio.Recovery.Core.FileSystems;
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Content;

/// <summary>Outcome of a format parse: a byte length estimate, an integrity verdict and optional reason.</summary>
public sealed record FormatResult(long Length, Integrity Integrity, string TypeKey, string Extension, string? Note = null);

/// <summary>
/// Structural parser for one file format. Parsers read through <see cref="IRandomReader"/>
/// (item or clone) and never depend on live volume geometry.
/// </summary>
public interface IFormatParser
{
    string Key { get; }
    /// <summary>Maximum supported file size; larger candidates are not attempted.</summary>
    long MaxLength { get; }
    /// <summary>Cheap header check used for scanning and to choose a parser by name.</summary>
    bool MatchesHeader(ReadOnlySpan<byte> head);
    /// <param name="limit">Read limit (the recovered length). Returns null when no file start could be validated within it.</param>
    FormatResult? Parse(IRandomReader reader, long limit);
}

public static class FormatParsers
{
    public static readonly IFormatParser Jpeg = new JpegParser();
    public static readonly IFormatParser Png = new PngParser();
    public static readonly IFormatParser Pdf = new PdfParser();
    public static readonly IFormatParser Zip = new ZipParser();

    public static IReadOnlyList<IFormatParser> All { get; } = [Jpeg, Png, Pdf, Zip];

    public static IFormatParser? ForKey(string key) => All.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The extension is matched without a dot, in any case. Zip-container document formats all
    /// share the zip parser.
    /// </summary>
    public static IFormatParser? ForExtension(string extension) => extension.ToLowerInvariant() switch
    {
        "jpg" or "jpe" or "jpeg" or "jfif" => Jpeg,
        "png" => Png,
        "pdf" => Pdf,
        "zip" or "odp" or "odt" or "ods" or "jar" or "apk" or "docx" or "xlsx" or "xlsm" or "pptx" or "dotx" or "epub" => Zip,
        _ => null,
    };

    /// <summary>Does the head look like the start of any supported file.</summary>
    public static bool LooksLikeFileStart(ReadOnlySpan<byte> head)
    {
        foreach (var p in All)
            if (p.MatchesHeader(head)) return true;
        return false;
    }

    /// <summary>
    /// First sector after <paramref name="from"/> (up to <paramref name="to"/>) that holds a file-format start
    /// or begins a zero run of <paramref name="zeroSectors"/> sectors; -1 if none.
    /// Used by the parsers to bound where an unterminated file can be considered complete.
    /// </summary>
    internal static long NextStop(ByteCursor c, long from, long to, bool anySignature, int zeroSectors)
    {
        Span<byte> buf = stackalloc byte[64];
        // The scan begins at the first 512-byte boundary strictly after from. With from=1000 it
        // starts at 1024, and with from=1024 it starts at 1536.
        for (var p = (from / 512 + 1) * 512; p <= to; p += 512)
        {
            var read = c.Read(p, buf);
            // Fewer than 16 readable bytes ends the search with no stop.
            if (read < 16) return -1;
            var head = buf[..read];
            // With anySignature false, only a PDF header counts, so embedded images inside a PDF
            // do not end it.
            if (anySignature ? LooksLikeFileStart(head) : Pdf.MatchesHeader(head)) return p;
            // a long enough zero run also ends the file
            if (head.IndexOfAnyExcept((byte)0) < 0 && IsZeroRun(c, p, zeroSectors)) return p;
        }
        return -1;
    }

    private static bool IsZeroRun(ByteCursor c, long p, int sectors)
    {
        Span<byte> s = stackalloc byte[512];
        for (var i = 0; i < sectors; i++)
        {
            // A short sector read breaks the run.
            if (c.Read(p + i * 512L, s) < 512 || s.IndexOfAnyExcept((byte)0) >= 0) return false;
        }
        return true;
    }
}

/// <summary>
/// JPEG: SOI (FF D8 FF, then a marker byte), marker walk with segment lengths,
/// entropy scan to EOI. Unknown marker or broken segment → Damaged once SOF and SOS were seen,
/// otherwise no file; reaching EOI after SOF and SOS → Valid.
/// </summary>
internal sealed class JpegParser : IFormatParser
{
    public string Key => "jpeg";
    public long MaxLength => 256L * 1024 * 1024;

    /// <summary>
    /// The fourth byte must be a marker code, meaning at least 0xC0 and not fill 0xFF.
    /// </summary>
    public bool MatchesHeader(ReadOnlySpan<byte> h)
        => h.Length >= 4 && h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF && h[3] >= 0xC0 && h[3] != 0xFF;

    public FormatResult? Parse(IRandomReader reader, long limit)
    {
        var c = new ByteCursor(reader, 256 * 1024);
        // At() returns a negative value past the readable data. Callers treat that as TRUNCATED.
        if (c.At(0) != 0xFF || c.At(1) != 0xD8 || c.At(2) != 0xFF) return null;

        long p = 2; bool sof = false, sos = false;
        while (p < limit)
        {
            var b = c.At(p);
            if (b < 0) return End(p, sof, sos, "TRUNCATED");
            if (b != 0xFF) return End(p, sof, sos, "BROKEN");
            while (c.At(p) == 0xFF) p++;     // marker fill
            var m = c.At(p);
            if (m < 0) return End(p, sof, sos, "TRUNCATED");
            // markerStart points at the last 0xFF before the marker byte, so BROKEN lengths end
            // before the bad marker.
            var markerStart = p - 1;
            p++;

            if (m == 0xD9)                                // EOI
            {
                if (sof && sos) return new(p, Integrity.Valid, Key, "jpg");
                // An EOI after SOS but without SOF is Damaged INCOMPLETE. An EOI before any SOS is
                // not a file at all.
                return sos ? new(p, Integrity.Damaged, Key, "jpg", "INCOMPLETE") : null;
            }
            // TEM and RST0 to RST7 carry no length field.
            if (m == 0x01 || m is >= 0xD0 and <= 0xD7) continue;        // standalone
            // A second SOI inside the stream ends the file as BROKEN.
            if (m == 0xD8 || !ValidMarker(m)) return End(markerStart, sof, sos, "BROKEN");

            // The length counts its own two bytes, so values below 2 are impossible. A failed read
            // lands there too.
            var len = c.BE16(p);
            if (len < 2) return End(markerStart, sof, sos, "BROKEN");
            // C4 (DHT), C8 and CC (DAC) share the SOF range but are not frame headers.
            if (m is >= 0xC0 and <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) sof = true;
            p += len;
            if (m != 0xDA) continue;

            // Entropy scan. Without a known length (whole-volume clone) the scan also ends at the
            // next file start or zero sector.
            sos = true;
            var unbounded = reader.Length is null;
            for (; ; )
            {
                var ff = c.IndexOf(p, 0xff, limit);
                if (unbounded)
                {
                    // Starting at p-1 lets a sector that begins exactly at p be tested. The search
                    // never passes the next 0xFF.
                    var stop = FormatParsers.NextStop(c, p - 1, ff < 0 ? limit : ff, true, 1);
                    if (stop >= 0) return End(stop, sof, sos, "TRUNCATED");
                }
                if (ff < 0) return End(Math.Min(limit, reader.Length ?? limit), sof, sos, "TRUNCATED");
                var e = c.At(ff + 1);
                if (e < 0) return End(ff, sof, sos, "TRUNCATED");
                // FF00 is a stuffed data byte and RSTn sits inside scan data. Both are skipped as
                // a pair.
                if (e is 0x00 or >= 0xD0 and <= 0xD7) { p = ff + 2; continue; }
                // FF FF is fill, so the second FF is re-examined as a possible marker prefix.
                if (e == 0xFF) { p = ff + 1; continue; }
                p = ff; break;          // marker found; the outer loop validates it
            }
        }
        // Reaching limit without EOI is reported as TOO_LARGE, but only once SOF and SOS were
        // seen.
        return End(p, sof, sos, "TOO_LARGE");
    }

    private static bool ValidMarker(int m)
        => m is >= 0xC0 and <= 0xCF or (>= 0xD8 and <= 0xDF) or (>= 0xE0 and <= 0xEF) or (>= 0xF0 and <= 0xFE);

    /// <summary>
    /// Without both SOF and SOS, any ending means no file was found rather than a damaged one.
    /// </summary>
    private FormatResult? End(long p, bool sof, bool sos, string note) =>
        (!sos || !sof || p <= 2) ? null : new(p, Integrity.Damaged, Key, "jpg", note);
}

/// <summary>
/// PNG: signature, chunks with length + 4-byte type; CRC over type+data. IHDR must come first;
/// any CRC mismatch → entire file Damaged, IEND without CRC errors → Valid.
/// </summary>
internal sealed class PngParser : IFormatParser
{
    private static readonly byte[] Sig = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public string Key => "png";
    public long MaxLength => 256L * 1024 * 1024;

    public bool MatchesHeader(ReadOnlySpan<byte> h) => h.Length >= 8 && h[..8].SequenceEqual(Sig);

    public FormatResult? Parse(IRandomReader reader, long limit)
    {
        var c = new ByteCursor(reader, 256 * 1024);
        Span<byte> s = stackalloc byte[8];
        if (c.Read(0, s) < 8 || !s.SequenceEqual(Sig)) return null;

        long p = 8; var first = true; var crcErr = false;
        var buf = new byte[64 * 1024];
        Span<byte> type = stackalloc byte[4];
        while (p < limit)
        {
            var len = c.BE32(p);
            // Until the first chunk is accepted, every failure returns null. After it, failures
            // become Damaged.
            if (len < 0) return first ? null : new(p, Integrity.Damaged, Key, "png", "TRUNCATED");
            if (len > int.MaxValue) return first ? null : new(p, Integrity.Damaged, Key, "png", "BROKEN");
            if (c.Read(p + 4, type) < 4) return first ? null : new(p, Integrity.Damaged, Key, "png", "TRUNCATED");
            // Chunk type bytes must be ASCII letters. Anything below 'A', between 'Z' and 'a', or
            // above 'z' is BROKEN.
            foreach (var b in type)
                if (b is < 65 or > 90 and (< 97 or > 122)) return first ? null : new(p, Integrity.Damaged, Key, "png", "BROKEN");
            if (first && !type.SequenceEqual("IHDR"u8)) return null;
            first = false;

            // CRC over type + data, streamed in chunks.
            var crc = Crc32.Update(0, type);
            for (long d = p + 8, rem = len; rem > 0;)
            {
                var read = c.Read(d, buf.AsSpan(0, (int)Math.Min(buf.Length, rem)));
                if (read <= 0) return new(d, Integrity.Damaged, Key, "png", "TRUNCATED");
                crc = Crc32.Update(crc, buf.AsSpan(0, read));
                d += read; rem -= read;
            }
            var stored = c.BE32(p + 8 + len);
            if (stored < 0) return new(p + 8 + len, Integrity.Damaged, Key, "png", "TRUNCATED");
            // A CRC mismatch does not stop the walk. It is remembered and decides the verdict at
            // IEND.
            if ((uint)stored != crc) crcErr = true;

            // 12 covers length, type and CRC. An empty IEND advances p by exactly 12.
            p += 12 + len;
            if (type.SequenceEqual("IEND"u8))
                return new(p, crcErr ? Integrity.Damaged : Integrity.Valid, Key, "png", crcErr ? "CRC" : null);
        }
        return new(Math.Min(p, limit), Integrity.Damaged, Key, "png", "TOO_LARGE");
    }
}

/// <summary>
/// PDF: header; with a known length the last %%EOF in the final 4 KiB decides, Valid if its startxref
/// checks out. No %%EOF → Damaged (NO_EOF); broken start → null. Without a known length, incremental
/// updates are followed while their %%EOF passes the startxref check.
/// </summary>
internal sealed partial class PdfParser : IFormatParser
{
    public string Key => "pdf";
    public long MaxLength => 512L * 1024 * 1024;

    public bool MatchesHeader(ReadOnlySpan<byte> h)
        => h.Length >= 8 && h[..5].SequenceEqual("%PDF-"u8) && h[5] is (byte)'1' or (byte)'2' && h[6] == '.';

    public FormatResult? Parse(IRandomReader reader, long limit)
    {
        var c = new ByteCursor(reader, 256 * 1024);
        Span<byte> s = stackalloc byte[8];
        if (c.Read(0, s) < 8 || !MatchesHeader(s)) return null;

        if (reader.Length is { } end)
        {
            // Exact length: the candidates lie in a bounded tail window → a single scan, no boundaries.
            long last = -1, from = Math.Max(0, end - 4096);
            for (; ; )
            {
                var eof = c.IndexOf(from, "%%EOF"u8, end);
                if (eof < 0) break;
                last = eof; from = eof + 5;
            }
            if (last < 0) return new(end, Integrity.Damaged, Key, "pdf", "NO_EOF");
            return new(end, CheckStartXref(c, last) ? Integrity.Valid : Integrity.Damaged, Key, "pdf",
                CheckStartXref(c, last) ? null : "XREF");
        }

        // No length (whole-volume clone): scan for %%EOF up to the next PDF start or a 128-sector zero run;
        // after an accepted %%EOF followed by more content, the bound is extended by 32 MiB.
        long firstEof = -1, lastEof = -1, scan = 8, bound = limit;
        while (scan < bound)
        {
            var eof = c.IndexOf(scan, "%%EOF"u8, bound);
            // Only a PDF header or 128 zero sectors (64 KiB) end the file before the next %%EOF.
            var stop = FormatParsers.NextStop(c, scan, eof < 0 ? bound : eof,
                anySignature: false, zeroSectors: 128);
            if (stop >= 0)
            {
                // A gap after an accepted %%EOF closes the file at that %%EOF. A gap before any
                // %%EOF gives NO_EOF.
                if (firstEof >= 0) break;                           // good content before the gap
                return new(stop, Integrity.Damaged, Key, "pdf", "NO_EOF");
            }
            if (eof < 0) break;
            var p = eof + 5;
            // An optional CR and LF after %%EOF are included in the reported length.
            if (c.At(p) == 13) p++;
            if (c.At(p) == 10) p++;
            // A later %%EOF whose startxref fails is skipped, and the scan continues past it.
            if (firstEof >= 0 && !CheckStartXref(c, eof)) { scan = eof + 5; continue; }   // internal one
            firstEof = p; lastEof = eof;
            scan = p;
            long t = p;                                             // another window behind it?
            while (c.At(t) is (byte)' ' or (byte)'\r' or (byte)'\n' or (byte)'\t') t++;
            var next = c.At(t);
            // A digit, 'x' or '%' after the marker is taken as possible further content. The bound
            // becomes 32 MiB past this %%EOF, capped at limit, and is not added to the previous
            // bound.
            if (next is >= (byte)'0' and <= (byte)'9' or (byte)'x' or (byte)'%') bound = Math.Min(limit, p + 32 * 1024 * 1024);
            else break;
        }
        if (firstEof < 0) return null;
        var xref = CheckStartXref(c, lastEof);
        // The length is the end of the last accepted %%EOF line, and the verdict comes from that
        // line's startxref.
        return new(firstEof, xref ? Integrity.Valid : Integrity.Damaged, Key, "pdf", xref ? null : "XREF");
    }
}
