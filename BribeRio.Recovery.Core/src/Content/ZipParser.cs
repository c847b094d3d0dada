using System.IO.Compression;
using System.Text;

namespace BribeRio.Recovery.Core.Content;

/// <summary>
/// ZIP and the formats built on it. Walks the local headers, then the central directory to the
/// end-of-central-directory record; checks the CRC-32 of stored and deflated entries; names the
/// result by its content: docx / xlsx / pptx by their Office Open XML parts, odt / ods / odp by
/// the <c>mimetype</c> entry, else zip. No valid first local header → null. Local headers the
/// central directory lists but the walk could not reach → Damaged LOCAL_HEADER(S); a missing or
/// disagreeing central directory → Damaged CENTRAL_DIRECTORY; a CRC mismatch → Damaged CRC;
/// a compression method it cannot check → NotChecked METHOD.
/// </summary>
internal sealed class ZipParser : IFormatParser
{
    private const long LocalSig = 0x04034B50, CentralSig = 0x02014B50, EndSig = 0x06054B50;
    private const long Zip64EndSig = 0x06064B50, Zip64LocatorSig = 0x07064B50, DescriptorSig = 0x08074B50;

    public string Key => "zip";
    public long MaxLength => 512L * 1024 * 1024;

    public bool MatchesHeader(ReadOnlySpan<byte> h)
        => h.Length >= 4 && h[0] == 'P' && h[1] == 'K' && h[2] == 3 && h[3] == 4;

    private sealed record Entry(long Offset, string Name, int Flags, int Method, long Crc, long DataStart, long CompressedSize, long Size);

    public FormatResult? Parse(IRandomReader reader, long limit)
    {
        var c = new ByteCursor(reader, 256 * 1024);
        long end = Math.Min(limit, reader.Length ?? limit);
        var locals = new List<Entry>();
        long p = 0;
        while (c.LE32(p) == LocalSig)
        {
            if (p + 30 > end || c.At(p + 29) < 0) return Overrun(c, reader, p, end, locals);
            var e = ReadLocal(c, p, end);
            if (e is null) break;
            locals.Add(e);
            long next = e.DataStart + e.CompressedSize;
            // A data descriptor follows when flag bit 3 is set, with or without its signature.
            if ((e.Flags & 8) != 0) next += c.LE32(next) == DescriptorSig ? 16 : 12;
            if (next > end) return Overrun(c, reader, p, end, locals);
            p = next;
        }
        if (locals.Count == 0) return null;
        if (p + 4 > end) return Overrun(c, reader, p, end, locals);

        // The central directory should follow the last local entry. If something else stands
        // there, the end record is searched for and the directory it points to is read.
        long cd = p;
        bool walkBroken = false;
        if (c.LE32(p) is not (CentralSig or EndSig or Zip64EndSig))
        {
            long searchEnd = reader.Length ?? (FormatParsers.NextStop(c, p, end, true, 1) is var s and >= 0 ? s : end);
            long eocd = c.IndexOf(p, [0x50, 0x4B, 0x05, 0x06], searchEnd);
            if (eocd < 0) return Result(p, Integrity.Damaged, "CENTRAL_DIRECTORY", locals, c);
            cd = c.LE32(eocd + 16);
            walkBroken = true;
        }

        var central = new List<(long LocalOffset, long Crc, long CompressedSize, long Size)>();
        long q = cd;
        while (q >= 0 && c.LE32(q) == CentralSig)
        {
            int n = c.LE16(q + 28), x = c.LE16(q + 30), k = c.LE16(q + 32);
            if (n < 0 || x < 0 || k < 0) return Overrun(c, reader, p, end, locals);
            central.Add((c.LE32(q + 42), c.LE32(q + 16), c.LE32(q + 20), c.LE32(q + 24)));
            q += 46 + n + x + k;
        }
        if (q >= 0 && c.LE32(q) == Zip64EndSig) q += 12 + c.LE32(q + 4);
        if (q >= 0 && c.LE32(q) == Zip64LocatorSig) q += 20;
        if (q < 0 || c.LE32(q) != EndSig)
        {
            // A directory cut off by the end of the data, or one that is not there at all.
            if (!walkBroken && q + 22 > end) return Overrun(c, reader, p, end, locals);
            return Result(p, Integrity.Damaged, "CENTRAL_DIRECTORY", locals, c);
        }
        long length = q + 22 + c.LE16(q + 20);
        if (length > end) return Overrun(c, reader, p, end, locals);

        var byOffset = locals.ToDictionary(e => e.Offset);
        int missing = central.Count(e => !byOffset.ContainsKey(e.LocalOffset));
        if (walkBroken || missing > 0)
            return Result(length, Integrity.Damaged, missing > 1 ? "LOCAL_HEADERS" : "LOCAL_HEADER", locals, c);
        if (central.Count != locals.Count)
            return Result(length, Integrity.Damaged, "CENTRAL_DIRECTORY", locals, c);

        // Entries written with a data descriptor may carry zero sizes locally; the central
        // directory holds the real values.
        bool cannotCheck = false, crcError = false;
        foreach (var (offset, crc, csize, size) in central)
        {
            var e = byOffset[offset];
            if ((e.Flags & 1) != 0 || e.Method is not (0 or 8)) { cannotCheck = true; continue; }
            if (!CrcMatches(c, e.DataStart, csize, e.Method, crc, size)) crcError = true;
        }
        if (crcError) return Result(length, Integrity.Damaged, "CRC", locals, c);
        return Result(length, cannotCheck ? Integrity.NotChecked : Integrity.Valid, cannotCheck ? "METHOD" : null, locals, c);
    }

