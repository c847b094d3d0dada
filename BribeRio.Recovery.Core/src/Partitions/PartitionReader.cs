/*
 * Turns the first sectors of a source into a list of partitions with absolute byte offsets. Read
 * checks the first sector for the 0x55AA signature and walks the four primary slots, handing
 * extended slots to ReadLogical. It prefers the GPT from ReadGpt when a protective slot was seen
 * and that GPT has entries. Every table read goes through ReadBytes, which leaves bytes past the
 * end of the source as zeros and lets read errors propagate. When no table is recognised, the
 * whole source comes back as one entry with index 0 and scheme None.
 */
using System.Buffers.Binary;
using System.Text;
using BribeRio.Recovery.Core.FileSystems;
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Partitions;

/// <summary>One partition: absolute byte offset and length on the source.</summary>
public sealed record PartitionEntry(int Index, long Offset, long Length, PartitionScheme Scheme, string TypeName, byte MbrType, Guid TypeGuid, string Name);

public sealed record PartitionLayout(PartitionScheme Scheme, IReadOnlyList<PartitionEntry> Partitions);

/// <summary>
/// Reads an MBR (primary partitions and the logical ones in an extended partition) or, behind
/// a protective MBR, a GPT. LBAs count in the source's sector size. A source whose first
/// sector is itself a volume boot sector, or that holds no table at all, is one volume.
/// </summary>
public static class PartitionReader
{
    /// <summary>
    /// Caps the EBR chain walk, so an overlong or looping chain still ends; the seen set stops a
    /// loop as soon as an EBR LBA repeats.
    /// </summary>
    private const int MaxLogical = 128;

    public static PartitionLayout Read(IBlockSource source)
    {
        // At least 512, because the table reads reach offsets 446 to 511; a source reporting
        // 4096-byte sectors gets 4096-byte LBAs throughout.
        int ss = Math.Max(512, source.SectorSize);
        var mbr = ReadBytes(source, 0, ss);
        // A first sector that FsProbe recognises as a file system is treated as an unpartitioned
        // volume, even when it also ends in 0x55AA.
        if (FsProbe.Detect(mbr) == FsType.Unknown && mbr[510] == 0x55 && mbr[511] == 0xAA)
        {
            var parts = new List<PartitionEntry>();
            bool protective = false;
            for (int i = 0; i < 4; i++)
            {
                // Each primary entry is 16 bytes from offset 446: type at +4, start LBA at +8 and
                // sector count at +12, both unsigned 32-bit little endian.
                var e = mbr.AsSpan(446 + i * 16, 16);
                byte type = e[4];
                long lba = BinaryPrimitives.ReadUInt32LittleEndian(e[8..]);
                long count = BinaryPrimitives.ReadUInt32LittleEndian(e[12..]);
                // Skipped slots still use up their number, so a table with slots 1 and 3 in use
                // gives indices 1 and 3.
                if (type == 0 || count == 0) continue;
                // The protective entry is remembered, not listed, so that a GPT can replace the
                // whole MBR list.
                if (type == 0xEE) { protective = true; continue; }
                // An extended slot gives no entry of its own; its logical partitions are appended
                // instead.
                if (type is 0x05 or 0x0F or 0x85) ReadLogical(source, ss, lba, parts);
                else parts.Add(new PartitionEntry(i + 1, lba * ss, count * ss, PartitionScheme.Mbr, MbrTypeName(type), type, Guid.Empty, ""));
            }
            // The GPT is used only if its header parses and yields at least one entry; otherwise
            // the MBR entries, if any, are returned.
            if (protective && ReadGpt(source, ss) is { Count: > 0 } gpt)
                return new PartitionLayout(PartitionScheme.Gpt, gpt);
            // Sorting by offset places the logical partitions, numbered from 5, among the
            // primaries in disk order.
            if (parts.Count > 0)
                return new PartitionLayout(PartitionScheme.Mbr, parts.OrderBy(p => p.Offset).ToList());
        }
        // Fallback for no signature, a recognised boot sector, or a table with no usable slots:
        // one entry spanning the whole source.
        return new PartitionLayout(PartitionScheme.None, [new PartitionEntry(0, 0, source.Length, PartitionScheme.None, "", 0, Guid.Empty, "")]);
    }

