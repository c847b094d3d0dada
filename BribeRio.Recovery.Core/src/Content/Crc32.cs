namespace BribeRio.Recovery.Core.Content;

/// <summary>
/// CRC-32 (reflected, poly 0xEDB88320).  Pass the previous result as
/// <paramref name="crc"/>, or <c>0</c> for a fresh stream.
/// </summary>
public static class Crc32
{
    /// <summary>
    /// Built once when the type initialises and shared by all callers.
    /// </summary>
    private static readonly uint[] Table = Build();

    private static uint[] Build()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    /// <summary>Fold <paramref name="data"/> into <paramref name="crc"/>.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        // The inversion on the way in and out makes chaining work. Update(Compute(a), b) equals
        // Compute of a followed by b.
        uint c = ~crc;
        foreach (byte b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
        return ~c;
    }

    public static uint Compute(ReadOnlySpan<byte> data) => Update(0, data);
}
