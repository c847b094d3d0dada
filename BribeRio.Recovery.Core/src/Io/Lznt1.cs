namespace BribeRio.Recovery.Core.Io;

/// <summary>
/// LZNT1, the compression of NTFS-compressed streams. A compression unit holds chunks of up
/// to 4096 plain bytes, each behind a 2-byte header: the low 12 bits are the chunk's stored
/// size minus 3, bit 15 is set when the chunk is compressed. A compressed chunk is a run of
/// flag bytes, each followed by eight tokens: a clear bit is a literal byte, a set bit a
/// 16-bit back-reference whose split between offset and length widens the offset as the
/// chunk's output grows.
/// </summary>
internal static class Lznt1
{
    private const int ChunkSize = 4096;

    /// <summary>
    /// Expands <paramref name="src"/> into <paramref name="dst"/>, one 4096-byte slot per chunk;
    /// what no chunk fills is left as it is. Decoding stops at the end marker, at the end of
    /// either span, or at a chunk that does not decode (overwritten data).
    /// </summary>
    public static void Decompress(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        int sp = 0;
        for (int slot = 0; sp + 2 <= src.Length && slot < dst.Length; slot += ChunkSize)
        {
            int header = src[sp] | src[sp + 1] << 8;
            if (header == 0) return;
            int length = (header & 0xFFF) + 1;
            sp += 2;
            if (sp + length > src.Length) return;
            var chunk = src.Slice(sp, length);
            var output = dst.Slice(slot, Math.Min(ChunkSize, dst.Length - slot));
            if ((header & 0x8000) == 0) chunk[..Math.Min(chunk.Length, output.Length)].CopyTo(output);
            else if (!DecodeChunk(chunk, output)) return;
            sp += length;
        }
    }

    private static bool DecodeChunk(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        int sp = 0, dp = 0;
        while (sp < src.Length)
        {
            byte flags = src[sp++];
            for (int bit = 0; bit < 8 && sp < src.Length; bit++)
            {
                if ((flags & (1 << bit)) == 0)
                {
                    if (dp >= dst.Length) return false;
                    dst[dp++] = src[sp++];
                    continue;
                }
                if (sp + 2 > src.Length) return false;
                int token = src[sp] | src[sp + 1] << 8;
                sp += 2;
                // 4 offset bits and 12 length bits up to 16 bytes of output; one more offset
                // bit each time the output doubles.
                int shift = 12;
                for (int p = dp - 1; p >= 0x10; p >>= 1) shift--;
                int offset = (token >> shift) + 1, count = (token & ((1 << shift) - 1)) + 3;
                if (offset > dp || dp + count > dst.Length) return false;
                for (int i = 0; i < count; i++, dp++) dst[dp] = dst[dp - offset];
            }
        }
        return true;
    }
}
