// Stand-in for Spire.PDF (not served here): PdfDocument loads a PDF file and renders a page to a System.Drawing image through the PDFtoImage package (pdfium + SkiaSharp).
using System;
using System.Drawing;
using System.IO;
using PDFtoImage;

namespace Spire.Pdf
{
    public class PdfDocument
    {
        /// <summary>Resolution of SaveAsImage, in dots per inch.</summary>
        private const int Dpi = 96;
        private byte[] pdf;

        public PdfPageCollection Pages { get; } = new PdfPageCollection();

        /// <summary>Replaces the loaded document; throws when the file cannot be read or is not a PDF (the document is then empty).</summary>
        public void LoadFromFile(string filename)
        {
            Close();
            byte[] bytes = File.ReadAllBytes(filename);
            int count = Conversion.GetPageCount(bytes);
            pdf = bytes;
            Pages.Count = count;
        }

        /// <summary>Renders page pageIndex (0-based). Off Windows, System.Drawing throws PlatformNotSupportedException.</summary>
        public Image SaveAsImage(int pageIndex)
        {
            if (pdf == null) throw new InvalidOperationException("No document is loaded.");
            if (pageIndex < 0 || pageIndex >= Pages.Count) throw new ArgumentOutOfRangeException(nameof(pageIndex));
            using var png = new MemoryStream();
            Conversion.SavePng(png, pdf, pageIndex, null, new RenderOptions { Dpi = Dpi });
            png.Position = 0;
            // A Bitmap read from a stream needs that stream for its whole life; the copy does not.
            using var decoded = new Bitmap(png);
            return new Bitmap(decoded);
        }

        public void Close()
        {
            pdf = null;
            Pages.Count = 0;
        }
    }

    public class PdfPageCollection
    {
        public int Count { get; internal set; }
    }
}
