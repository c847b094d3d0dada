namespace BribeRio.Recovery.Core.Content;

internal sealed partial class PdfParser
{
    /// <summary>
    /// True when the <c>startxref</c> before the <c>%%EOF</c> at <paramref name="eof"/> holds an
    /// offset that points back into the file at an <c>xref</c> table or at an <c>N G obj</c>
    /// cross-reference stream.
    /// </summary>
    private static bool CheckStartXref(ByteCursor c, long eof)
    {
        // The keyword sits in the last lines before %%EOF; the last one before it counts.
        long at = -1;
        for (long p = c.IndexOf(Math.Max(0, eof - 1024), "startxref"u8, eof); p >= 0; p = c.IndexOf(p + 1, "startxref"u8, eof))
            at = p;
        if (at < 0) return false;
        long pos = SkipSpace(c, at + 9);
        long offset = 0;
        int digits = 0;
        for (int b; (b = c.At(pos)) is >= '0' and <= '9' && digits < 12; pos++, digits++)
            offset = offset * 10 + (b - '0');
        if (digits == 0 || offset >= at) return false;

        if (Matches(c, offset, "xref"u8)) return true;
        // "12 0 obj": object number, generation, keyword.
        long p2 = offset;
        for (int part = 0; part < 2; part++)
        {
            long start = p2;
            while (c.At(p2) is >= '0' and <= '9') p2++;
            if (p2 == start) return false;
            long next = SkipSpace(c, p2);
            if (next == p2) return false;
            p2 = next;
        }
        return Matches(c, p2, "obj"u8);
    }

    private static long SkipSpace(ByteCursor c, long pos)
    {
        while (c.At(pos) is ' ' or '\r' or '\n' or '\t' or '\f' or 0) pos++;
        return pos;
    }

    private static bool Matches(ByteCursor c, long pos, ReadOnlySpan<byte> text)
    {
        for (int i = 0; i < text.Length; i++)
            if (c.At(pos + i) != text[i]) return false;
        return true;
    }
}
