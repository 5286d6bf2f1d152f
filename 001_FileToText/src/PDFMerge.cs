/*
 * Joins the per-page indexed PDFs of a GetTextResult into one document with PdfSharp. It merges
 * two byte arrays at a time, going through temporary files for each pair.
 */
using System.Linq;
using System.IO;
using WelneDex;
using PdfSharp;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf;
using FileToText;

namespace FileToText
{
    public class PDFMerge
    {
        public static byte[] MergePDFArray(GetTextResult list)
        {
            if (list.Pages.Count == 0)
            {
                return null;
            }
            if (list.Pages.Count == 1)
            {
                return list.Pages[0].IndexedPDF;
            }
            // Folds everything into the first page. For example, three pages give merge(merge(p0,
            // p1), p2). Page 0's IndexedPDF is overwritten and ends up holding the whole document.
            for (int i = 1; i < list.Pages.Count; i++)
            {
                list.Pages[0].IndexedPDF = MergePDFs(list.Pages[0].IndexedPDF, list.Pages[i].IndexedPDF);
            }
            return list.Pages[0].IndexedPDF;
        }

        public static byte[] MergePDFs(byte[] baseArray, byte[] addArray)
        {
            string baseFile = GetTextUtility.SaveOutFile(baseArray, "pdf");
            string addFile = GetTextUtility.SaveOutFile(addArray, "pdf");
            try
            {
                using (PdfDocument writer = PdfReader.Open(baseFile, PdfDocumentOpenMode.Modify))
                {
                    // Import mode is what lets PdfSharp add these pages to another document. The
                    // base is opened in Modify mode so it can take them.
                    using (PdfDocument content = PdfReader.Open(addFile, PdfDocumentOpenMode.Import))
                    {
                        // Pages from an Import-mode document are imported into the base document.
                        CopyPages(content, writer);

                        using (MemoryStream stream = new MemoryStream())
                        {
                            writer.Save(stream);
                            return Utilities.GetByteArrayFromStream(stream);
                        }
                    }
                }
            }
            finally
            {
                // The temporary files are removed whether the merge worked or threw.
                Utilities.DeleteFile(baseFile);
                Utilities.DeleteFile(addFile);
            }
        }

        private static void CopyPages(PdfDocument from, PdfDocument to)
        {
            for (int i = 0; i < from.PageCount; i++)
                to.AddPage(from.Pages[i]);
        }
    }
}
