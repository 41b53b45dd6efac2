// Stand-in for O2S PDFRender4NET (not served), a renderer that is not rebuilt: page sizes come from the real file
// (read by PDFsharp), and a page comes out as a white bitmap of its size at the asked resolution.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using O2S.Components.PDFRender4NET.Printing;
using PdfSharp.Pdf;

namespace O2S.Components.PDFRender4NET
{
    public enum PDFGraphicEngine
    {
        GDI,
        Quadrifoglio
    }

    public class PDFFile : IDisposable
    {
        readonly double[][] pageSizes;

        PDFFile(PdfDocument document)
        {
            pageSizes = document.Pages.Cast<PdfPage>().Select(p => new[] { p.Width.Point, p.Height.Point }).ToArray();
        }

        public PDFGraphicEngine GraphicEngine { get; set; }

        public static PDFFile Open(string fileName)
        {
            return Open(fileName, null);
        }

        public static PDFFile Open(string fileName, byte[] password)
        {
            using (FileStream stream = File.OpenRead(fileName))
            using (PdfDocument document = StandIns.PdfReading.Open(stream, password == null ? null : System.Text.Encoding.ASCII.GetString(password)))
                return new PDFFile(document);
        }

        public Bitmap GetPageImage(int pageNumber, int dpi, PDFPrintContent printContent)
        {
            var image = new Bitmap((int)Math.Round(pageSizes[pageNumber][0] / 72 * dpi), (int)Math.Round(pageSizes[pageNumber][1] / 72 * dpi), PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(image))
                g.Clear(Color.White);
            image.SetResolution(dpi, dpi);
            return image;
        }

        // White is black-and-white already.
        public Bitmap GetBWPageImage(int pageNumber, int dpi, PDFPrintContent printContent)
        {
            return GetPageImage(pageNumber, dpi, printContent);
        }

        public void Dispose()
        {
        }
    }
}

namespace O2S.Components.PDFRender4NET.Printing
{
    public enum PDFPrintContent
    {
        Page
    }
}
