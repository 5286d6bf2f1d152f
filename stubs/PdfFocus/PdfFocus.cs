// Stand-in for SautinSoft.PdfFocus (PDF Focus .Net), a licensed component that is not served.
// No valid serial exists for it, so the licence check refuses every document: OpenPdf fails and
// nothing is converted.
using System;
using System.Drawing.Imaging;

namespace SautinSoft
{
    public class PdfFocus
    {
        private string serial;

        public string Serial
        {
            set { serial = value; }
        }

        public int PageCount { get; private set; }

        public CWordOptions WordOptions { get; } = new CWordOptions();

        public CImageOptions ImageOptions { get; } = new CImageOptions();

        /// <summary>
        /// Always throws after setting PageCount to 0, so nothing is ever opened and the To methods
        /// below always throw too; the library's OpenPdf loads the given PDF for conversion.
        /// </summary>
        public void OpenPdf(string fileName)
        {
            ClosePdf();
            throw new InvalidOperationException("PDF Focus .Net: the serial '" + serial + "' is not valid; the document is not opened.");
        }

        public void ClosePdf()
        {
            PageCount = 0;
        }

        public string ToText()
        {
            throw NotOpened();
        }

        public int ToWord(string fileName)
        {
            throw NotOpened();
        }

        public int ToImage(string folder, string fileNamePrefix, out string[] files)
        {
            throw NotOpened();
        }

        private static Exception NotOpened()
        {
            return new InvalidOperationException("PDF Focus .Net: no document is open.");
        }

        public class CWordOptions
        {
            public bool KeepCharScaleAndSpacing { get; set; }
            public bool ShowInvisibleText { get; set; }
            public bool DetectTables { get; set; }
            public eRenderMode RenderMode { get; set; }
            public eWordDocument Format { get; set; }

            public enum eRenderMode { Exact, Flowing }

            public enum eWordDocument { Docx, Rtf }
        }

        public class CImageOptions
        {
            public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
            public int Dpi { get; set; } = 96;
        }
    }
}
