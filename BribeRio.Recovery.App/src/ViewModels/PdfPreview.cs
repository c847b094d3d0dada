using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using BribeRio.Recovery.App.Infrastructure;
using BribeRio.Recovery.Core;
using BribeRio.Recovery.Core.Devices;

// PDF page count + an actual first-page bitmap.  WinRT PdfDocument (Windows.Data.Pdf) is built
// into Windows and needs no install or admin.  PdfPreview.Render blocks on the async render
// with .GetAwaiter().GetResult().
namespace BribeRio.Recovery.App.ViewModels;

internal static class PdfPreview
{
    /// <summary>
    /// Blocks the calling thread until the render completes.
    /// </summary>
    public static (BitmapSource? first, int pages) Render(byte[] bytes)
        => RenderAsync(bytes).GetAwaiter().GetResult();

    private static async Task<(BitmapSource? first, int pages)> RenderAsync(byte[] bytes)
    {
        using var input = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var writer = new Windows.Storage.Streams.DataWriter(input.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(bytes);
            // StoreAsync commits the buffered bytes to the stream. DetachStream keeps disposing
            // the writer from closing input, which PdfDocument still reads.
            await writer.StoreAsync(); await writer.FlushAsync(); writer.DetachStream();
        }
        var doc = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(input);
        if (doc.PageCount == 0) return (null, 0);
        using var page = doc.GetPage(0);

        using var output = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var opts = new Windows.Data.Pdf.PdfPageRenderOptions
        {
            DestinationWidth = 1100, BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
        };
        await page.RenderToStreamAsync(output, opts);

        var pngBytes = new byte[output.Size];
        using (var reader = new Windows.Storage.Streams.DataReader(output.GetInputStreamAt(0)))
        {
            await reader.LoadAsync((uint)output.Size);
            reader.ReadBytes(pngBytes);
        }
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes during EndInit, so the MemoryStream is not needed afterwards. Freeze lets
        // the bitmap be used from other threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(pngBytes);
        bmp.EndInit();
        bmp.Freeze();
        return (bmp, (int)doc.PageCount);
    }
}
