/*
 * Renders single PDF pages to image bytes with Windows.Data.Pdf and reports page counts. Every
 * call reopens the document from its path. The two public render methods differ only in how they
 * turn the page width into a destination pixel width.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace FenvoNo.UI
{
    /// <summary>
    /// Renders PDF pages through Windows' own PDF engine (Windows.Data.Pdf).
    /// </summary>
    internal static class PdfRender
    {
        public static async Task<int> PageCountAsync(string path)
            => (int)(await Open(path)).PageCount;

        /// <summary>
        /// The page width is in units of 1/96 inch, so a page 612 units wide rendered at 192 dpi
        /// becomes 1224 pixels.
        /// </summary>
        public static Task<byte[]> RenderAtDpiAsync(string path, int pageIndex, double dpi)
            => RenderAsync(path, pageIndex, size => size * dpi / 96.0);

        /// <summary>Small PNG for the sidebar thumbnail.</summary>
        public static Task<byte[]> RenderThumbAsync(string path, int pageIndex, int widthPx)
            => RenderAsync(path, pageIndex, size => widthPx);

        private static async Task<byte[]> RenderAsync(string path, int pageIndex, Func<double, double> width)
        {
            PdfDocument doc = await Open(path);
            // The index is checked before the uint cast, which would turn a negative index into a
            // huge one.
            if (pageIndex < 0 || pageIndex >= doc.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            using (PdfPage page = doc.GetPage((uint)pageIndex))
            {
                var opt = new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Max(1, Math.Min(12000, Math.Round(width(page.Size.Width)))),
                    // Transparent pages get a white background.
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                };
                using (var stream = new InMemoryRandomAccessStream())
                {
                    await page.RenderToStreamAsync(stream, opt);
                    // Rendering leaves the stream position at the end, so without rewinding the
                    // copy would read nothing.
                    stream.Seek(0);
                    using (Stream managed = stream.AsStreamForRead())
                    using (var ms = new MemoryStream())
                    {
                        managed.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
        }

        private static async Task<PdfDocument> Open(string path)
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            return await PdfDocument.LoadFromFileAsync(file);
        }
    }
}
