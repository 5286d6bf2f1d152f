/*
 * Runs the text-extraction and OCR layer on images and PDFs generated in memory. Picture draws a
 * phrase into a bitmap, and Pdf and ImagePdf build documents from text pages, scanned JPEG pages
 * or hand-made raw image streams. Save writes these into a folder owned by the test instance,
 * which Dispose deletes. Each test passes them to GetTextUtility, TesseractOCR, PDFToText,
 * PdfImageExtractor, PDFToTiff, ConvertFile or PDFMerge and checks the recognised text, the counts
 * and the files written. The PDF library's font resolver is process-wide, so the constructor
 * installs one only when none is set yet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using FileToText;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Tests
{
    public class PdfOcrTests : IDisposable
    {
        private const string Words = "Quick brown foxes jump";
        private const string LaterWords = "Lazy dogs sleep late";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder; the "N"
        /// format gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "pdfocr" + Guid.NewGuid().ToString("N"));

        // TesseractOCR rewrites the codes of the list it is given, so each call gets its own list.
        private static List<string> Eng => new List<string> { "eng" };

        public PdfOcrTests()
        {
            Directory.CreateDirectory(folder);
            // The resolver setting is global to the process, so it is set only when no earlier
            // test has set it.
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new DejaVuResolver();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Resolves every family, bold or italic, to the single face "DejaVuSans" and serves that
        /// face's bytes from one fixed TrueType path. Drawing text therefore needs that file to
        /// exist on the test machine.
        /// </summary>
        private class DejaVuResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                return new FontResolverInfo("DejaVuSans");
            }

            public byte[] GetFont(string faceName)
            {
                return File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
            }
        }

        /// <summary>
        /// Draws the phrase in black 40-point sans serif on a white 1000x240 bitmap and returns it
        /// encoded in the requested format. ImagePdf's sample loop assumes this 1000x240 size.
        /// </summary>
        internal static byte[] Picture(ImageFormat format, string words = Words)
        {
            using (Bitmap bitmap = new Bitmap(1000, 240))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawString(words, new Font(FontFamily.GenericSansSerif, 40), Brushes.Black, 30, 70);
                }
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }

        // A scanned page shows Words when it is the first of them, LaterWords otherwise.
        private static byte[] Pdf(int pages, int[] scanned, params string[] lines)
        {
            // Each page's XGraphics is disposed before the next page is added. Text lines appear
            // only on page 0, 14 points apart from y=200: three lines land at 200, 214 and 228.
            using (PdfDocument document = new PdfDocument())
            using (MemoryStream stream = new MemoryStream())
            {
                for (int i = 0; i < pages; i++)
                {
                    PdfPage page = document.AddPage();
                    using (XGraphics graphics = XGraphics.FromPdfPage(page))
                    {
                        // The scanned entries are zero-based page indices. The 1000x240 picture is
                        // placed at (20,20), scaled to 500x120, which is half size.
                        if (Array.IndexOf(scanned, i) >= 0)
                            graphics.DrawImage(XImage.FromStream(new MemoryStream(Picture(ImageFormat.Jpeg, i == scanned[0] ? Words : LaterWords))), 20, 20, 500, 120);
                        for (int l = 0; i == 0 && l < lines.Length; l++)
                            graphics.DrawString(lines[l], new XFont("DejaVu Sans", 10), XBrushes.Black, 40, 200 + 14 * l);
                    }
                }
                document.Save(stream);
                return stream.ToArray();
            }
        }

        // One page drawing the picture as raw 8-bit samples, ink on paper tones, in grey or RGB; Flate-encoded
        // when a filter is asked for, named alone or in an array.
        private static byte[] ImagePdf(bool rgb, int paper, int ink, bool flate, bool filterArray = false)
        {
            // Each sample blends ink and paper tones by the pixel's green value. With ink 53 and
            // paper 220, a white pixel (G 255) gives 53 + 167 = 220 and a black one gives 53.
            // Sample i reads pixel i / channels, at column (i / channels) % 1000 and row (i /
            // channels) / 1000, so in RGB each grey value is written three times.
            int channels = rgb ? 3 : 1;
            byte[] samples = new byte[1000 * 240 * channels];
            using (Bitmap picture = new Bitmap(new MemoryStream(Picture(ImageFormat.Png))))
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = (byte)(ink + (paper - ink) * picture.GetPixel(i / channels % 1000, i / channels / 1000).G / 255);
            using (PdfDocument document = new PdfDocument())
            using (MemoryStream stream = new MemoryStream())
            {
                PdfPage page = document.AddPage();
                // The image is a bare dictionary added to the document, so its stream carries
                // exactly the samples and the /Filter entry set here.
                PdfDictionary image = new PdfDictionary(document);
                document.Internals.AddObject(image);
                image.Elements["/Type"] = new PdfName("/XObject");
                image.Elements["/Subtype"] = new PdfName("/Image");
                image.Elements["/Width"] = new PdfInteger(1000);
                image.Elements["/Height"] = new PdfInteger(240);
                image.Elements["/ColorSpace"] = new PdfName(rgb ? "/DeviceRGB" : "/DeviceGray");
                image.Elements["/BitsPerComponent"] = new PdfInteger(8);
                if (flate)
                    image.Elements["/Filter"] = filterArray ? (PdfItem)new PdfArray(document, new PdfName("/FlateDecode")) : new PdfName("/FlateDecode");
                image.CreateStream(flate ? new FlateDecode().Encode(samples, PdfFlateEncodeMode.Default) : samples);
                PdfDictionary xObjects = new PdfDictionary(document);
                xObjects.Elements["/Im0"] = image.Reference;
                page.Resources.Elements["/XObject"] = xObjects;
                // Saves the graphics state, maps the unit square to 500x120 at (20,600), paints
                // /Im0 and restores the state.
                page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("q 500 0 0 120 20 600 cm /Im0 Do Q"));
                document.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A random GUID name keeps files from separate calls apart inside the shared folder.
        /// </summary>
        private string Save(byte[] data, string extension)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + "." + extension);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Import mode is enough to read pages, and only the page count is needed.
        /// </summary>
        private static int PageCount(byte[] pdf)
        {
            using (PdfDocument document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
                return document.PageCount;
        }

        /// <summary>
        /// One case passes a bare lower-case extension with no language list. The other passes a
        /// dotted upper-case extension with English. Both spellings must reach OCR.
        /// </summary>
        [Theory]
        [InlineData("png", false)]
        [InlineData(".GIF", true)]
        public void ImageIsReadByOcr(string extension, bool languageGiven)
        {
            // CreateDirectory returns the folder whether or not it already existed, so counting
            // also works before the utility has ever used it.
            Func<int> gifs = () => Directory.CreateDirectory(GetTextUtility.TempDirectory).GetFiles().Count(f => f.Extension.ToLower() == ".gif");
            int gifsBefore = gifs();
            GetTextResult result = GetTextUtility.GetText(Picture(languageGiven ? ImageFormat.Gif : ImageFormat.Png), extension, languageGiven ? Eng : null, true);

            Assert.Contains("brown foxes", result.Text);
            Assert.True(result.IsOCRResult);
            // A GIF is converted to TIFF for OCR; neither temporary file stays behind.
            Assert.Equal(gifsBefore, gifs());
        }

        [Fact]
        public void ImageWithoutOcrCountsAsOneImage()
        {
            // Without the OCR flag an image gives no text. It still counts as one image, is
            // flagged as an OCR result and is typed BMP.
            GetTextResult result = GetTextUtility.GetText(Picture(ImageFormat.Bmp), "bmp");

            Assert.Equal(1, result.ImageCount);
            Assert.Equal("", result.Text);
            Assert.True(result.IsOCRResult);
            Assert.Equal(GetTextResult.FileType.BMP, result.FileExtension);
        }

        [Fact]
        public void TesseractGivesHocrConfidenceAndSearchablePdf()
        {
            // Asks which language the confidence check picks for a plain English image; the
            // expected answer is "eng" alone.
            Assert.Equal(new List<string> { "eng" }, OCRConfidence.GetConfidenceLanguages(Save(Picture(ImageFormat.Png), "png")));

            // The unknown code "xxx" sits next to "eng"; recognition must still find the words.
            TesseractOCR ocr = new TesseractOCR(new List<string> { "eng", "xxx" });
            string hocr = ocr.OCRImage(Save(Picture(ImageFormat.Png), "png"), TesseractOCR.OCR_OUTPUT.HOCR);
            Assert.Contains("foxes", hocr);
            Assert.InRange(ocr.OCRGetConfidence(hocr), 80, 100);
            // The confidence is the mean of the x_wconf scores: (90 + 85) / 2 = 87.5, which comes
            // back as 87. Text with no scores gives 0.
            Assert.Equal(87, ocr.OCRGetConfidence("x_wconf 90 x_wconf 85"));
            Assert.Equal(0, ocr.OCRGetConfidence("no scores"));

            // IndexImage returns the bytes of a searchable PDF, whose text layer PDFToText must be
            // able to read back.
            byte[] pdf = ocr.IndexImage(Save(Picture(ImageFormat.Png), "png"));
            Assert.Contains("brown foxes", new PDFToText().ExtractText(Save(pdf, "pdf")));

            string image = Save(Picture(ImageFormat.Png), "png");
            // With only the unknown language, OCRImage is expected to return an empty string and
            // IndexImage to return null.
            Assert.Equal("", new TesseractOCR(new List<string> { "xxx" }).OCRImage(image));
            Assert.Null(new TesseractOCR(new List<string> { "xxx" }).IndexImage(image));
        }

        [Fact]
        public void TextPdfIsExtractedAndNeedsNoIndex()
        {
            // The first line ends in "after-". Extraction must join it with "noon" into
            // "afternoon" and leave no newline in the text.
            string[] lines = { "The lazy dog sleeps in the warm sun all after-", "noon while the quick fox runs around the yard.", "Nobody in the house seems to care about it at all." };
            byte[] pdf = Pdf(1, new int[0], lines);

            string text = new PDFToText().ExtractText(Save(pdf, "pdf"));
            Assert.Contains("The lazy dog sleeps", text);
            Assert.Contains("afternoon while", text);
            Assert.DoesNotContain("\n", text);
            // Bytes that are not a PDF give an empty string rather than an exception.
            Assert.Equal("", new PDFToText().ExtractText(Save(new byte[] { 1, 2, 3 }, "pdf")));
            // A PDF that already has text gives null from IndexPDF, so no indexed copy is made.
            Assert.Null(ConvertFile.IndexPDF(pdf, Eng));
        }

        [Fact]
        public void PdfTextAndPageImagesStayBehindThePdfFocusLicence()
        {
            // A one-page text PDF gives empty text, an ImageCount of -1 and no OCR flag, while the
            // file type is still PDF.
            GetTextResult text = GetTextUtility.GetText(Pdf(1, new int[0], "Some words on a page"), "pdf");
            Assert.Equal("", text.Text);
            Assert.Equal(-1, text.ImageCount);
            Assert.False(text.IsOCRResult);
            Assert.Equal(GetTextResult.FileType.PDF, text.FileExtension);

            byte[] scan = Pdf(1, new[] { 0 });
            // A one-page scan, even with OCR asked for, gives no text, no pages and no indexed
            // PDF.
            GetTextResult ocr = GetTextUtility.GetText(scan, "pdf", Eng, true);
            Assert.Equal("", ocr.Text);
            Assert.Empty(ocr.Pages);
            Assert.Null(ConvertFile.IndexPDF(scan, Eng));
        }

        [Fact]
        public void ScansOfMoreThan150PagesAreReadAndIndexed()
        {
            // Up to 150 pages are rendered by PdfFocus, which refuses; past that PDFToTiff takes the page images.
            // Page 75 is where a second worker starts, so it finishes before page 74 unless pages are put back in order.
            byte[] scan = Pdf(151, new[] { 74, 75 });

            GetTextResult result = GetTextUtility.GetText(scan, "pdf", Eng, true);
            // (?s) lets .* span newlines. The pattern therefore requires page 74's phrase to
            // appear somewhere before page 75's.
            Assert.Matches("(?s)brown foxes.*dogs sleep", result.Text);
            Assert.Equal(2, result.ImageCount);

            byte[] indexed = ConvertFile.IndexPDF(scan, Eng);
            // The indexed result holds only the two scanned pages, not all 151.
            Assert.Equal(2, PageCount(indexed));
            Assert.Matches("(?s)brown foxes.*dogs sleep", new PDFToText().ExtractText(Save(indexed, "pdf")));
        }

        [Fact]
        public void PageImagesAreExtractedAndOcred()
        {
            string pdf = Save(Pdf(3, new[] { 0, 2 }), "pdf");

            Assert.Equal(1, PdfImageExtractor.GetPageCount(pdf));
            // Page numbers here are 1-based. Page 2 was built without an image, while pages 1 and
            // 3 carry one each.
            Assert.False(PdfImageExtractor.IsPDFPageHaveImages(pdf, 2));
            // One entry comes back per scanned page. The second entry's file name ends with page
            // 0003 and image 0000.
            List<OCRPage> images = PdfImageExtractor.ConvertPDFtoImages(pdf);
            Assert.Equal(2, images.Count);
            Assert.EndsWith("_0003_0000.tif", images[1].ImageLocation);
            // An image whose filter is given as an array is extracted too.
            Assert.Single(PdfImageExtractor.ConvertPDFtoImages(Save(ImagePdf(false, 255, 0, true, true), "pdf")));

            Assert.Equal(3, PDFToTiff.GetPageCount(pdf));
            // Bytes that are not a PDF still report one page.
            Assert.Equal(1, PDFToTiff.GetPageCount(Save(new byte[] { 1, 2, 3 }, "pdf")));
            // Only the two pages with images produce TIFF files, written into the given folder.
            List<OCRPage> tiffs = PDFToTiff.ConvertPDFtoTiffs(folder, pdf, true);
            Assert.Equal(2, tiffs.Count);
            Assert.True(File.Exists(Path.Combine(folder, "Page_0002.tif")));
            // Converting again into the same folder, as the retry after a memory abort does, lists the pages already written.
            Assert.Equal(2, PDFToTiff.ConvertPDFtoTiffs(folder, pdf, false).Count);
            // Flate-encoded RGB and grey (grey ink on grey paper) images are read in their own tones; an unfiltered image
            // is not converted, so it gives no page.
            foreach (byte[] scan in new[] { ImagePdf(true, 255, 0, true), ImagePdf(false, 220, 53, true) })
            {
                // Each scan gets a new subfolder, so files from earlier conversions are not
                // counted with its pages.
                List<OCRPage> page = PDFToTiff.ConvertPDFtoTiffs(Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString("N"))).FullName, Save(scan, "pdf"), false);
                Assert.Contains("brown foxes", ImageProcessor.DoOCR(File.ReadAllBytes(page[0].ImageLocation), "tif", Eng).Text);
            }
            Assert.Empty(PDFToTiff.ConvertPDFtoTiffs(Directory.CreateDirectory(Path.Combine(folder, "plain")).FullName, Save(ImagePdf(false, 255, 0, false), "pdf"), false));

            // The first extracted image, page 1's JPEG, must still OCR back to the phrase.
            Assert.Contains("brown foxes", ImageProcessor.DoOCR(File.ReadAllBytes(images[0].ImageLocation), "tif", Eng).Text);
        }

        [Fact]
        public void MergedPdfsHoldAllPages()
        {
            // Pages of two documents add up: 2 + 1 = 3.
            Assert.Equal(3, PageCount(PDFMerge.MergePDFs(Pdf(2, new int[0]), Pdf(1, new int[0]))));

            GetTextResult result = new GetTextResult();
            // A result with no pages gives null instead of an empty document.
            Assert.Null(PDFMerge.MergePDFArray(result));
            for (int i = 1; i <= 3; i++)
                result.Pages.Add(new OCRPage { IndexedPDF = Pdf(i, new int[0]) });
            // The IndexedPDF of every page is merged: 1 + 2 + 3 = 6 pages.
            Assert.Equal(6, PageCount(PDFMerge.MergePDFArray(result)));
        }
    }
}