    /// <summary>
    /// The archive runs past the readable data (TRUNCATED) or past the parse limit (TOO_LARGE).
    /// Without a known length the file is cut at the next file start or zero sector after the
    /// last entry that was read whole.
    /// </summary>
    private FormatResult Overrun(ByteCursor c, IRandomReader reader, long from, long end, List<Entry> locals)
    {
        if (reader.Length is null && FormatParsers.NextStop(c, from, end, true, 1) is var stop and >= 0)
            return Result(stop, Integrity.Damaged, "TRUNCATED", locals, c);
        return Result(end, Integrity.Damaged, c.At(end) >= 0 ? "TOO_LARGE" : "TRUNCATED", locals, c);
    }

    /// <summary>Null when the header names no file. Its entry may run past <paramref name="end"/>.</summary>
    private static Entry? ReadLocal(ByteCursor c, long p, long end)
    {
        int flags = c.LE16(p + 6), method = c.LE16(p + 8), n = c.LE16(p + 26), x = c.LE16(p + 28);
        long crc = c.LE32(p + 14), csize = c.LE32(p + 18), size = c.LE32(p + 22);
        if (n <= 0) return null;
        var name = new byte[n];
        c.Read(p + 30, name);
        long data = p + 30 + n + x;
        // Without sizes in the header, the data ends at the descriptor whose size field
        // matches the distance to it. With none before the end, the entry runs past it.
        if ((flags & 8) != 0 && csize == 0)
        {
            csize = end + 1 - data;
            for (long d = c.IndexOf(data, [0x50, 0x4B, 0x07, 0x08], end); d >= 0; d = c.IndexOf(d + 1, [0x50, 0x4B, 0x07, 0x08], end))
            {
                if (c.LE32(d + 8) != d - data) continue;
                csize = d - data; crc = c.LE32(d + 4); size = c.LE32(d + 12);
                break;
            }
        }
        return new Entry(p, Encoding.UTF8.GetString(name), flags, method, crc, data, csize, size);
    }

    private static bool CrcMatches(ByteCursor c, long start, long csize, int method, long crc, long size)
    {
        using var raw = new RangeStream(c, start, csize);
        using Stream data = method == 8 ? new DeflateStream(raw, CompressionMode.Decompress) : raw;
        var buf = new byte[64 * 1024];
        uint sum = 0;
        long total = 0;
        try
        {
            for (int n; (n = data.Read(buf)) > 0; total += n)
            {
                sum = Crc32.Update(sum, buf.AsSpan(0, n));
                if (total > size) return false;
            }
        }
        catch (InvalidDataException)
        {
            return false;
        }
        return sum == (uint)crc && total == size;
    }

    private FormatResult Result(long length, Integrity integrity, string? note, List<Entry> entries, ByteCursor c)
        => new(length, integrity, Key, ExtensionOf(entries, c), note);

    private static string ExtensionOf(List<Entry> entries, ByteCursor c)
    {
        foreach (var e in entries)
        {
            switch (e.Name)
            {
                case "word/document.xml": return "docx";
                case "xl/workbook.xml": return "xlsx";
                case "ppt/presentation.xml": return "pptx";
                case "mimetype" when e.Method == 0 && e.CompressedSize < 128:
                    var mime = new byte[e.CompressedSize];
                    c.Read(e.DataStart, mime);
                    switch (Encoding.ASCII.GetString(mime).Trim())
                    {
                        case "application/vnd.oasis.opendocument.text": return "odt";
                        case "application/vnd.oasis.opendocument.spreadsheet": return "ods";
                        case "application/vnd.oasis.opendocument.presentation": return "odp";
                    }
                    break;
            }
        }
        return "zip";
    }

    /// <summary>A read-only view of [start, start+length) of the parser's input.</summary>
    private sealed class RangeStream(ByteCursor c, long start, long length) : Stream
    {
        private long _pos;

        public override int Read(Span<byte> buffer)
        {
            int n = c.Read(start + _pos, buffer[..(int)Math.Min(buffer.Length, length - _pos)]);
            _pos += n;
            return n;
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => _pos; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
