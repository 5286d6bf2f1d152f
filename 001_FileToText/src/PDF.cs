/*
 * Extracts text from PDF bytes by writing them to a temp file, reading the embedded text and page
 * count, and using the word count per page to decide whether OCR is still needed. When OCR runs,
 * ProcessOCR renders the pages as images into a folder beside the temp file, picking one of two
 * renderers by page count. DoOCR then reads those images in parallel and joins their text in page
 * order. GetPDF deletes the temp file in its finally block, and ProcessOCR deletes the image
 * folder after OCR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using WelneDex;

namespace FileToText
{
    public class PDF
    {
        public static GetTextResult GetPDF(byte[] data, bool doOCR, List<string> sourceLanguageCodes)
        {
            // The saved file's path is shared by every later step; the outer try/finally removes
            // that file however the method exits.
            string fileName = GetTextUtility.SaveOutFile(data, "pdf");
            GetTextResult result = new GetTextResult();
            result.IsOCRResult = false;
            try
            {
                // Any exception from the text or page-count read has no catch here, so it reaches
                // the caller after the finally block deletes the file.
                string pdfText = PDFConverter.ConvertPDFToText(fileName, false).Trim();
                result.ImageCount = PDFConverter.GetPageCount(fileName);
                try
                {
                    // The second page count is only a fallback for when the first reader reports
                    // zero pages, and a failure from it is ignored.
                    int tiffPageCount = PDFToTiff.GetPageCount(fileName);
                    if (result.ImageCount == 0 && tiffPageCount > 0)
                        result.ImageCount = tiffPageCount;
                }
                catch { };

                int wordCount = 0;
                // The first language code, when given, selects language-specific word counting;
                // otherwise a generic count is used.
                if (sourceLanguageCodes != null && sourceLanguageCodes.Count > 0)
                    wordCount = Words.WordCountSpecific(sourceLanguageCodes[0], pdfText, default(Words.WordCountMethod));
                else
                    wordCount = Words.WordCountGeneric(pdfText, default(Words.WordCountMethod));

                // enough text per page means the PDF is not a scan
                if (string.IsNullOrWhiteSpace(pdfText) == false)
                {
                    result.Text = pdfText;
                    // The threshold is 25 words per page: for 10 pages OCR is skipped above 250
                    // words. OCR is also skipped when no pages were counted, but only when the
                    // embedded text is not blank.
                    if (result.ImageCount < 1 || wordCount > result.ImageCount * 250 * 0.1)
                    {
                        doOCR = false;
                    }
                }

                if (doOCR)
                {
                    try
                    {
                        // The OCR result replaces the whole result, so the embedded text is kept
                        // by being prepended to the OCR text, or on its own when OCR gave none.
                        result = ProcessOCR(fileName, sourceLanguageCodes);
                        // If ProcessOCR throws, result is not replaced, so the error flags land on
                        // the first result, which already holds the embedded text.
                        if (string.IsNullOrWhiteSpace(result.Text) == false)
                            result.Text = pdfText + " " + result.Text;
                        else
                            result.Text = pdfText;
                    }
                    catch (Exception ex)
                    {
                        result.IsError = true;
                        result.ErrorData = ex.ToString();
                        GetTextUtility.LogError("Error at PDF Parser: " + ex.ToString());
                    }
                }
                return result;
            }
            finally
            {
                // This runs on the normal return and when an exception escapes.
                Utilities.DeleteFile(fileName);
            }
        }

        private static GetTextResult ProcessOCR(string filename, List<string> sourceLanguageCodes)
        {
            GetTextResult result = new GetTextResult();
            result.Pages = new List<OCRPage>();
            result.IsOCRResult = true;
            int pageCount = PDFToTiff.GetPageCount(filename);
            // Images go into a folder named after the temp file without its extension, in the same
            // directory.
            string imageFolder = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
            if (Directory.Exists(imageFolder) == false)
                Directory.CreateDirectory(imageFolder);

            // The page count from PDFToTiff alone decides the renderer: up to 150 pages use
            // PDFConverter, more use PDFToTiff.
            if (pageCount <= 150)
            {
                GetTextUtility.LogError("PDF page count <= 150, using primary");
                result.Pages.AddRange(PDFConverter.ConvertPDFToImages(imageFolder, filename));
            }
            else
            {
                GetTextUtility.LogError("PDF page count > 150, using secondary");
                result.Pages.AddRange(PDFToTiff.ConvertPDFtoTiffs(imageFolder, filename, true));
            }

            if (result.Pages.Count > 0)
            {
                // ImageCount and OCR are only set when rendering produced pages; otherwise the
                // empty image folder is removed and an empty result with no text is returned.
                result.ImageCount = result.Pages.Count;
                try
                {
                    // DoOCR fills this same object in place, so on failure any pages already read
                    // keep their ImageText while Text stays unset.
                    result = DoOCR(result, sourceLanguageCodes);
                }
                catch (Exception ex)
                {
                    result.IsError = true;
                    result.ErrorData = ex.ToString();
                    GetTextUtility.LogError("Error at OCR head: " + ex.ToString());
                }
                try
                {
                    // The rendered images are only needed for OCR; a failed delete is ignored and
                    // the result is still returned.
                    Directory.Delete(imageFolder, true);
                }
                catch { };
            }
            else
                GetTextUtility.DeleteTempFolder(imageFolder);
            return result;
        }

        private static GetTextResult DoOCR(GetTextResult result, List<string> sourceLanguageCodes)
        {
            // With no language given, the languages are detected from the first page image; if
            // detection fails, the null or empty list goes to TesseractOCR as it is.
            if (sourceLanguageCodes == null || sourceLanguageCodes.Count == 0)
            {
                try
                {
                    sourceLanguageCodes = OCRConfidence.GetConfidenceLanguages(result.Pages[0].ImageLocation);
                }
                catch { };
            }

            StringBuilder textString = new StringBuilder();
            // One TesseractOCR instance is shared by all the parallel page reads below.
            TesseractOCR tess_ocr = new TesseractOCR(sourceLanguageCodes);
            // Page indexes are iterated instead of the pages themselves, so each worker writes
            // only its own page's ImageText slot.
            List<int> pageNumbers = new List<int>();
            for (int cntPage = 0; cntPage < result.Pages.Count; cntPage++)
                pageNumbers.Add(cntPage);

            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = SystemInfo.CoreCount;
            // Parallelism is capped at SystemInfo.CoreCount.
            Parallel.ForEach(pageNumbers, options, currentPage =>
            {
                result.Pages[currentPage].ImageText = tess_ocr.OCRImage(result.Pages[currentPage].ImageLocation, TesseractOCR.OCR_OUTPUT.TXT);
            });

            // The text is joined after all parallel reads finish, one line per page in page order,
            // whatever order the reads completed in.
            foreach (OCRPage page in result.Pages)
                textString.AppendLine(page.ImageText);

            GetTextUtility.LogError("Text: " + textString.ToString());
            result.Text = textString.ToString();
            return result;
        }
    }
}
