/*
 * Decides whether a PDF's own text layer is enough and, if it is not, rebuilds the PDF from OCR.
 * IndexPDF writes the bytes to a temporary file, reads its text and page count, and returns null
 * when the text is judged sufficient. Otherwise ProcessOCR renders each page to an image in a
 * folder named after the file. It picks languages from the first page if none were given, and runs
 * TesseractOCR.IndexImage on every page in parallel. It then merges the per-page PDFs into one
 * byte array. ProcessOCR removes the image folder after OCR, and IndexPDF deletes the temporary
 * PDF in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WelneDex;

namespace FileToText
{
    public class ConvertFile
    {
        public static byte[] IndexPDF(byte[] data, List<string> sourceLanguageCodes)
        {
            string pdfFilename = GetTextUtility.SaveOutFile(data, "pdf");
            GetTextResult result = new GetTextResult();
            try
            {
                PDFToText converter = new PDFToText();
                string pText = converter.ExtractText(pdfFilename).Trim();
                // The primary converter's page count is used first. The TIFF counter below only
                // replaces it when the primary reports 0. Any exception from the TIFF counter is
                // ignored, so ImageCount keeps the primary value.
                result.ImageCount = PDFConverter.GetPageCount(pdfFilename);

                try
                {
                    int tiffPageCount = PDFToTiff.GetPageCount(pdfFilename);
                    if (result.ImageCount == 0 && tiffPageCount > 0)
                    {
                        result.ImageCount = tiffPageCount;
                    }
                }
                catch
                {
                }


                // Blank extracted text skips the sufficiency test and always goes to OCR, whatever
                // the page count.
                if (!String.IsNullOrWhiteSpace(pText))
                {
                    // Text counts as sufficient when it exceeds 10% of 250 words per page; e.g. 4
                    // pages need more than 100 words. A zero page count also returns null. Only
                    // the first language code is used; without one the words are counted
                    // generically.
                    if (result.ImageCount < 1 || (sourceLanguageCodes != null && sourceLanguageCodes.Count > 0 ? Words.WordCountSpecific(sourceLanguageCodes[0], pText) : Words.WordCountGeneric(pText)) > ((result.ImageCount * 250) * .1))
                    {
                        return null;
                    }
                }
                // ProcessOCR still needs the PDF on disk, so the delete in finally runs only after
                // it returns or throws.
                return ProcessOCR(pdfFilename, sourceLanguageCodes);
            }
            finally
            {
                Utilities.DeleteFile(pdfFilename);
            }
        }

        private static byte[] ProcessOCR(string filename, List<string> sourceLanguageCodes)
        {
            GetTextResult result = new GetTextResult();

            result.Pages = new List<OCRPage>();

            int imageCount = PDFToTiff.GetPageCount(filename);

            // The image folder sits beside the PDF and takes the PDF's name without its extension;
            // for example, C:\t\a1.pdf gives C:\t\a1.
            string tempFolder = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            // At most 150 pages go through PDFConverter; a longer document is converted to TIFF
            // images by PDFToTiff instead.
            if (imageCount <= 150)
            {
                GetTextUtility.LogError("PDF page count <= 150, using primary");
                result.Pages.AddRange(PDFConverter.ConvertPDFToImages(tempFolder, filename));
            }
            else
            {
                GetTextUtility.LogError("PDF page count > 100, using secondary");
                result.Pages.AddRange(PDFToTiff.ConvertPDFtoTiffs(tempFolder, filename, true));
            }

            if (result.Pages.Count > 0)
            {
                // From here on, the page count is the number of images actually produced, not the
                // earlier estimate.
                result.ImageCount = result.Pages.Count;

                //determine appropriate languages
                if (sourceLanguageCodes == null || sourceLanguageCodes.Count == 0)
                {
                    // Only the first page image is used to detect languages. If detection throws,
                    // the list stays null or empty and is passed on as it is.
                    try
                    {
                        sourceLanguageCodes = OCRConfidence.GetConfidenceLanguages(result.Pages[0].ImageLocation);
                    }
                    catch { }
                }

                try
                {
                    TesseractOCR tess_ocr = new TesseractOCR(sourceLanguageCodes);

                    //doing a parallel ocr from image to pdf
                    List<int> pagestocheck = new List<int>();
                    // Each parallel iteration gets its own page index and writes only that page's
                    // IndexedPDF, so no two iterations write the same element. The Pages list is
                    // not resized while the loop runs.
                    for (int z = 0; z < result.Pages.Count; z++)
                    {
                        pagestocheck.Add(z);
                    }

                    ParallelOptions po = new ParallelOptions();
                    // Parallelism is capped at the machine's core count, since each page starts
                    // its own Tesseract process.
                    po.MaxDegreeOfParallelism = SystemInfo.CoreCount;
                    Parallel.ForEach(pagestocheck, po, currentPage =>
                    {
                        result.Pages[currentPage].IndexedPDF = tess_ocr.IndexImage(result.Pages[currentPage].ImageLocation);
                    });

                    return PDFMerge.MergePDFArray(result);
                }
                catch (Exception err)
                {
                    // The error is logged with its stack trace and then rethrown. The finally
                    // block still tries to delete the image folder.
                    GetTextUtility.LogError("Error at OCR head: " + err.ToString());
                    throw;
                }
                finally
                {
                    try
                    {
                        Directory.Delete(tempFolder, true);
                    }
                    catch (Exception) { }
                }
            }
            else
                GetTextUtility.DeleteTempFolder(tempFolder);

            // Null is returned when no page images were produced.
            return null;
        }
    }
}
