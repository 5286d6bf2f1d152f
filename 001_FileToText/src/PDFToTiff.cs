/*
 * Turns each page of a PDF into one TIFF in a work folder by pulling out an image embedded on the
 * page with PdfSharp, rather than rendering the page. ConvertPDFtoTiffs walks the pages, serially
 * or in parallel, and calls ProcessPage for each one. ProcessPage names the file Page_NNNN.tif
 * from the zero-based page index, reuses a file already there, and otherwise hands the image
 * dictionary to ExportImage. ExportImage decodes by /Filter, runs the WSImage steps and reports
 * failure for unhandled filters, errors or tiny output. A page whose image can't be exported gets
 * no entry, so the result can be shorter than the page count.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelneDex;

namespace FileToText
{
    using BitMiracle.LibTiff.Classic;
    using System.Threading;

    /// <summary>
    /// Support PDF conversions to Tiff files.
    /// </summary>
    public static class PDFToTiff
    {
        #region Public API
        /// <summary>
        /// Convert the given PDF file to a collection of image files. The images will be placed in the given temp folder.
        /// Caller responsible for clean up.
        /// </summary>
        /// <param name="imageFolder">Temporary folder to be available for the duration of the OCR process.</param>
        /// <param name="sourcePdf">File to process.</param>
        public static List<OCRPage> ConvertPDFtoTiffs(string imageFolder, string sourcePdf, bool inParallel)
        {
            // Shared by all page workers; ProcessPage adds to it under a lock.
            List<OCRPage> filenames = new List<OCRPage>();
            // Set by a worker that finds memory too low. Iterations that check it afterwards skip
            // their page, and after the loop it triggers a sequential rerun.
            bool breakAll = false;
            try
            {
                using (PdfDocument pdf = PdfReader.Open(sourcePdf))
                {
                    if(inParallel)
                    {
                        var po = new ParallelOptions();
                        po.MaxDegreeOfParallelism = SystemInfo.CoreCount;
                        // Pages are processed in parallel and added as they finish; the list is
                        // put back in page order, which the zero-padded file names give.
                        Parallel.For(0, pdf.Pages.Count, po, i =>
                        {
                            if (!breakAll)
                            {
                                ProcessPage(pdf, i, imageFolder, filenames);
                                // Once usage passes half of total memory, the worker collects and
                                // waits half a second. If free memory is then still under 6000,
                                // the partial list is dropped and the run is abandoned.
                                if (SystemInfo.GetMemoryUsage() > SystemInfo.GetTotalMemeory() * .5)
                                {
                                    GC.Collect();
                                    Thread.Sleep(500);
                                    if (SystemInfo.GetMemoryFree() < 6000)
                                    {
                                        filenames.Clear();
                                        breakAll = true;
                                    }
                                }
                            }
                        });
                        filenames.Sort((a, b) => string.CompareOrdinal(a.ImageLocation, b.ImageLocation));
                    }
                    else
                    {
                        // The sequential path has no memory checks and adds pages in order, so it
                        // needs no sort.
                        for (int i = 0; i < pdf.Pages.Count; i++)
                        {
                            ProcessPage(pdf, i, imageFolder, filenames);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from opening the PDF or from a page, is logged with the
                // number of pages done so far and leaves an empty list.
                GetTextUtility.LogError("Error in PDF to Tiff: " + ex.ToString() + " Filename count: " + filenames.Count.ToString());
                filenames.Clear();
            }
            // breakAll is only set in the parallel branch, so the rerun with inParallel false
            // cannot recurse again.
            if(breakAll)
            {
                GC.Collect();
                Thread.Sleep(4000);
                // After a memory abort, the whole file is redone sequentially. Pages whose TIFF
                // already exists are not converted again by ProcessPage, only listed.
                filenames = ConvertPDFtoTiffs(imageFolder, sourcePdf, false);
            }
            return filenames;
        }

        /// <summary>
        /// i is the zero-based page index, so the first page gives Page_0000.tif. The four-digit
        /// padding keeps names sorting in page order for up to 10000 pages.
        /// </summary>
        private static void ProcessPage(PdfDocument pdf, int i, string imageFolder, List<OCRPage> filenames)
        {
            // ugly but we need this to align with previous behavior of how tiff page file names are generated
            string filename = Path.Combine(imageFolder, "Page_" + i.ToString("0000") + ".tif");

            // see if we already have this file
            if (!File.Exists(filename))
            {
                // The OCRPage is added only once an export succeeds. Pages with no resources, no
                // XObjects or no image XObject add nothing.
                OCRPage ocrPage = new OCRPage();

                // try to render this page into a tiff file
                var page = pdf.Pages[i];
                PdfDictionary resources = page.Elements.GetDictionary("/Resources");
                if (resources != null)
                {
                    PdfDictionary xObjects = resources.Elements.GetDictionary("/XObject");
                    if (xObjects != null)
                    {
                        foreach (PdfItem item in xObjects.Elements.Values)
                        {
                            // Only XObjects held by reference are examined; a direct entry is
                            // passed over.
                            PdfReference reference = item as PdfReference;
                            if (reference != null)
                            {
                                PdfDictionary xObject = reference.Value as PdfDictionary;
                                // Form XObjects and other subtypes are skipped, so images nested
                                // inside forms are not found.
                                if (xObject != null && xObject.Elements.GetString("/Subtype") == "/Image")
                                {
                                    // All images of a page share one file name, so only the first
                                    // image that exports is used; the return below ends the page
                                    // there.
                                    if (!ExportImage(xObject, filename))
                                        break; // assume failure on one image means all images will be crap (eliminates bonded legal documents)
                                    ocrPage.ImageLocation = filename;
                                    lock (filenames)
                                    {
                                        filenames.Add(ocrPage);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                lock (filenames)
                    filenames.Add(new OCRPage() { ImageLocation = filename });
            }
        }

        /// <summary>
        /// Extract an image from the given xObject and save it to the given file.
        /// </summary>
        /// <param name="image">Image dictionary.</param>
        /// <param name="filename">Place to save.</param>
        /// <returns><c>true</c> on success.</returns>
        static bool ExportImage(PdfDictionary image, string filename)
        {
            bool success = false;
            try
            {
                // The filter name is upper-cased so it matches the case labels below however it is
                // written in the file.
                string filter = image.Elements.GetName("/Filter").ToUpper();
                // data starts as the still-encoded stream bytes. Only the Flate case decodes it;
                // the other cases pass it on as is.
                byte[] data = image.Stream.Value;
                int width = image.Elements.GetInteger("/Width");
                int height = image.Elements.GetInteger("/Height");
                int bitsPerComponent = image.Elements.GetInteger("/BitsPerComponent");
                // An unlisted filter writes no file and fails the image, as JBIG2 does.
                var pixelFormat = PixelFormat.Format1bppIndexed;

                // The DCT case reads the JPEG straight from this stream; the other cases work from
                // data.
                using (var memStream = new MemoryStream(image.Stream.Value))
                {
                    memStream.Position = 0;
                    Console.WriteLine(filter);
                    switch (filter)
                    {
                        case "/DCTDECODE":
                            using(WSImage wsImage = new WSImage())
                            {
                                wsImage.LoadImage(memStream);
                                try
                                {
                                    wsImage.DeskewImage();
                                }
                                catch (Exception) { }
                                wsImage.ConvertBlackWhite();
                                wsImage.SetMinImageSize(1200);
                                wsImage.SaveImage(filename, WSImage.ImageExt.TIFF, 100);
                            }
                            break;
                        case "/FLATEDECODE":
                            // RGB images hold three components per pixel, so 8 bits per component
                            // make 24 bits per pixel.
                            if (image.Elements["/ColorSpace"] is PdfName colorSpace && colorSpace.Value == "/DeviceRGB")
                                bitsPerComponent *= 3;
                            // Only a /ColorSpace stored directly as the name /DeviceRGB triples
                            // the count. Other spaces, or one given by reference or array, keep
                            // the raw bits per component, so 8-bit images of those kinds take the
                            // 8 bpp path.
                            switch (bitsPerComponent)
                            {
                                // Only 1, 8 and 24 bits per pixel are mapped. 8 bpp images are read
                                // as indexed grey, with a palette from black to white.
                                case 1: pixelFormat = PixelFormat.Format1bppIndexed; break;
                                case 8: pixelFormat = PixelFormat.Format8bppIndexed; break;
                                case 24: pixelFormat = PixelFormat.Format24bppRgb; break;
                                // Any other depth, such as 4 or 16, throws and the image fails.
                                default: throw new Exception("Unknown pixel format " + bitsPerComponent);
                            }
                            data = new FlateDecode().Decode(data);
                            // PDF stores red first, while GDI+ rows hold blue first.
                            if (bitsPerComponent == 24)
                                for (int p = 0; p + 2 < data.Length; p += 3)
                                {
                                    // For example, the pixel R=10, G=20, B=30 becomes the bytes
                                    // 30, 20, 10. Every 24-bit row is width × 3 bytes long, so
                                    // stepping through the whole buffer by three stays on pixel
                                    // boundaries.
                                    byte red = data[p];
                                    data[p] = data[p + 2];
                                    data[p + 2] = red;
                                }
                            using (var bmp = new Bitmap(width, height, pixelFormat))
                            {
                                // The palette is fetched, filled and assigned back, because GDI+
                                // hands out a copy and changes reach the bitmap only on
                                // assignment.
                                if (pixelFormat == PixelFormat.Format8bppIndexed)
                                {
                                    ColorPalette palette = bmp.Palette;
                                    for (int c = 0; c < 256; c++)
                                        palette.Entries[c] = Color.FromArgb(c, c, c);
                                    bmp.Palette = palette;
                                }
                                var bmd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, pixelFormat);
                                // PDF rows are packed to whole bytes, e.g. a 1001-pixel 1-bit row
                                // takes ceil(1001 / 8) = 126 bytes, while GDI+ pads Stride to a
                                // multiple of four (128), so a single block copy would shear the
                                // image.
                                var row = (int)Math.Ceiling((double)width * bitsPerComponent / 8);
                                // Copy line by line to consider stride
                                for (int i = 0; i < height; i++)
                                {
                                    var srcOffset = i * row;
                                    var dstOffset = i * bmd.Stride;
                                    // If data is shorter than height × row bytes, Marshal.Copy
                                    // throws, which fails the image.
                                    System.Runtime.InteropServices.Marshal.Copy(data, srcOffset, bmd.Scan0 + dstOffset, row);
                                }
                                bmp.UnlockBits(bmd);
                                // The bitmap then goes through the same WSImage steps as the JPEG
                                // case and is written as TIFF.
                                using(WSImage wsImage = new WSImage())
                                {
                                    wsImage.LoadImage(bmp);
                                    try
                                    {
                                        wsImage.DeskewImage();
                                    }
                                    catch { }
                                    wsImage.ConvertBlackWhite();
                                    wsImage.SetMinImageSize(1200);
                                    wsImage.SaveImage(filename, WSImage.ImageExt.TIFF, 100);
                                }
                            }
                            break;
                        case "/JPXDECODE":
                            // The JPEG 2000 bytes are wrapped unchanged in a one-strip TIFF tagged
                            // with JP2000 compression and one sample per pixel. WSImage then loads
                            // that file and overwrites it with its processed version.
                            using (var sw = Tiff.Open(filename, "w"))
                            {
                                sw.SetField(TiffTag.IMAGEWIDTH, width);
                                sw.SetField(TiffTag.IMAGELENGTH, height);
                                sw.SetField(TiffTag.COMPRESSION, Compression.JP2000);
                                sw.SetField(TiffTag.BITSPERSAMPLE, bitsPerComponent);
                                sw.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                                sw.WriteRawStrip(0, data, data.Length);
                                sw.Close();
                                sw.Dispose();
                                using (WSImage wsImage = new WSImage())
                                {
                                    wsImage.LoadImage(filename);
                                    try
                                    {
                                        wsImage.DeskewImage();
                                    }
                                    catch { }
                                    wsImage.ConvertBlackWhite();
                                    wsImage.SetMinImageSize(1200);
                                    wsImage.SaveImage(filename, WSImage.ImageExt.TIFF, 100);
                                }
                            }
                            break;
                        case "/JBIG2DECODE":
                            return false;
                        case "/CCITTFAXDECODE":
                            // Fax data is likewise stored raw as one TIFF strip, with the
                            // compression chosen from /K, and is then reloaded and overwritten by
                            // WSImage.
                            using (var sw = Tiff.Open(filename, "w"))
                            {
                                sw.SetField(TiffTag.IMAGEWIDTH, width);
                                sw.SetField(TiffTag.IMAGELENGTH, height);
                                // /K below 0 means Group 4; 0, the default, Group 3 in one dimension,
                                // and above 0 Group 3 in two.
                                int k = image.Elements.GetDictionary("/DecodeParms")?.Elements.GetInteger("/K") ?? 0;
                                // For example, K = -1 selects CCITTFAX4, and K = 2 selects
                                // CCITTFAX3 with two-dimensional coding. A missing /DecodeParms
                                // gives K = 0 and plain CCITTFAX3.
                                sw.SetField(TiffTag.COMPRESSION, k < 0 ? Compression.CCITTFAX4 : Compression.CCITTFAX3);
                                if (k > 0)
                                    sw.SetField(TiffTag.T4OPTIONS, Group3Opt.ENCODING2D);
                                sw.SetField(TiffTag.BITSPERSAMPLE, bitsPerComponent);
                                sw.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                                sw.WriteRawStrip(0, data, data.Length);
                                sw.Close();
                                sw.Dispose();
                                using (WSImage wsImage = new WSImage())
                                {
                                    wsImage.LoadImage(filename);
                                    try
                                    {
                                        wsImage.DeskewImage();
                                    }
                                    catch { }
                                    wsImage.ConvertBlackWhite();
                                    wsImage.SetMinImageSize(1200);
                                    wsImage.SaveImage(filename, WSImage.ImageExt.TIFF, 100);
                                }
                            }
                            break;
                        // This return and the JBIG2 one skip MemoryCleanup and the size check
                        // below.
                        default:
                            return false;
                    }
                }
                success = true;
            }
            catch (Exception ex)
            {
                // Every exception fails the image; only one whose message is exactly this GetName
                // text goes unprinted.
                if (ex.Message != "GetName: Object is not a name.")
                    Console.WriteLine(ex.ToString());
                success = false;
            }
            Utilities.MemoryCleanup();
            // A written file under 2000 bytes counts as a failure and is deleted, so the page gets
            // no entry and a later call won't find it as an existing file.
            if(success && File.Exists(filename) && new FileInfo(filename).Length < 2000)
            {
                success = false;
                Utilities.DeleteFile(filename);
            }
            return success;
        }

        /// <summary>
        /// Unlike PDFConverter.GetPageCount, which gives -1, a failure here returns 1, the same
        /// value as a real one-page PDF.
        /// </summary>
        public static int GetPageCount(string sourcePdf)
        {
            try
            {
                using (PdfDocument pdf = PdfReader.Open(sourcePdf))
                {
                    return pdf.PageCount;
                }
            }
            catch (Exception) { }
            return 1; // need to send back something on failure.
        }
        #endregion
    }
}
