// Stand-in for iTextSharp 5 (iTextSharp.text.pdf: PdfReader, PdfObject, PdfName), which is not served;
// the document is read with PdfPig.
using System;
using System.Collections.Generic;
using UglyToad.PdfPig;

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        internal readonly PdfDocument Document;

        public PdfReader(string filename)
        {
            Document = PdfDocument.Open(filename);
        }

        public int NumberOfPages
        {
            get { return Document.NumberOfPages; }
        }

        public void Dispose()
        {
            Document.Dispose();
        }
    }

    public class PdfObject
    {
    }

    public class PdfName : PdfObject
    {
        private static readonly Dictionary<string, PdfName> names = new Dictionary<string, PdfName>();

        public static readonly PdfName FILTER = Of("Filter");
        public static readonly PdfName DCTDECODE = Of("DCTDecode");
        public static readonly PdfName JPXDECODE = Of("JPXDecode");
        public static readonly PdfName FLATEDECODE = Of("FlateDecode");
        public static readonly PdfName LZWDECODE = Of("LZWDecode");

        private PdfName(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        internal static PdfName Of(string name)
        {
            // Names are interned in this stub, so reference comparison with == matches by name.
            lock (names)
            {
                PdfName pdfName;
                if (!names.TryGetValue(name, out pdfName))
                {
                    pdfName = new PdfName(name);
                    names.Add(name, pdfName);
                }
                return pdfName;
            }
        }
    }
}
