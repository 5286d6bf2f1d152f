/*
 * Base for the docx and pptx readers, which supply the paragraph namespaces, the temp subfolder,
 * the package root folder and the rules for skipping parts. The constructor saves the bytes to a
 * temp file and unzips it, and Ready records whether unzipping gave a folder. GetText then walks
 * the package's XML parts in a fixed order. It writes the text of each non-empty paragraph on its
 * own line and, when OCR is on, appends the text read from the package's media images. Dispose
 * removes the saved file and the unzipped folder, so call it after GetText.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FileFormat.DAL.OfficeOpen;
using WelneDex;

namespace FileToText.FileClasses
{
    /// <summary>
    /// Base of the Office Open XML readers (docx, pptx): unzips the package into the temp folder and
    /// returns the text of its paragraphs, one line each.
    /// </summary>
    public abstract class OfficeOpenReader : IDisposable
    {
        private readonly bool doOCR;
        private readonly List<string> sourceLanguageCodes;
        private readonly string filename;
        private readonly string tempPath;

        protected OfficeOpenReader(byte[] data, bool doOCR, List<string> sourceLanguageCodes)
        {
            this.doOCR = doOCR;
            this.sourceLanguageCodes = sourceLanguageCodes;
            // Subfolder is read here, before a derived constructor body runs, so its override must
            // not depend on state that constructor sets.
            filename = GetTextUtility.SaveOutFile(data, "");
            tempPath = GetTextUtility.DecompressFile(filename, Subfolder);
            // DecompressFile's result is treated as a failure only when it is the empty string.
            Ready = tempPath != "";
        }

        /// <summary>
        /// False when the data could not be unzipped as a package.
        /// </summary>
        public bool Ready { get; private set; }

        protected abstract ReadOnlyCollection<XNamespace> ExpectedParagraphNamespaces { get; }
        protected abstract string Subfolder { get; }
        protected abstract string FileTypeRoot { get; }
        protected abstract bool IsPptx { get; }
        protected abstract bool ShouldSkip(string file);

        protected virtual bool ShouldSkip(XDocument xDoc)
        {
            return false;
        }

        protected virtual bool ParagraphOk(XDocument xdoc, XElement paragraph)
        {
            return true;
        }

        public GetTextResult GetText()
        {
            GetTextResult result = new GetTextResult();
            StringBuilder sb = new StringBuilder();
            // When this folder is missing, no parts are read and the result comes back with empty
            // text and no images counted.
            string root = Path.Combine(tempPath, FileTypeRoot);
            if (Directory.Exists(root))
            {
                foreach (string file in GetParts(root))
                {
                    XDocument xDoc;
                    try
                    {
                        // A part that is not well-formed XML is skipped without an error.
                        xDoc = XDocument.Load(file);
                    }
                    catch
                    {
                        continue;
                    }
                    if (ShouldSkip(xDoc))
                        continue;
                    // Descendants yields paragraphs in document order. A paragraph nested inside
                    // another, as in a text box, is listed separately and gets its own line.
                    foreach (XElement paragraph in xDoc.Descendants().Where(e => IsParagraph(e) && !InFallback(e)))
                    {
                        if (!ParagraphOk(xDoc, paragraph))
                            continue;
                        // A text element is kept only when its nearest enclosing paragraph is this
                        // one, so nested paragraph text is not repeated in the outer line. Text
                        // under mc:Fallback is left out here too.
                        string line = string.Concat(paragraph.Descendants()
                            .Where(e => (e.Name == Namespaces.GetWName("t") || e.Name == Namespaces.GetAName("t")) && e.Ancestors().First(IsParagraph) == paragraph && !InFallback(e))
                            .Select(e => e.Value));
                        // Lines with only whitespace are dropped, but kept lines are written
                        // untrimmed.
                        if (line.Trim() != "")
                            sb.AppendLine(line);
                    }
                }

                string media = Path.Combine(root, "media");
                if (doOCR && Directory.Exists(media))
                {
                    // Images are read in ordinal file-name order. An image whose OCR throws is
                    // skipped and not counted, and each image that succeeds adds one to
                    // ImageCount.
                    foreach (string image in Directory.GetFiles(media).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        try
                        {
                            // The extension is passed without its dot, for example "png" for
                            // "chart1.png".
                            GetTextResult ocr = ImageProcessor.DoOCR(File.ReadAllBytes(image), Path.GetExtension(image).Replace(".", ""), sourceLanguageCodes);
                            result.ImageCount += 1;
                            result.IsOCRResult = true;
                            sb.AppendLine(ocr.Text);
                        }
                        catch { }
                    }
                }
            }
            result.Text = sb.ToString();
            return result;
        }

        /// <summary>
        /// The main part comes first (document.xml, or the slides in numeric order), then the other
        /// parts sorted by path with numbers compared by value.
        /// </summary>
        private IEnumerable<string> GetParts(string root)
        {
            // OrderBy on a bool puts false first, so the main part comes first: slide parts in
            // pptx, document.xml otherwise. ThenBy pads each digit run of the path below root to
            // ten digits. For example, slide2 becomes slide0000000002 and sorts before
            // slide0000000010 (slide10), where a plain ordinal sort would put slide10 first.
            return Directory.GetFiles(root, "*.xml", SearchOption.AllDirectories)
                .Where(f => !ShouldSkip(f))
                .OrderBy(f => IsPptx ? Path.GetFileName(Path.GetDirectoryName(f)) != "slides" : Path.GetFileName(f) != "document.xml")
                .ThenBy(f => Regex.Replace(f.Substring(root.Length), @"\d+", m => m.Value.PadLeft(10, '0')), StringComparer.Ordinal);
        }

        private bool IsParagraph(XElement e)
        {
            // Matches the local name "p" in any of the namespaces the subclass expects.
            return e.Name.LocalName == "p" && ExpectedParagraphNamespaces.Contains(e.Name.Namespace);
        }

        /// <summary>
        /// mc:Fallback repeats the content of its mc:Choice (e.g. text boxes), so it is not read.
        /// </summary>
        private static bool InFallback(XElement e)
        {
            // Ancestors does not include the element itself; any Fallback ancestor at any depth
            // excludes it.
            return e.Ancestors(XName.Get("Fallback", Namespaces.mc)).Any();
        }

        public void Dispose()
        {
            // The folder path is rebuilt from the temp directory, Subfolder and the saved file's
            // name without extension.
            Utilities.DeleteFile(filename);
            GetTextUtility.DeleteTempFolder(Path.Combine(GetTextUtility.TempDirectory, Subfolder, Path.GetFileNameWithoutExtension(filename)));
        }
    }
}
