/*
 * Wraps the PdfFocus engine for three jobs on a PDF path: extracting its text (plain or as RTF),
 * rendering its pages to 300 dpi TIFF files for OCR, and counting its pages. Each method creates
 * its own engine, sets the serial, opens the file and closes it again. Errors are swallowed and
 * show up only in the return value: an empty string, an empty list or -1.
 */
namespace FileToText
{
    using System;
    using System.Collections.Generic;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using WelneDex;

    /// <summary>
    /// Support PDF operations via the SautinSoft PdfFocus library.
    /// </summary>
    public class PDFConverter
    {
        /// <summary>
        /// Return a plain text conversion of the given PDF file (Make sure the file exists first!)
        /// </summary>
        /// <param name="sourceFilename">The PDF.</param>
        /// <param name="rtfOutput">Convert to RTF instead of plain text.</param>
        /// <returns></returns>
        public static string ConvertPDFToText(string sourceFilename, bool rtfOutput = false)
        {
            try
            {
                SautinSoft.PdfFocus f = new SautinSoft.PdfFocus();
                // Activate SautinSoft.PdfFocus.
                f.Serial = "YOUR-PDFFOCUS-SERIAL";
                // Open a PDF document.
                f.OpenPdf(sourceFilename);
                // An empty PDF is closed and gives "". For a PDF with pages, the finally block
                // closes it even on the early returns below.
                if (f.PageCount > 0)
                {
                    try
                    {
                        if (rtfOutput == true)
                        {
                            // The RTF is written beside the source under the same name, e.g. a.pdf
                            // gives a.rtf. It is read back and deleted; if no file appears, the
                            // method ends with "".
                            string rtfFilename = Path.ChangeExtension(sourceFilename, "rtf");
                            f.WordOptions.KeepCharScaleAndSpacing = true;
                            f.WordOptions.ShowInvisibleText = true;
                            f.WordOptions.DetectTables = true;
                            f.WordOptions.RenderMode = SautinSoft.PdfFocus.CWordOptions.eRenderMode.Flowing;
                            f.WordOptions.Format = SautinSoft.PdfFocus.CWordOptions.eWordDocument.Rtf;
                            f.ToWord(rtfFilename);
                            if (File.Exists(rtfFilename))
                            {
                                string rtfText = File.ReadAllText(rtfFilename);
                                Utilities.DeleteFile(rtfFilename);
                                return rtfText;
                            }
                        }
                        else
                        {
                            // CR is turned into LF first, so a CRLF pair becomes two LFs before
                            // ContiguousLines is applied, and the pattern only ever sees LF line
                            // ends.
                            return WSRegEx.ContiguousLines.Replace(f.ToText().Replace("\r", "\n"), "\n");
                        }
                    }
                    finally
                    {
                        f.ClosePdf();
                    }
                }
                else
                    f.ClosePdf();
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Make OCR-able images from the PDF.
        /// </summary>
        public static List<OCRPage> ConvertPDFToImages(string folder, string sourcePDF)
        {
            List<OCRPage> resultsOCRPages = new List<OCRPage>();
            try
            {
                // Create a PDF document class.
                SautinSoft.PdfFocus f = new SautinSoft.PdfFocus();
                f.Serial = "YOUR-PDFFOCUS-SERIAL";
                // Open our PDF document.
                f.OpenPdf(sourcePDF);
                try
                {
                    if (f.PageCount > 0)
                    {
                        // Convert entire PDF to Tiff images.
                        f.ImageOptions.ImageFormat = ImageFormat.Tiff;
                        f.ImageOptions.Dpi = 300;
                        string[] outFiles;
                        // ToImage writes one file per page into folder with the "page" prefix.
                        // Each path becomes an OCRPage with no text yet.
                        f.ToImage(folder, "page", out outFiles);
                        foreach (string outFile in outFiles)
                        {
                            OCRPage ocrPage = new OCRPage();
                            ocrPage.ImageLocation = outFile;
                            resultsOCRPages.Add(ocrPage);
                        }
                    }
                }
                finally
                {
                    f.ClosePdf();
                }
            }
            catch (Exception) { }
            // If anything throws, the list is returned as far as it got, usually empty.
            return resultsOCRPages;
        }

        public static int GetPageCount(string sourcePDF)
        {
            try
            {
                // Create a PDF document class.
                SautinSoft.PdfFocus f = new SautinSoft.PdfFocus();
                f.Serial = "YOUR-PDFFOCUS-SERIAL";
                // Open our PDF document.
                f.OpenPdf(sourcePDF);
                int pages = f.PageCount;
                f.ClosePdf();
                return pages;
            }
            catch (Exception) { }
            // -1 marks a failure, which keeps it apart from a readable PDF with zero pages.
            return -1;
        }
    }
}
