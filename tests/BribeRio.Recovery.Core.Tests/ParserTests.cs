/*
 * Feeds crafted ZIP and PDF bytes to FormatParsers through BytesReader and checks the length,
 * integrity, note and extension each parser returns. The ZIP cases cover streamed entries with
 * data descriptors, a flipped data byte, a missing or garbled central directory, an unsupported
 * method and a bare local header. The PDF cases check that startxref must land on an xref table or
 * on an XRef stream object.
 */
using System.IO.Compression;
using System.Text;
using BribeRio.Recovery.Core.Content;

namespace BribeRio.Recovery.Core.Tests;

public class ParserTests
{
    private static FormatResult? Zip(byte[] data, bool knownLength = true)
        => FormatParsers.Zip.Parse(new BytesReader(data, knownLength), data.Length);

    /// <summary>An OpenDocument text written to a stream that cannot seek, so every entry
    /// carries a data descriptor instead of sizes in its local header.</summary>
    private static byte[] StreamedOdt()
    {
        var m = new MemoryStream();
        using (var zip = new ZipArchive(new UnseekableStream(m), ZipArchiveMode.Create))
        {
            foreach (var (name, text) in new[] { ("mimetype", "application/vnd.oasis.opendocument.text"), ("content.xml", "<office:text>" + new string('x', 3000) + "</office:text>") })
            {
                // mimetype is stored uncompressed and content.xml is deflated.
                using var s = zip.CreateEntry(name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
                s.Write(Encoding.ASCII.GetBytes(text));
            }
        }
        return m.ToArray();
    }

    [Fact]
    public void ZipWithDataDescriptorsIsNamedByItsMimetypeAndChecked()
    {
        var odt = StreamedOdt();
        // 4096 trailing zeros follow the archive, yet the parser must report the archive's own
        // length.
        var res = Zip([.. odt, .. new byte[4096]], knownLength: false);
        Assert.Equal((odt.Length, Integrity.Valid, "odt"), (res!.Length, res.Integrity, res.Extension));
    }

    [Fact]
    public void ZipDamageIsNamed()
    {
        var docx = Samples.Docx();
        // The deflated document part sits after the first entry; flip a byte inside it.
        var crc = (byte[])docx.Clone();
        int doc = crc.AsSpan().IndexOf("word/document.xml"u8);
        crc[doc + 40] ^= 0xFF;
        Assert.Equal((Integrity.Damaged, "CRC"), (Zip(crc)!.Integrity, Zip(crc)!.Note));

        // Offset of the first central directory header, found by its signature.
        int cd = docx.AsSpan().IndexOf("PK\u0001\u0002"u8);
        var noDirectory = docx[..cd];
        Assert.Equal((Integrity.Damaged, "TRUNCATED"), (Zip(noDirectory)!.Integrity, Zip(noDirectory)!.Note));
        var garbage = (byte[])docx.Clone();
        garbage.AsSpan(cd, docx.Length - cd).Fill(0x41);
        // With the directory overwritten, the reported length stops where the directory began.
        Assert.Equal((cd, "CENTRAL_DIRECTORY"), (Zip(garbage)!.Length, Zip(garbage)!.Note));

        var method = (byte[])docx.Clone();
        method[8] = 14; // LZMA in the first local header
        // Offset 8 in a local header and offset 10 in a central directory header both hold the
        // compression method.
        method[cd + 10] = 14;
        Assert.Equal((Integrity.NotChecked, "METHOD"), (Zip(method)!.Integrity, Zip(method)!.Note));

        // A local header signature followed only by zeros is not accepted as a ZIP.
        Assert.Null(Zip([.. "PK"u8, 3, 4, .. new byte[40]]));
    }

    [Fact]
    public void PdfStartXrefMustPointAtAnXrefTableOrStream()
    {
        var pdf = Encoding.ASCII.GetString(Samples.Pdf());
        var valid = FormatParsers.Pdf.Parse(new BytesReader(Encoding.ASCII.GetBytes(pdf)), pdf.Length)!;
        Assert.Equal(Integrity.Valid, valid.Integrity);

        // Replaces the startxref value, which in the sample equals the xref table's offset, with
        // 30, which points elsewhere.
        var wrong = pdf.Replace("startxref\n" + pdf.IndexOf("xref\n0 2", StringComparison.Ordinal), "startxref\n30");
        var broken = FormatParsers.Pdf.Parse(new BytesReader(Encoding.ASCII.GetBytes(wrong)), wrong.Length)!;
        Assert.Equal((Integrity.Damaged, "XREF"), (broken.Integrity, broken.Note));

        // Offset 30 is where "2 0 obj" starts: 9 + 8 + 6 + 7 bytes for the header line, "1 0 obj",
        // "<< >>" and "endobj". That object is an XRef stream, so the file counts as valid.
        var stream = "%PDF-1.5\n1 0 obj\n<< >>\nendobj\n2 0 obj\n<< /Type /XRef >>\nstream\nendstream\nendobj\nstartxref\n30\n%%EOF\n";
        Assert.Equal(Integrity.Valid, FormatParsers.Pdf.Parse(new BytesReader(Encoding.ASCII.GetBytes(stream)), stream.Length)!.Integrity);
    }

    private sealed class UnseekableStream(Stream inner) : Stream
    {
        /// <summary>
        /// Only Write and Flush reach the inner stream; every other member reports no support or
        /// throws.
        /// </summary>
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    }
}
