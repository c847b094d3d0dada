using BribeRio.Recovery.Core.FileSystems;
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.Core.Content;

/// <summary>
/// Bounded content checking for recovered items. Reads through the item's own reader — never via path.
///
/// Policy:
/// <list type="bullet">
///   <item>Known format + header mismatch → Damaged (HEADER_MISMATCH).</item>
///   <item>Consistent full parse, complete → Valid. A parse that finds the file incomplete → Damaged.</item>
///   <item>Header ok, full parse not possible (bounds/performance) → NotChecked ("HEADER_OK"), never Valid.</item>
///   <item>All-zero region → Damaged (ZERO).</item>
///   <item>EFS-marked encrypted item → Unsupported.</item>
/// </list>
/// </summary>
public static class ContentCheck
{
    /// <summary>Items up to this size are parsed fully; larger ones only get a header check.</summary>
    public const long FullCheckLimit = 128L * 1024 * 1024;

    public static void Check(IBlockSource source, RecoveredItem item, TolerantReader? reader = null)
    {
        // An empty item is marked Valid with note EMPTY without any read. This also keeps the head
        // buffer below from being zero-length.
        if (item.Size == 0) { item.Integrity = Integrity.Valid; item.IntegrityNote = "EMPTY"; return; }

        // Encrypted items are reported Unsupported before anything is read, so their bytes never
        // reach the zero or format checks.
        if ((item.Flags & ItemFlags.Encrypted) != 0)
        {
            item.Integrity = Integrity.Unsupported; item.IntegrityNote = "EFS"; return;
        }

        var r = new ItemReader(source, item, reader);
        var head = new byte[(int)Math.Min(4096, item.Size)];
        r.ReadAt(0, head);

        // The zero test runs before any format check, so an all-zero item reports ZERO rather than
        // HEADER_MISMATCH.
        if (IsZeroFilled(r, item.Size, head))
        {
            item.Flags |= ItemFlags.ZeroFilled;
            item.Integrity = Integrity.Damaged; item.IntegrityNote = "ZERO"; return;
        }

        var parser = FormatParsers.ForExtension(item.Extension);
        // Items over FullCheckLimit, or with no parser for their extension, fall through to the
        // signature check and can at most reach NotChecked.
        if (parser is not null && item.Size <= FullCheckLimit)
        {
            if (!parser.MatchesHeader(head))
            {
                item.Integrity = Integrity.Damaged; item.IntegrityNote = "HEADER_MISMATCH"; return;
            }

            var res = parser.Parse(r, item.Size);
            if (res is null)
            {
                item.Integrity = Integrity.Damaged; item.IntegrityNote = "FORMAT_INVALID"; return;
            }
            item.Integrity = res.Integrity;
            item.IntegrityNote = res.Note;
            return;
        }

        var headerOk = Signatures.Matches(item.Extension, head);
        if (headerOk == false)  // known signature for the extension, but the content does not carry it
        {
            item.Integrity = Integrity.Damaged; item.IntegrityNote = "HEADER_MISMATCH"; return;
        }
        item.Integrity = Integrity.NotChecked;
        // A null headerOk means no signature is known for the extension, so the note stays null.
        item.IntegrityNote = headerOk == true ? "HEADER_OK" : null;
    }

    private static bool IsZeroFilled(ItemReader r, long size, byte[] head)
    {
        // This only samples the item: the first 4 KiB, then 64 KiB from the middle and the last 64
        // KiB. A 1 MiB item is read at 0, 524288 and 983040.
        if (head.AsSpan().IndexOfAnyExcept((byte)0) >= 0) return false;
        if (size <= head.Length) return true;
        var buf = new byte[(int)Math.Min(64 * 1024, size)];
        foreach (var off in new[] { size / 2, Math.Max(0, size - buf.Length) })
        {
            // Only the bytes actually read are tested, so a short read adds no evidence either
            // way.
            var read = r.ReadAt(off, buf);
            if (buf.AsSpan(0, read).IndexOfAnyExcept((byte)0) >= 0) return false;
        }
        return true;
    }
}
