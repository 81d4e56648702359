// Stand-in for the PdfiumViewer library (not served by NuGet): only the members SubPrint calls.
// Each page is rendered with PDFium (bblanchon.PDFium.Linux) and drawn on the printed page.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        [DllImport("pdfium")] static extern void FPDF_InitLibrary();
        [DllImport("pdfium")] static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [DllImport("pdfium")] static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport("pdfium")] static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport("pdfium")] static extern double FPDF_GetPageWidth(IntPtr page);
        [DllImport("pdfium")] static extern double FPDF_GetPageHeight(IntPtr page);
        [DllImport("pdfium")] static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
        [DllImport("pdfium")] static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport("pdfium")] static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport("pdfium")] static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport("pdfium")] static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium")] static extern void FPDF_CloseDocument(IntPtr document);

        // PDFium is not thread-safe
        static readonly object pdfium = new object();
        const int dpi = 200;

        GCHandle data;
        IntPtr document;
        int pageCount;

        static PdfDocument()
        {
            FPDF_InitLibrary();
        }

        public static PdfDocument Load(Stream stream)
        {
            MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            PdfDocument pdf = new PdfDocument();
            pdf.data = GCHandle.Alloc(memory.ToArray(), GCHandleType.Pinned);
            lock (pdfium)
            {
                pdf.document = FPDF_LoadMemDocument(pdf.data.AddrOfPinnedObject(), (int)memory.Length, null);
                if (pdf.document == IntPtr.Zero)
                {
                    pdf.data.Free();
                    throw new InvalidDataException("The data is no PDF document");
                }
                pdf.pageCount = FPDF_GetPageCount(pdf.document);
            }
            return pdf;
        }

        public PrintDocument CreatePrintDocument()
        {
            PrintDocument printDocument = new PrintDocument();
            int pageIndex = 0;
            printDocument.BeginPrint += (sender, e) => pageIndex = 0;
            printDocument.PrintPage += (sender, e) =>
            {
                using (Bitmap page = renderPage(pageIndex))
                {
                    // fitted into the printable area, keeping its shape
                    Rectangle area = e.MarginBounds;
                    float scale = Math.Min((float)area.Width / page.Width, (float)area.Height / page.Height);
                    e.Graphics.DrawImage(page, area.X, area.Y, page.Width * scale, page.Height * scale);
                }
                e.HasMorePages = ++pageIndex < pageCount;
            };
            return printDocument;
        }

        Bitmap renderPage(int index)
        {
            lock (pdfium)
            {
                IntPtr page = FPDF_LoadPage(document, index);
                int width = (int)(FPDF_GetPageWidth(page) * dpi / 72), height = (int)(FPDF_GetPageHeight(page) * dpi / 72);
                Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
                IntPtr pdfBitmap = FPDFBitmap_CreateEx(width, height, 4, bits.Scan0, bits.Stride);
                FPDFBitmap_FillRect(pdfBitmap, 0, 0, width, height, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(pdfBitmap, page, 0, 0, width, height, 0, 0x800);
                FPDFBitmap_Destroy(pdfBitmap);
                bitmap.UnlockBits(bits);
                FPDF_ClosePage(page);
                return bitmap;
            }
        }

        public void Dispose()
        {
            lock (pdfium)
            {
                FPDF_CloseDocument(document);
            }
            data.Free();
        }
    }
}
