/*
 * Pulls the embedded images out of PDF pages with iTextSharp instead of rendering the pages. The
 * content parser feeds each page's drawing operations to ImageRenderListener, which keeps every
 * image that has a /Filter entry as a System.Drawing image. The converters run each image through
 * WSImage (deskew attempt, ConvertBlackWhite, SetMinImageSize(1200)) and save it as a TIFF named
 * after the PDF, the page and the image number. The listener owns the images and disposes them on
 * Clear, so they are usable only until then.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using WelneDex;

namespace FileToText
{
    /// <summary>
    /// Support PDF conversions to Tiff files.
    /// </summary>
    public static class PdfImageExtractor
    {
        /// <summary>
        /// Returns the number of images found on page 1, not the number of pages, or -1 if parsing
        /// throws. The PdfReader is opened outside the try, so an unreadable file still throws.
        /// </summary>
        public static int GetPageCount(string filename)
        {
            using (PdfReader reader = new PdfReader(filename))
            {
                try
                {
                    PdfReaderContentParser parser = new PdfReaderContentParser(reader);
                    ImageRenderListener listener = null;
                    parser.ProcessContent(1, (listener = new ImageRenderListener()));
                    return listener.Images.Count;
                }
                catch
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// pageNumber is 1-based, as iTextSharp counts pages.
        /// </summary>
        public static bool IsPDFPageHaveImages(string filename, int pageNumber)
        {
            using (PdfReader reader = new PdfReader(filename))
            {
                PdfReaderContentParser parser = new PdfReaderContentParser(reader);
                ImageRenderListener listener = null;
                parser.ProcessContent(pageNumber, (listener = new ImageRenderListener()));
                return listener.Images.Count > 0;
            }
        }


        public static List<OCRPage> ConvertPDFtoImages(string filename)
        {
            // Output files sit beside the PDF. For example, in\doc.pdf, page 3, image 1 gives
            // in\doc_0003_0001.tif.
            string outpath = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
            List<OCRPage> resultOCRPages = new List<OCRPage>();
            using (PdfReader reader = new PdfReader(filename))
            {
                PdfReaderContentParser parser = new PdfReaderContentParser(reader);
                ImageRenderListener listener = new ImageRenderListener();
                for (int pageNum = 1; pageNum <= reader.NumberOfPages; pageNum++)
                {
                    // One listener is reused for all pages, so it is cleared before and after each
                    // page to dispose the previous page's images.
                    listener.Clear();
                    parser.ProcessContent(pageNum, listener);
                    // Pages with no images, or with more than 100, are skipped whole.
                    if(listener != null && listener.Images.Count > 0 && listener.Images.Count <= 100)
                    { 
                        for (int iterator = 0; iterator < listener.Images.Count; iterator++)
                        {
                            // A failing image is skipped on its own, and a deskew that throws is
                            // ignored while the remaining steps still run. The OCRPage is added
                            // only after SaveImage returns.
                            try
                            {
                                string finalImagePath = outpath + "_" + pageNum.ToString("0000") + "_" + iterator.ToString("0000") + ".tif";
                                using (WSImage wsImage = new WSImage())
                                {
                                    wsImage.LoadImage(listener.Images[iterator]);
                                    try
                                    {
                                        wsImage.DeskewImage();
                                    }
                                    catch (Exception) { }
                                    wsImage.ConvertBlackWhite();
                                    wsImage.SetMinImageSize(1200);
                                    wsImage.SaveImage(finalImagePath, WSImage.ImageExt.TIFF, 100);
                                    OCRPage ocrPage = new OCRPage();
                                    ocrPage.ImageLocation = finalImagePath;
                                    resultOCRPages.Add(ocrPage);
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    listener.Clear();
                    // Forces a collection between pages when GetMemoryUsage reports more than
                    // 4000.
                    if(SystemInfo.GetMemoryUsage() > 4000)
                    {
                        GC.Collect();
                    }
                }
                return resultOCRPages;
            }
        }
        /// <summary>
        /// Runs the same conversion for a single page and returns the file paths. Unlike
        /// ConvertPDFtoImages, it has no 100-image cap and lets any image error reach the caller.
        /// </summary>
        private static List<string> ConvertPDFPageImages(string filename, int pageNumber)
        {
            List<string> resultFiles = new List<string>();
            string outpath = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
            using (PdfReader reader = new PdfReader(filename))
            {
                PdfReaderContentParser parser = new PdfReaderContentParser(reader);
                ImageRenderListener listener = null;
                parser.ProcessContent(pageNumber, (listener = new ImageRenderListener()));
                if (listener.Images.Count > 0)
                {
                    for (int iterator = 0; iterator < listener.Images.Count; iterator++)
                    {
                        string finalImagePath = outpath + "_" + pageNumber.ToString("0000") + "_" + iterator.ToString("0000") + ".tif";
                        using (WSImage wsImage = new WSImage())
                        {
                            wsImage.LoadImage(listener.Images[iterator]);
                            try
                            {
                                wsImage.DeskewImage();
                            }
                            catch (Exception) { }
                            wsImage.ConvertBlackWhite();
                            wsImage.SetMinImageSize(1200);
                            wsImage.SaveImage(finalImagePath, WSImage.ImageExt.TIFF, 100);
                        }
                        resultFiles.Add(finalImagePath);
                    }
                }
                listener.Clear();
                return resultFiles;
            }
        }
    }

    class ImageRenderListener : IRenderListener
    {
        List<Image> _images = new List<Image>();
        public List<Image> Images
        {
            get { return _images; }
        }
        public void BeginTextBlock() { }
        public void EndTextBlock() { }
        public void RenderImage(ImageRenderInfo renderInfo)
        {
            PdfImageObject image = renderInfo.GetImage();
            PdfObject filter = image.Get(PdfName.FILTER);
            // Images without a /Filter entry are not collected.
            if (filter != null)
            {
                System.Drawing.Image img = image.GetDrawingImage();
                string furtherExt = ".";
                if (filter == PdfName.DCTDECODE) furtherExt += PdfImageObject.ImageBytesType.JPG.FileExtension;
                else if (filter == PdfName.JPXDECODE) furtherExt += PdfImageObject.ImageBytesType.JP2.FileExtension;
                else if (filter == PdfName.FLATEDECODE) furtherExt += PdfImageObject.ImageBytesType.PNG.FileExtension;
                else if (filter == PdfName.LZWDECODE) furtherExt += PdfImageObject.ImageBytesType.CCITT.FileExtension;

                // Images are kept in the order they are drawn, and that order becomes the image
                // number in the file names.
                this.Images.Add(img);
            }
        }
        public void RenderText(TextRenderInfo renderInfo) { }
        /// <summary>
        /// Disposes every collected image before emptying the list, so any Image taken from Images
        /// is unusable after this call.
        /// </summary>
        public void Clear()
        {
            foreach (var image in _images)
            {
                image.Dispose();
            }
            _images.Clear();
        }
    }
}
