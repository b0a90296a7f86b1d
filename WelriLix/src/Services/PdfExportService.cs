using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace WelriLix.Services;

// Paginates a WPF FlowDocument and exports it to a PDF (rasterized pages).
// WPF's own paginator decides page breaks, then each page is rasterized exactly at the
// target page size. FlowDocument.ColumnWidth matched to PageWidth and DocumentPaginator.PageSize
// set explicitly keep the layout aligned to the page.
public static class PdfExportService
{
    // 8.5x11 in at 96 dpi base unit (WPF DIPs at 96 dpi). Landscape swaps.
    private const double PageWidthDip  = 816d;
    private const double PageHeightDip = 1056d;
    private const double DipToPoint    = 0.75; // 96 DIP/in * 0.75 = 72 pt/in
    private const double RenderDpi     = 150d; // 150 dpi => 1.5625x scale

    public static bool Export(FlowDocument doc, string path, bool landscape, out string error)
    {
        error = string.Empty;
        try
        {
            double wDip = PageWidthDip;
            // Landscape is 1056×816 DIP, which gives a 792×612 pt PDF page.
            double hDip = PageHeightDip;
            if (landscape) (wDip, hDip) = (hDip, wDip);

            // These settings are written onto the caller's document and remain after export.
            doc.PageWidth    = wDip;
            doc.PageHeight   = hDip;
            // Without this, a FlowDocument may split a wide page into several columns.
            doc.ColumnWidth  = wDip;

            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            paginator.PageSize = new Size(wDip, hDip);

            using var pdf = new PdfDocument();
            var images = new List<IDisposable>();
            try
            {
                // Forces full pagination now so that PageCount is final before the loop.
                paginator.ComputePageCount();
                int pageCount = paginator.PageCount;
                for (int i = 0; i < pageCount; i++)
                {
                    using var page = paginator.GetPage(i);
                    var pngBytes = RenderPageToPng(page.Visual, wDip, hDip);

                    var pdfPage = pdf.AddPage();
                    pdfPage.Width  = XUnit.FromPoint(wDip * DipToPoint);
                    pdfPage.Height = XUnit.FromPoint(hDip * DipToPoint);

                    var ms = new MemoryStream();
                    ms.Write(pngBytes, 0, pngBytes.Length);
                    ms.Position = 0;
                    var xImage = XImage.FromStream(ms);
                    // Streams and images are disposed only after pdf.Save, so their data stays
                    // readable while the document is written.
                    images.Add(ms);
                    images.Add(xImage);

                    using var gfx = XGraphics.FromPdfPage(pdfPage);
                    gfx.DrawImage(xImage, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                }

                // Edge case: empty document still produces a valid single blank page.
                if (pageCount == 0)
                {
                    // The blank page keeps PdfSharp's default size, not the computed page size.
                    pdf.AddPage();
                }

                pdf.Save(path);
            }
            finally
            {
                foreach (var d in images) d.Dispose();
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Warning("Reports", $"PDF export to '{path}' failed", ex);
            return false;
        }
    }

    private static byte[] RenderPageToPng(Visual pageVisual, double wDip, double hDip)
    {
        // 150/96 = 1.5625, so a portrait page renders at 1275×1650 px.
        const double scale = RenderDpi / 96.0;
        int pxW = (int)Math.Ceiling(wDip * scale);
        int pxH = (int)Math.Ceiling(hDip * scale);

        // DrawingVisual gives us a clean white background so report panels don't render over a
        // transparent canvas.
        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            // White is painted first because a Pbgra32 bitmap starts transparent.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, wDip, hDip));
            // Drawn in DIPs; the 150 dpi bitmap scales this to the pixel size.
            dc.DrawRectangle(new VisualBrush(pageVisual) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, wDip, hDip) }, null,
                new Rect(0, 0, wDip, hDip));
        }

        var bmp = new RenderTargetBitmap(pxW, pxH, RenderDpi, RenderDpi, PixelFormats.Pbgra32);
        bmp.Render(drawing);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
