/*
 * Fills a details and preview pane for one recovered item. LoadAsync clears the observable state,
 * fills the detail rows through RefreshDetails, then runs Build on a worker thread. Build reads
 * the item's bytes with ItemReader over the shared block source and always returns a hex dump of
 * the first bytes. It also picks a preview by extension or content: a decoded bitmap, a rendered
 * PDF page, text pulled from zip-packed office XML, or decoded plain text. Each load replaces the
 * shared cancellation source, so results from a load that was overtaken are dropped.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Recovery.Core;
using BribeRio.Recovery.Core.Content;
using BribeRio.Recovery.Core.Io;

namespace BribeRio.Recovery.App.ViewModels;

public sealed partial class PreviewViewModel : ObservableObject
{
    private readonly IBlockSource _source;
    /// <summary>
    /// Holds the cancellation source of the newest load only; each LoadAsync cancels the one before
    /// and keeps its own in a local.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private RecoveredItem? _item;
    [ObservableProperty] private ImageSource? _image;
    [ObservableProperty] private string? _text;
    [ObservableProperty] private string? _hex;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isHexTab;
    /// <summary>
    /// The preview tab starts selected; the two tab commands always set exactly one of the two
    /// flags.
    /// </summary>
    [ObservableProperty] private bool _isPreviewTab = true;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _path = "";
    [ObservableProperty] private List<DetailRow> _rows = new();
    [ObservableProperty] private string _stateKey = "";
    [ObservableProperty] private string _stateText = "";
    [ObservableProperty] private string _prospectText = "";
    [ObservableProperty] private string _checkText = "";
    [ObservableProperty] private List<string> _notes = new();
    [ObservableProperty] private long _rangeStart;
    /// <summary>
    /// Starts at 1 and RefreshDetails keeps it at least 1, so an empty source still gives a
    /// non-zero length.
    /// </summary>
    [ObservableProperty] private long _rangeLength = 1;
    [ObservableProperty] private string? _pageInfo;

    public bool HasItem => Item is not null;

    public PreviewViewModel(IBlockSource source) => _source = source;
    /// <summary>
    /// HasItem is computed, so it is raised by hand whenever Item changes.
    /// </summary>
    partial void OnItemChanged(RecoveredItem? value) => OnPropertyChanged(nameof(HasItem));

    [RelayCommand] private void ShowPreviewTab() { IsPreviewTab = true; IsHexTab = false; }
    [RelayCommand] private void ShowHexTab() { IsPreviewTab = false; IsHexTab = true; }
    [RelayCommand]
    private void CopyPath()
    {
        if (Item is null) return;
        // Failing to open the clipboard throws COMException; the copy is then silently skipped.
        try { Clipboard.SetText(Item.VolumeName + " /" + Item.FullPath); }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    public async Task LoadAsync(RecoveredItem? item)
    {
        // Cancels the load in flight so its late result cannot replace this item's preview.
        _cts?.Cancel();
        // The local copy matters: later checks must test this load's token, not whatever _cts
        // holds after a newer call.
        var cts = _cts = new CancellationTokenSource();
        Item = item;
        Image = null; Text = null; Hex = null; PageInfo = null;
        Message = item is null ? Loc.T("preview.select") : null;
        // Details are filled at once, before the slow preview work starts.
        RefreshDetails();
        // Set before the early return too: a cleared selection ends the indicator of a load it
        // cancelled, whose finally leaves IsLoading to this call.
        IsLoading = item is not null;
        if (item is null) return;

        try
        {
            // If the token is already cancelled, the task never runs and the await throws
            // OperationCanceledException, which the catch below swallows.
            var result = await Task.Run(() => Build(item, cts.Token), cts.Token);
            // A newer LoadAsync may have run during the await; this load's result is stale and
            // must not be shown.
            if (cts.IsCancellationRequested) return;
            Image = result.Image;
            Text = result.Text;
            Hex = result.Hex;
            Message = result.Message;
            // Pages is 0 for non-PDF results, so the page note only appears for documents with
            // more than one page.
            PageInfo = result.Pages > 1 ? Loc.F("preview.pageOf", result.Pages) : null;
        }
        catch (OperationCanceledException) { }
        finally { if (!cts.IsCancellationRequested) IsLoading = false; }
    }

    /// <summary>
    /// Caps on whole-file reads, since these formats are loaded fully into memory: 96 MiB for
    /// images, 128 MiB for PDF, 64 MiB for office files.
    /// </summary>
    private const long ImageLimit = 96L << 20;
    private const long PdfLimit = 128L << 20;
    private const long OfficeLimit = 64L << 20;

    private Built Build(RecoveredItem item, CancellationToken token)
    {
        var reader = new ItemReader(_source, item, null);

        // The cast is safe because the value is at most 4096; a 100-byte item gives a 100-byte
        // head.
        var headLen = (int)Math.Min(4096, item.Size);
        var head = new byte[headLen];
        reader.ReadAt(0, head);
        var hex = HexDump(head);

        var ext = item.Extension;
        // Cancellation throws OperationCanceledException, which the catch filter below leaves out,
        // so it reaches LoadAsync.
        token.ThrowIfCancellationRequested();

        try
        {
            switch (ext)
            {
                case "jpg" or "jpe" or "png" or "gif" or "bmp" or "tif" or "ico" or "jpeg" or "tiff" or "jfif":
                    if (item.Size > ImageLimit) return new Built(null, null, hex, Loc.T("preview.tooLarge"));
                    var data = ReadAll(reader, item.Size, token);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes fully inside EndInit, so the memory stream is no longer
                    // needed afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    // Setting only the width decodes at 1400 pixels wide and keeps the aspect
                    // ratio, which bounds memory for large photos.
                    bitmap.DecodePixelWidth = 1400;
                    bitmap.StreamSource = new MemoryStream(data);
                    bitmap.EndInit();
                    // The bitmap is built on a worker thread; freezing it lets the UI thread use
                    // it.
                    bitmap.Freeze();
                    return new Built(bitmap, null, hex, null);

                case "pdf":
                    if (item.Size > PdfLimit) return new Built(null, null, hex, Loc.T("preview.tooLarge"));
                    var pdfData = ReadAll(reader, item.Size, token);
                    var (page, pages) = PdfPreview.Render(pdfData);
                    // A null page means the renderer could not draw the document.
                    return page is not null ? new Built(page, null, hex, null, pages) : new Built(null, null, hex, Loc.T("preview.failed"));

                case "odt" or "ods" or "odp" or "docx" or "xlsx" or "pptx":
                    if (item.Size > OfficeLimit) return new Built(null, null, hex, Loc.T("preview.tooLarge"));
                    var officeData = ReadAll(reader, item.Size, token);
                    var text = OfficeText(officeData, ext);
                    // An archive with no text in its chosen parts counts as a failed preview.
                    return text.Length > 0 ? new Built(null, text, hex, null) : new Built(null, null, hex, Loc.T("preview.failed"));

                default:
                    // Text is tried for known text extensions, CSV/TSV, or any file whose head
                    // passes the byte heuristic.
                    if (FileTypes.IsTextLike(ext) || ext is "csv" or "tsv" || LooksLikeText(head))
                    {
                        // Reads at most 96 KiB. A 50,000-byte file is read whole; a 200,000-byte
                        // file gives 98,304 bytes with whole false.
                        var sampleLen = (int)Math.Min(item.Size, 96 * 1024);
                        var sample = new byte[sampleLen];
                        reader.ReadAt(0, sample);
                        return new Built(null, DecodeText(sample, whole: sampleLen == item.Size), hex, null);
                    }
                    break;
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or InvalidDataException
            or FileFormatException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException
            or XmlException or OverflowException)
        {
            // Damaged or unreadable content turns into a failure message, and the hex dump is
            // still shown.
            return new Built(null, null, hex, Loc.T("preview.failed"));
        }

        // Reached when the switch breaks, meaning no preview kind matched.
        return new Built(null, null, hex, Loc.T("preview.none"));
    }

    /// <summary>
    /// Fills the buffer in chunks of up to 4 MiB and checks cancellation between chunks; 10 MiB
    /// takes chunks of 4, 4 and 2 MiB. A read of zero or less ends the loop early and leaves the
    /// rest of the buffer zero-filled.
    /// </summary>
    private static byte[] ReadAll(ItemReader reader, long size, CancellationToken token)
    {
        var data = new byte[size];
        long done = 0;
        while (done < size)
        {
            token.ThrowIfCancellationRequested();
            var read = reader.ReadAt(done, data.AsSpan((int)done, (int)Math.Min(4L << 20, size - done)));
            if (read <= 0) break;
            done += read;
        }
        return data;
    }

    /// <summary>
    /// Any zero byte rejects the sample. Bytes of 32 and above count as printable, so non-ASCII
    /// UTF-8 passes; a 4096-byte head needs 3892 such bytes.
    /// </summary>
    private static bool LooksLikeText(byte[] head)
    {
        if (head.Length == 0) return false;
        var printable = 0;
        foreach (var b in head)
        {
            if (b == 0) return false;
            if (b is >= 32 or 9 or 10 or 13) printable++;
        }
        return printable >= head.Length * 0.95;
    }

    private static string DecodeText(byte[] bytes, bool whole)
    {
        // A UTF-16 byte order mark selects little- or big-endian decoding and the two mark bytes
        // are skipped.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        try
        {
            // Strict UTF-8 throws on invalid bytes. Latin1 maps every byte, so it serves as a
            // fallback that cannot fail. TrimStart drops a UTF-8 byte order mark. A sample cut from
            // a longer file may end inside a character: without flush those last bytes are held
            // back instead of thrown on.
            var chars = new char[bytes.Length];
            int n = new UTF8Encoding(false, throwOnInvalidBytes: true).GetDecoder().GetChars(bytes, 0, bytes.Length, chars, 0, flush: whole);
            return new string(chars, 0, n).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    private static string OfficeText(byte[] bytes, string ext)
    {
        // The extension picks which archive parts hold the text; odt, ods and odp all use
        // content.xml.
        using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var sb = new StringBuilder();

        var entries = ext switch
        {
            "docx" => archive.Entries.Where(e => e.FullName == "word/document.xml"),
            "pptx" => archive.Entries.Where(e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.Ordinal)
                && e.FullName.EndsWith(".xml", StringComparison.Ordinal)).OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName),
            "xlsx" => archive.Entries.Where(e => e.FullName == "xl/sharedStrings.xml"),
            _ => archive.Entries.Where(e => e.FullName == "content.xml"),
        };

        foreach (var entry in entries)
        {
            using var stream = entry.Open();
            // Prohibiting DTDs makes any DTD throw XmlException, which Build turns into a failure
            // message.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var xml = XmlReader.Create(stream, settings);
            // The limit is checked before each node, so one long text node can push the result
            // past 20,000 chars.
            while (xml.Read() && sb.Length < 20000)
            {
                // Paragraph, shared-string and heading ends add line breaks; other markup adds
                // nothing.
                if (xml.NodeType is XmlNodeType.Text or XmlNodeType.SignificantWhitespace) sb.Append(xml.Value);
                else if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName is "p" or "si" or "h") sb.AppendLine();
            }
            // A line break separates entries, such as slides.
            sb.AppendLine();
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Each row shows an 8-digit hex offset, 16 byte values with an extra gap after the eighth,
    /// then an ASCII column. A 20-byte input gives two rows, the second at 00000010 with 4 bytes
    /// and 12 blank slots.
    /// </summary>
    private static string HexDump(byte[] data)
    {
        var sb = new StringBuilder();
        for (var off = 0; off < data.Length; off += 16)
        {
            sb.Append(off.ToString("X8")).Append("  ");
            for (var i = 0; i < 16; i++)
            {
                if (off + i < data.Length) sb.Append(data[off + i].ToString("X2")).Append(' ');
                else sb.Append("   ");
                if (i == 7) sb.Append(' ');
            }
            sb.Append(' ');
            for (var i = 0; i < 16 && off + i < data.Length; i++)
            {
                var b = data[off + i];
                sb.Append(b is >= 32 and < 127 ? (char)b : '·');
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Rebuilds every detail property from Item; a null Item clears them.
    /// </summary>
    public void RefreshDetails()
    {
        var item = Item;
        if (item is null)
        {
            Title = ""; Path = "";
            Rows = new List<DetailRow>(); Notes = new List<string>();
            return;
        }

        var vm = new ItemVm(item, null);
        Title = item.Name;
        // Deep-scan hits have no path and show their first offset in hex, so 4096 appears as
        // 0x1000.
        Path = item.Origin == ItemOrigin.DeepScan
            ? Loc.T("files.deep") + " · 0x" + item.FirstOffset.ToString("X")
            : (item.VolumeName.Length > 0 ? item.VolumeName + "  " : "") + "/" + item.FullPath;
        StateKey = vm.StateKey; StateText = vm.StateText;

        var rows = new List<DetailRow> { new(Loc.T("details.size"), Fmt.Size(item.Size) + "  (" + Fmt.Number(item.Size) + " B)") };
        if (item.ModifiedUtc is not null) rows.Add(new(Loc.T("details.modified"), Fmt.Date(item.ModifiedUtc, item.TimesAreLocal)));
        if (item.CreatedUtc is not null) rows.Add(new(Loc.T("details.created"), Fmt.Date(item.CreatedUtc, item.TimesAreLocal)));
        rows.Add(new(Loc.T("details.origin"), vm.OriginText + (item.Origin == ItemOrigin.FileSystem ? " · " + FsTypeNames.Name(item.FileSystem) : "")));
        // Sparse extents hold no data and are not counted; with no data extents the row is left
        // out.
        var fragments = item.Extents.Count(e => !e.IsSparse);
        if (fragments > 0) rows.Add(new(Loc.T("details.fragments"), Fmt.Number(fragments)));
        Rows = rows;

        ProspectText = item.IsDeleted ? Loc.T("prospect." + item.Prospect) : Loc.T("prospect.existing");
        CheckText = item.Integrity switch
        {
            Integrity.Valid => item.IntegrityNote == "EMPTY" ? Loc.T("integrity.empty") : Loc.T("integrity.Valid"),
            Integrity.Damaged => Loc.F("integrity.Damaged", Loc.T("note." + (item.IntegrityNote ?? "FORMAT_INVALID"))),
            Integrity.Unsupported => Loc.T("integrity.Unsupported"),
            _ => item.IntegrityNote == "HEADER_OK" ? Loc.T("integrity.headerOk") : Loc.T("integrity.NotChecked"),
        };

        var notes = new List<string>();
        // Each set flag adds one note, in this fixed order.
        foreach (var flag in new[] { ItemFlags.NameIncomplete, ItemFlags.NameGuessed, ItemFlags.FolderUnknown, ItemFlags.ContiguityAssumed, ItemFlags.HighWordGuessed, ItemFlags.Compressed, ItemFlags.ConfirmedByDeepScan })
            if ((item.Flags & flag) != 0) notes.Add(Loc.T("flag." + flag));
        Notes = notes;

        RangeStart = 0;
        RangeLength = Math.Max(1, _source.Length);
    }

    /// <summary>
    /// Pages defaults to 0 for every result except a rendered PDF.
    /// </summary>
    private sealed record Built(ImageSource? Image, string? Text, string Hex, string? Message, int Pages = 0);
}
