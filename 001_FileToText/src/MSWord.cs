/*
 * Extracts text from Word files. GetDoc saves a .doc to a temporary file and reads it with
 * MSWORDExtractor. Only if that gives blank text does it read the file again with the Tern engine,
 * using output format 0, which also sets the page count. GetRtfFromDoc reads with Tern using
 * output format 2 and returns null on any failure. In both, each bell character becomes a space.
 * GetDocX hands the bytes to DocxReader, a subclass of OfficeOpenReader that sets the namespaces
 * and folders to read and the parts to skip.
 */
using FileToText.Doc;
using FileToText.FileClasses;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Linq;
using CalvoTia.TE;
using WelneDex;

namespace FileToText
{
    public class MSWord
    {
        public static GetTextResult GetDoc(byte[] data)
        {
            GetTextResult result = new GetTextResult();
            string strText = "";

            string filename = GetTextUtility.SaveOutFile(data, ".doc");

            try
            {
                using (MSWORDExtractor word_extractor = new MSWORDExtractor(filename))
                {
                    // Each bell character (U+0007) becomes a space, so text on either side of it
                    // is not joined together.
                    strText = word_extractor.LoadText().Replace("\a", " ");
                }
            }
            catch
            {
                // The temporary file is removed before the error goes on to the caller.
                Utilities.DeleteFile(filename);
                // An extractor failure reaches the caller with no Tern fallback.
                throw;
            }

            // PageCount is set only on this fallback path; text from the extractor leaves it
            // unset.
            if (string.IsNullOrWhiteSpace(strText))
            {
                using (Tern tern_app = new Tern())
                {
                    Tern.TerSetLicenseKey("YOUR-TERN-LICENSE-KEY");
                    Tern.TerWrsSetLicenseKey("YOUR-TERN-WRS-LICENSE-KEY"); 

                    try
                    {
                        tern_app.UseWindow = false;
                        tern_app.TerSetFlags(true, 3145728);
                        tern_app.TerSetFlags2(true, 64);
                        tern_app.TerSetFlags3(true, 262144);
                        tern_app.TerSetFlags4(true, 409600);
                        tern_app.TerSetFlags5(true, 167772161);
                        tern_app.TerSetFlags7(true, 268439552);

                        tern_app.UseWindow = false;

                        tern_app.ReadTerFile(filename);

                        // Output format 0 here, while GetRtfFromDoc uses 2. Data is read only
                        // after the format is set.
                        tern_app.TerSetOutputFormat(0);

                        strText = tern_app.Data.Replace('\a', ' ');

                        int ppages = 0;
                        int ppossibles = 0;
                        tern_app.TerGetPageCount(out ppages, out ppossibles);
                        result.PageCount = ppages;
                    }
                    catch
                    {
                    }
                    finally
                    {                        
                        tern_app.Dispose();
                    }
                }
            }

            // This delete runs only on the paths that do not throw; the catch above handles the
            // failing path.
            Utilities.DeleteFile(filename);
            result.Text = strText.Trim();
            return result;
        }

        public static string GetRtfFromDoc(byte[] data)
        {
            string filename = GetTextUtility.SaveOutFile(data, ".doc");

            using (Tern tern_app = new Tern())
            {
                Tern.TerSetLicenseKey("YOUR-TERN-LICENSE-KEY");
                Tern.TerWrsSetLicenseKey("YOUR-TERN-WRS-LICENSE-KEY");
                try
                {
                    tern_app.UseWindow = false;
                    tern_app.TerSetFlags(true, 3145728);
                    tern_app.TerSetFlags2(true, 64);
                    tern_app.TerSetFlags3(true, 262144);
                    tern_app.TerSetFlags4(true, 409600);
                    tern_app.TerSetFlags5(true, 167772161);
                    tern_app.TerSetFlags7(true, 268439552);

                    tern_app.UseWindow = false;

                    tern_app.ReadTerFile(filename);

                    tern_app.TerSetOutputFormat(2);

                    // The return sits inside try, so the finally block deletes the file and
                    // disposes Tern before the value reaches the caller.
                    return tern_app.Data.Replace('\a', ' ');
                }
                catch
                {
                }
                finally
                {
                    Utilities.DeleteFile(filename);
                    tern_app.Dispose();
                }
            }
            // Reached only when Tern threw; the caller gets null.
            return null;
        }

        public static GetTextResult GetDocX(byte[] data, bool doOCR, List<string> sourceLanguageCodes)
        {
            using (DocxReader reader = new DocxReader(data, doOCR, sourceLanguageCodes))
            {
                // A reader that is not Ready yields an empty result instead of an exception.
                if (!reader.Ready) return new GetTextResult();
                return reader.GetText();
            }
        }

        private class DocxReader : OfficeOpenReader
        {
            /// <summary>
            /// Elements in the WordprocessingML or DrawingML namespaces are treated as paragraphs,
            /// so text inside shapes is read too.
            /// </summary>
            private static readonly ReadOnlyCollection<XNamespace> expectedParagraphNamespaces =
                new List<XNamespace> {
                    XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main"), //word
                    XNamespace.Get("http://schemas.openxmlformats.org/drawingml/2006/main"), //shapes
                }.AsReadOnly();

            public DocxReader(byte[] data, bool doOCR, List<string> sourceLanguageCodes) : base(data, doOCR, sourceLanguageCodes) { }

            protected override ReadOnlyCollection<XNamespace> ExpectedParagraphNamespaces { get { return expectedParagraphNamespaces; } }
            /// <summary>
            /// These overrides pass DOCX-specific settings to the OfficeOpenReader base.
            /// </summary>
            protected override string Subfolder { get { return "DOCX"; } }
            protected override string FileTypeRoot { get { return "word"; } }
            protected override bool IsPptx { get { return false; } }

            protected override bool ShouldSkip(string file)
            {
                // Only the lowercased file name is compared, so these names are skipped in any
                // folder of the package. Because comments.xml is skipped, review comments are left
                // out of the text.
                string fileName = Path.GetFileName(file).ToLowerInvariant();
                //Skip the styles file, it doesn't contain anything useful
                if (fileName == "styles.xml" || fileName == "styleswitheffects.xml" ||
                    fileName == "comments.xml")
                {
                    return true;
                }
                return false;
            }
        }
    }
}
