using System;
using System.Collections.Generic;
using System.IO;
using WelneDex;

namespace FileToText
{
    public class ImageProcessor
    {
        /// <summary>
        /// The input file is always deleted, including when OCR throws.
        /// </summary>
        public static GetTextResult DoOCR(byte[] data, string extension, List<string> sourceLanguageCodes)
        {
            GetTextResult result = new GetTextResult();

            result.IsOCRResult = true;

            //ocr content here, and return content
            string filename = GetTextUtility.SaveOutFile(data, extension);

            if (extension.ToLower().Contains("gif"))
            {
                //some problem with Tesseract and gif, so convert here

                using (WSImage wsi = new WSImage())
                {
                    wsi.LoadImage(filename);
                    // The TIFF is written only if the image loaded, otherwise the new name points
                    // to no file. The .gif is deleted here, as finally deletes only the new name.
                    Utilities.DeleteFile(filename);
                    filename = Path.ChangeExtension(filename, ".tif");
                    if (wsi.Img != null)
                    {
                        // Raises small images to at least 1200 before saving.
                        wsi.SetMinImageSize(1200);
                        wsi.SaveImage(filename, WSImage.ImageExt.TIFF, 100);
                    }
                }
            }

            //determine appropriate languages
            if (sourceLanguageCodes == null)
            {
                try
                {
                    sourceLanguageCodes = new List<string>() { OCRConfidence.GetConfidenceLanguage(filename) };
                }
                catch { }
                // Falls back to English only when detection threw before the assignment.
                if (sourceLanguageCodes == null)
                {
                    sourceLanguageCodes = new List<string>() { "eng" };
                }
            }

            try
            {
                TesseractOCR tess_ocr = new TesseractOCR(sourceLanguageCodes);
                result.Text = tess_ocr.OCRImage(filename);
            }
            finally
            {
                Utilities.DeleteFile(filename);
            }
            return result;
        }

    }
}