    /// <summary>
    /// Follows the chain of extended boot records. Each one holds a logical partition relative
    /// to itself and a link relative to the start of the extended partition. Logical
    /// partitions are numbered from 5.
    /// </summary>
    private static void ReadLogical(IBlockSource source, int ss, long extStart, List<PartitionEntry> parts)
    {
        // An absolute LBA. Example: extended start 2048 and a link value of 4096 give the next EBR
        // at 6144; a logical start value of 63 there gives offset (6144 + 63) * ss.
        long ebr = extStart;
        var seen = new HashSet<long>();
        // Stops after 128 EBRs or when seen.Add returns false for an LBA already visited.
        for (int n = 5; n < 5 + MaxLogical && seen.Add(ebr); n++)
        {
            var b = ReadBytes(source, ebr * ss, ss);
            // A missing signature ends the chain quietly; partitions found so far are kept.
            if (b[510] != 0x55 || b[511] != 0xAA) return;
            byte type = b[446 + 4];
            long lba = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(446 + 8));
            long count = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(446 + 12));
            if (type != 0 && count > 0)
                parts.Add(new PartitionEntry(n, (ebr + lba) * ss, count * ss, PartitionScheme.Mbr, MbrTypeName(type), type, Guid.Empty, ""));
            // The second slot, at 462, links to the next EBR, relative to the start of the
            // extended partition.
            long next = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(462 + 8));
            // A link slot with type 0 or an offset of 0 ends the chain.
            if (b[462 + 4] == 0 || next == 0) return;
            ebr = extStart + next;
        }
    }

    private static List<PartitionEntry>? ReadGpt(IBlockSource source, int ss)
    {
        // The GPT header is read from LBA 1.
        var h = ReadBytes(source, ss, ss);
        if (!h.AsSpan(0, 8).SequenceEqual("EFI PART"u8)) return null;
        // Header fields used: entry-array LBA at 72, entry count at 80 and entry size at 84. The
        // count is capped at 1024, so the table read is at most 1024 * 4096 bytes.
        long entriesLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(72));
        int count = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(80)), 1024);
        int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(84));
        // Sizes outside 128 to 4096 give no GPT; the lower bound keeps the name slice at bytes 56
        // to 127 inside each entry.
        if (size < 128 || size > 4096) return null;
        var table = ReadBytes(source, entriesLba * ss, count * size);
        var parts = new List<PartitionEntry>();
        for (int i = 0; i < count; i++)
        {
            var e = table.AsSpan(i * size, size);
            // The Guid span constructor reads the first three fields little endian, as GPT stores
            // them, so ToString matches the strings in GptTypeName.
            var type = new Guid(e[..16]);
            if (type == Guid.Empty) continue;
            long first = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[32..]);
            long last = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[40..]);
            // Last LBA is inclusive: first 2048 and last 4095 give 2048 sectors.
            if (last < first) continue;
            // The name field is 72 bytes, so 36 UTF-16 characters, padded with NULs that are
            // trimmed.
            string name = Encoding.Unicode.GetString(e.Slice(56, 72)).TrimEnd('\0');
            parts.Add(new PartitionEntry(i + 1, first * ss, (last - first + 1) * ss, PartitionScheme.Gpt, GptTypeName(type), 0, type, name));
        }
        return parts;
    }

    /// <summary>
    /// A short read at the end of the source leaves the rest of the new array as zeros; an
    /// IOException from the source is not caught here.
    /// </summary>
    private static byte[] ReadBytes(IBlockSource source, long offset, int count)
    {
        var buf = new byte[count];
        TolerantReader.ReadFully(source, offset, buf);
        return buf;
    }

    /// <summary>
    /// Unlisted types fall through to a hex label, for example "Type 0x9C".
    /// </summary>
    public static string MbrTypeName(byte type) => type switch
    {
        0x01 => "FAT12",
        0x04 or 0x06 or 0x0E => "FAT16",
        0x0B or 0x0C => "FAT32",
        0x07 => "NTFS/exFAT",
        0x05 or 0x0F or 0x85 => "Extended",
        0x11 or 0x14 or 0x16 or 0x1B or 0x1C or 0x1E => "Hidden FAT",
        0x17 => "Hidden NTFS",
        0x27 => "Windows RE",
        0x42 => "Dynamic disk",
        0x82 => "Linux swap",
        0x83 => "Linux",
        0x8E => "Linux LVM",
        0xA5 or 0xA6 or 0xA9 => "BSD",
        0xAF => "HFS+",
        0xEE => "GPT protective",
        0xEF => "EFI system",
        _ => $"Type 0x{type:X2}",
    };

    /// <summary>
    /// Compares the upper-case canonical text; unknown GUIDs are returned in the lower-case form
    /// ToString gives.
    /// </summary>
    public static string GptTypeName(Guid type) => type.ToString().ToUpperInvariant() switch
    {
        "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" => "EFI system",
        "E3C9E316-0B5C-4DB8-817D-F92DF00215AE" => "Microsoft reserved",
        "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" => "Basic data",
        "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" => "Windows recovery",
        "5808C8AA-7E8F-42E0-85D2-E1E90434CFB3" => "LDM metadata",
        "AF9B60A0-1431-4F62-BC68-3311714A69AD" => "LDM data",
        "E75CAF8F-F680-4CEE-AFA3-B001E56EFC2D" => "Storage Spaces",
        "0FC63DAF-8483-4772-8E79-3D69D8477DE4" => "Linux",
        "0657FD6D-A4AB-43C4-84E5-0933C84B4F4F" => "Linux swap",
        "E6D6D379-F507-44C2-A23C-238F2A3DF928" => "Linux LVM",
        "48465300-0000-11AA-AA11-00306543ECAC" => "HFS+",
        "7C3457EF-0000-11AA-AA11-00306543ECAC" => "APFS",
        _ => type.ToString(),
    };
}
