/*
 * Turns a document's bytes into plain text by choosing a reader from its file extension. It also
 * supplies the temp-folder, zip-extraction, file-save and logging helpers. GetText is the entry
 * point: it logs the request, reduces the extension to a lowercase key, and dispatches to a
 * per-format reader. It then records the file type and returns a GetTextResult whose text is
 * trimmed and never null. TempDirectory is worked out once from the assembly location and shared
 * by GetRandomName, SaveOutFile, DecompressFile and LogError, so temp files, extracted archives
 * and the log all sit under one root. GetLanguagePair separately reads language codes, and for
 * FTFX also counts, from a file's XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WelneDex;
using FluencyCore;
using System.Xml;
using FluencyFlow.Core;

namespace FileToText
{
    public class GetTextUtility
    {
        /// <summary>
        /// Cached result of TempDirectory; the empty string means it has not been computed yet.
        /// </summary>
        private static string _tempDirectory = "";
        /// <summary>
        /// Cached result of AssemblyDirectory, using the same empty-string sentinel.
        /// </summary>
        private static string _assemblyDirectory = "";

        /// <summary>
        /// Off by default; while false, LogError writes nothing, so GetText's start and error
        /// messages are dropped.
        /// </summary>
        public static bool DoLogging = false;

        /// <summary>
        /// Derived once from the assembly location: the path is cut before the
        /// last "bin" folder, then "Temp" is placed beside it.
        /// </summary>
        public static string TempDirectory
        {
            get
            {
                if (_tempDirectory == "")
                {
                    // CodeBase is a file URI, so it is parsed and its path unescaped (for example
                    // %20 back to a space) before it is used as a file path.
                    UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    string path = Uri.UnescapeDataString(uri.Path);

                    // Without a /bin/ segment the path stays the assembly file itself, so
                    // GetDirectoryName gives the assembly's folder and Temp is created inside it.
                    if (path.Contains("/bin/"))
                    {
                        // The + 1 keeps the slash after the parent folder, which makes
                        // GetDirectoryName return that parent itself: …/app/bin/Debug/x.dll is cut
                        // to …/app/, which gives …/app and then …/app/Temp.
                        path = path.Substring(0, path.LastIndexOf("/bin/") + 1);
                    }

                    _tempDirectory = Path.Combine(Path.GetDirectoryName(path), "Temp");
                }

                return _tempDirectory;
            }
        }

        /// <summary>
        /// Folder holding the running assembly, cached after the first read.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                if (_assemblyDirectory == "")
                {
                    // Same URI unescaping as TempDirectory but with no bin trimming, so the two
                    // differ whenever the assembly runs from a bin folder.
                    UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    _assemblyDirectory = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                }

                return _assemblyDirectory;
            }
        }

        /// <summary>
        /// This will take a list of bytes (file output) along with the extension of the file the original file had.
        /// The method will figure out what type of processor to use from the extension, then covnert the data it was given into plain text.
        /// </summary>
        /// <param name="data">The actual document in Byte Array format</param>
        /// <param name="extension">The chosen file's extension, such as .docx, .html, .ftfx, etc.</param>
        /// <param name="sourceLanguageCodes">The source language codes used for OCR.</param>
        /// <param name="doOCR">Whether images and PDFs should be run through OCR.</param>
        /// <param name="doEmbeddedImageOCR">Whether images embedded in documents should be run through OCR.</param>
        public static GetTextResult GetText(byte[] data, string extension, List<string> sourceLanguageCodes = null, bool doOCR = false, bool doEmbeddedImageOCR = false)
        {
            // Logging has its own try so that a failure while building or writing the start
            // message does not stop the conversion.
            try
            {
                // The null case is logged separately because the other branch calls ToArray on the
                // list.
                if (sourceLanguageCodes == null)
                {
                    LogError("Starting GetText Processing - file ext: " + extension + " OCR: " + doOCR.ToString() + " Languages: none DoImageOCR: " + doEmbeddedImageOCR.ToString());
                }
                else
                {
                    LogError("Starting GetText Processing - file ext: " + extension + " OCR: " + doOCR.ToString() + " Languages: " + string.Join(", ", sourceLanguageCodes.ToArray()) + " DoImageOCR: " + doEmbeddedImageOCR.ToString());
                }
            }
            catch { }
            // Starts with empty text so the text-only readers below only have to set Text; readers
            // that return their own GetTextResult replace this object, and FileExtension is set
            // after either kind.
            GetTextResult result = new GetTextResult();
            result.Text = "";
            // Every dot is removed, so ".DOCX" and "docx" both become the key "docx" after the
            // Trim and ToLower below.
            extension = extension.Replace(".", "");

            try
            {
                // An extension that matches no case leaves the result with empty text and
                // FileExtension unset, and no error is recorded.
                switch (extension.Trim().ToLower())
                {
                    case "txt":
                    case "vcf":
                        result.Text = TextFile.ReadText(data);
                        result.FileExtension = GetTextResult.FileType.TXT;
                        break;
                    case "rtf":
                        result = RTF.GetRTF(data);
                        result.FileExtension = GetTextResult.FileType.RTF;
                        break;
                    case "doc":
                        result = MSWord.GetDoc(data);
                        result.FileExtension = GetTextResult.FileType.DOC;
                        break;
                    case "docx":
                        result = MSWord.GetDocX(data, doEmbeddedImageOCR, sourceLanguageCodes);
                        result.FileExtension = GetTextResult.FileType.DOCX;
                        break;
                    case "pdf":
                        result = PDF.GetPDF(data, doOCR, sourceLanguageCodes);
                        result.FileExtension = GetTextResult.FileType.PDF;
                        break;
                    case "xlsx":
                        result = ExcelProcessor.GetXLSX(data);
                        result.FileExtension = GetTextResult.FileType.XLSX;
                        break;
                    case "pptx":
                        result = PowerPoint.GetPPTX(data, doEmbeddedImageOCR, sourceLanguageCodes);
                        result.FileExtension = GetTextResult.FileType.PPTX;
                        break;
                    case "aspx":
                    case "html":
                    case "htm":
                        result.Text = HTML.GetHTML(data);
                        result.FileExtension = GetTextResult.FileType.HTML;
                        break;
                    case "inx":
                        result.Text = INX.GetINX(data);
                        result.FileExtension = GetTextResult.FileType.INX;
                        break;
                    case "idml":
                        result.Text = IDML.GetIDML(data);
                        result.FileExtension = GetTextResult.FileType.IDML;
                        break;
                    case "mif":
                        result.Text = Mif.GetMIF(data);
                        result.FileExtension = GetTextResult.FileType.MIF;
                        break;
                    case "hmxz":
                        result = HMXZ.GetHelpAndManual(data, sourceLanguageCodes, doOCR, doEmbeddedImageOCR);
                        result.FileExtension = GetTextResult.FileType.HMXZ;
                        break;
                    case "po":
                        result.Text = PO.GetPo(data);
                        result.FileExtension = GetTextResult.FileType.PO;
                        break;
                    case "strings":
                        result.Text = Strings.GetStrings(data);
                        result.FileExtension = GetTextResult.FileType.STRINGS;
                        break;
                    case "yml":
                    case "yaml":
                        result.Text = YAML.GetText(data);
                        result.FileExtension = GetTextResult.FileType.YML;
                        break;
                    case "json":
                        result.Text = JSON.GetText(data);
                        result.FileExtension = GetTextResult.FileType.JSON;
                        break;
                    case "resx":
                        result.Text = Resx.GetResX(data);
                        result.FileExtension = GetTextResult.FileType.RESX;
                        break;
                    case "properties":
                        result.Text = Properties.GetProperties(data);
                        result.FileExtension = GetTextResult.FileType.PROPERTIES;
                        break;
                    case "rc":
                        result.Text = RC.GetRC(data);
                        result.FileExtension = GetTextResult.FileType.RC;
                        break;
                    case "ttx":
                        result.Text = TTX.GetTTX(data);
                        result.FileExtension = GetTextResult.FileType.TTX;
                        break;
                    case "sdlxliff":
                    case "xliff":
                    case "xlf":
                        result.Text = XLIFF.GetXLIFF(data);
                        result.FileExtension = GetTextResult.FileType.XLIFF;
                        break;
                    case "ftf":
                    case "ftfx":
                        result.Text = FTF.GetFTF(data);
                        result.FileExtension = GetTextResult.FileType.FTFX;
                        break;
                    case "xml":
                    case "hmxp":
                        result.Text = XML.GetXML(data);
                        result.FileExtension = GetTextResult.FileType.XML;
                        break;
                    case "svg":
                        result.Text = SVG.GetSVG(data);
                        result.FileExtension = GetTextResult.FileType.SVG;
                        break;
                    // Images give text only when doOCR is true; otherwise the result has no text
                    // and ImageCount 1 so the image is still counted, and IsOCRResult is set
                    // either way. ImageProcessor receives the dot-free extension as passed in, not
                    // the lowercased switch key. The same pattern repeats for tiff, gif, png and
                    // bmp.
                    case "jpg":
                        if (doOCR)
                        {
                            result = ImageProcessor.DoOCR(data, extension, sourceLanguageCodes);
                        }
                        else
                        {
                            result.ImageCount = 1;
                        }
                        result.FileExtension = GetTextResult.FileType.JPG;
                        result.IsOCRResult = true;
                        break;
                    case "tiff":
                    case "tif":
                        if (doOCR)
                        {
                            result = ImageProcessor.DoOCR(data, extension, sourceLanguageCodes);
                        }
                        else
                        {
                            result.ImageCount = 1;
                        }
                        result.FileExtension = GetTextResult.FileType.TIF;
                        result.IsOCRResult = true;
                        break;
                    case "gif":
                        if (doOCR)
                        {
                            result = ImageProcessor.DoOCR(data, extension, sourceLanguageCodes);
                        }
                        else
                        {
                            result.ImageCount = 1;
                        }
                        result.FileExtension = GetTextResult.FileType.GIF;
                        result.IsOCRResult = true;
                        break;
                    case "png":
                        if (doOCR)
                        {
                            result = ImageProcessor.DoOCR(data, extension, sourceLanguageCodes);
                        }
                        else
                        {
                            result.ImageCount = 1;
                        }
                        result.FileExtension = GetTextResult.FileType.PNG;
                        result.IsOCRResult = true;
                        break;
                    case "bmp":
                        if (doOCR)
                        {
                            result = ImageProcessor.DoOCR(data, extension, sourceLanguageCodes);
                        }
                        else
                        {
                            result.ImageCount = 1;
                        }
                        result.FileExtension = GetTextResult.FileType.BMP;
                        result.IsOCRResult = true;
                        break;
                    case "mp3":
                        result = MP3.GetMP3Audio(data);
                        result.FileExtension = GetTextResult.FileType.MP3;
                        break;
                    case "wav":
                        result = Wav.GetWavAudio(data);
                        result.FileExtension = GetTextResult.FileType.WAV;
                        break;
                    case "wma":
                        result = WMA.GetWMAAudio(data);
                        result.FileExtension = GetTextResult.FileType.WMA;
                        break;
                    case "mp4":
                        result = MP4.GetMP4Length(data);
                        result.FileExtension = GetTextResult.FileType.MP4;
                        break;
                    case "wmv":
                        result = WMV.GetWMVLength(data);
                        result.FileExtension = GetTextResult.FileType.WMV;
                        break;
                    case "avi":
                        result = AVI.GetAVILength(data);
                        result.FileExtension = GetTextResult.FileType.AVI;
                        break;
                    case "srt":
                        result.Text = SRT.GetSRT(data);
                        result.FileExtension = GetTextResult.FileType.SRT;
                        break;
                    // VTT files go through SRT.GetSRT as well; only the recorded file type
                    // differs.
                    case "vtt":
                        result.Text = SRT.GetSRT(data);
                        result.FileExtension = GetTextResult.FileType.VTT;
                        break;
                    case "ass":
                    case "ssa":
                        result.Text = SSA.GetSSA(data);
                        result.FileExtension = GetTextResult.FileType.SSA;
                        break;
                    case "stl":
                        result.Text = STL.GetSTL(data);
                        result.FileExtension = GetTextResult.FileType.STL;
                        break;
                    case "ttml":
                        result.Text = TTML.GetTTML(data);
                        result.FileExtension = GetTextResult.FileType.TTML;
                        break;
                    case "sub":
                        result.Text = SUB.GetSUB(data);
                        result.FileExtension = GetTextResult.FileType.SUB;
                        break;
                    case "sbv":
                        result.Text = SBV.GetSBV(data);
                        result.FileExtension = GetTextResult.FileType.SBV;
                        break;
                }
            }
            catch (Exception x)
            {
                // Reader exceptions are kept on the result rather than rethrown: IsError plus the
                // full exception text in ErrorData, and the same text is logged. If the reader
                // threw before returning, result is still the object created above.
                result.IsError = true;
                result.ErrorData = x.ToString();
                LogError("Error at main level: " + x.ToString());
            }

            // Null or whitespace-only text becomes empty, so the Trim below cannot fail on a null
            // Text returned by a reader.
            if (string.IsNullOrWhiteSpace(result.Text))
            {
                result.Text = "";
            }

            result.Text = result.Text.Trim();

            return result;
        }

        /// <summary>
        /// This function is largely copied and included here to try and speed things up just a little bit.
        /// Gets the source and target language pairing from a given FTFX, SDLXLIFF, XLF, or OM.
        /// </summary>
        public static WSTFile3 GetLanguagePair(WSTFile3 file)
        {
            //Fluency Flow files always store their language pairs by longcode, so we don't have to convert them like the other files
            if (Path.GetExtension(file.Filename).ToLower().EndsWith("ftfx"))
            {
                // FTFX branch: values are copied straight from the loaded document. WordCount and
                // CharacterCount (the source text's length) are set only here; the XLIFF path
                // below leaves them as they were.
                FluencyFile ff = new FluencyFile();
                ff.LoadDocument(file.OriginalFile);

                file.SrcLang = ff.FluencyDocument.SrcLang;
                file.SrcLoc = ff.FluencyDocument.SrcLoc;
                file.TarLang = ff.FluencyDocument.TarLang;
                file.TarLoc = ff.FluencyDocument.TarLoc;
                file.WordCount = ff.FluencyDocument.SourceCount;
                file.CharacterCount = ff.FluencyDocument.SrcText.Length;

                return file;
            }

            XmlDocument fileXml = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the file are not fetched
            // while it loads.
            fileXml.XmlResolver = null;
            // The whole file is decoded and parsed at once; malformed XML makes LoadXml throw, and
            // nothing in this method catches it.
            fileXml.LoadXml(Utilities.GetStringFromByteArray(file.OriginalFile));
            XmlNodeList xmlFiles = fileXml.GetElementsByTagName("xliff");
            // Every xliff element is scanned, so with more than one, a later element's languages
            // overwrite an earlier one's on the same file object.
            foreach (XmlNode xmlFile in xmlFiles)
            {
                for (int i = 0; i < xmlFile.ChildNodes.Count; i++)
                {
                    // Only direct children named file are checked, and the loop breaks at the
                    // first one whether or not it carried language attributes.
                    if (xmlFile.ChildNodes[i].Name == "file")
                    {
                        SerializableDictionary<string, string> attributes = WelneDex.XMLUtilities.ReadXMLAttributes(xmlFile.ChildNodes[i]);
                        // target-language is read only when source-language is present. Each code
                        // is passed to LanguageResource for a long language code and a country
                        // code.
                        if (attributes.Count > 0 && attributes.ContainsKey("source-language"))
                        {
                            string sourceLang = attributes["source-language"];
                            file.SrcLang = LanguageResource.GetLongCodeFromLangLocale(sourceLang);
                            file.SrcLoc = LanguageResource.GetCountryCodeFromLocale(sourceLang);

                            if (attributes.ContainsKey("target-language"))
                            {
                                string tarLang = attributes["target-language"];
                                file.TarLang = LanguageResource.GetLongCodeFromLangLocale(tarLang);
                                file.TarLoc = LanguageResource.GetCountryCodeFromLocale(tarLang);
                            }
                        }

                        break;
                    }
                }
            }

            return file;
        }

        /// <summary>
        /// Delete the temporary directory used to process a file, to save your user's hard drive space.
        /// </summary>
        /// <param name="tempFolder">The folder to be deleted.</param>
        public static void DeleteTempFolder(string tempFolder)
        {
            try
            {
                // Deletes recursively. A missing folder is skipped, and any error, such as a file
                // still in use, is swallowed, so part of the folder may remain.
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Copy then delete; if newName exists or the copy fails, the old file is kept.
        /// </summary>
        public static void RenameFile(string oldName, string newName)
        {
            // If oldName is missing, no copy is tried but the delete below still runs. File.Copy
            // without overwrite throws when newName exists, and the catch returns before anything
            // is deleted.
            if (File.Exists(oldName))
            {
                try
                {
                    File.Copy(oldName, newName);
                }
                catch { return; }
            }

            Utilities.DeleteFile(oldName);
        }

        /// <summary>
        /// Writes data to a new file under TempDirectory and returns its path, named by
        /// GetRandomName with the .tmp suffix swapped for the given extension.
        /// </summary>
        public static string SaveOutFile(byte[] data, string extension)
        {
            string randName = GetRandomName();

            // ChangeExtension accepts the extension with or without a dot: "pdf" and ".pdf" both
            // give name.pdf, while an empty extension keeps .tmp.
            if (extension != "")
            {
                randName = Path.ChangeExtension(randName, extension);
            }
            else
            {
                randName = Path.ChangeExtension(randName, ".tmp");
            }

            // Creates TempDirectory on first use, since GetRandomName only builds the path.
            if (!Directory.Exists(Path.GetDirectoryName(randName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(randName));
            }

            // Write errors are swallowed and the path is returned anyway, so the file may be
            // missing or incomplete when this returns.
            try
            {
                using (FileStream fileStream = new FileStream(randName, FileMode.Create, FileAccess.ReadWrite))
                {
                    using (BinaryWriter binWriter = new BinaryWriter(fileStream))
                    {
                        binWriter.Write(data);
                        binWriter.Close();
                    }
                    fileStream.Close();
                }
            }
            catch { }

            return randName;
        }

        /// <summary>
        /// Extracts a zip into TempDirectory/subFolder/&lt;name without extension&gt; and returns
        /// that folder, or "" if opening or extracting throws; for example report.docx with
        /// subFolder "docx" goes to Temp/docx/report.
        /// </summary>
        public static string DecompressFile(string filename, string subFolder)
        {
            bool success = false;
            string directory = "";
            string unzippedDir = Path.Combine(TempDirectory, subFolder, Path.GetFileNameWithoutExtension(filename));

            // The folder is created before extraction and is left in place when extraction fails.
            if (!Directory.Exists(unzippedDir))
            {
                Directory.CreateDirectory(unzippedDir);
            }

            try
            {
                using (System.IO.FileStream fs = System.IO.File.OpenRead(filename))
                {
                    using (ICSharpCode.SharpZipLib.Zip.ZipFile zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs))
                    {
                        foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry in zf)
                        {
                            if (!zipEntry.IsFile)
                            {
                                continue;           // Ignore directories
                            }

                            String entryFileName = zipEntry.Name;
                            // Each entry is checked by its resolved full path before anything is
                            // written; forward slashes become backslashes first, and a name such
                            // as ../x.txt resolves above unzippedDir and is skipped.
                            if (!IsWithinDirectory(unzippedDir, Path.Combine(unzippedDir, entryFileName.Replace("/", "\\"))))
                            {
                                continue;           // Ignore entries that resolve outside the extraction folder
                            }
                            // Nested entries such as word/document.xml need their folder (word)
                            // created first; CreateDirectory also makes any intermediate folders
                            // for deeper names such as a/b/c.xml.
                            if (entryFileName.Contains("/"))
                            {
                                directory = Path.GetDirectoryName(entryFileName);
                                entryFileName = entryFileName.Replace("/", "\\");

                                if (!Directory.Exists(Path.Combine(unzippedDir, directory)))
                                {
                                    Directory.CreateDirectory(Path.Combine(unzippedDir, directory));
                                }
                            }
                            entryFileName = Path.Combine(unzippedDir, entryFileName);
                            // 4K is optimum
                            byte[] buffer = new byte[4096];
                            // Each entry is decompressed through its own input stream and copied
                            // in 4096-byte chunks into a file created or overwritten at the
                            // combined path.
                            Stream zipStream = zf.GetInputStream(zipEntry);

                            // Manipulate the output filename here as desired.
                            using (FileStream streamWriter = File.Create(entryFileName))
                            {
                                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipStream, streamWriter, buffer);
                            }
                        }
                        // success is set only after every entry has been written, so one failing
                        // entry makes the call return "", though files already extracted stay on
                        // disk.
                        success = true;
                        zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                        zf.Close(); // Ensure we release resources
                    }
                }
            }
            catch { }

            if (success)
            {
                return unzippedDir;
            }

            return "";
        }

        private static bool IsWithinDirectory(string baseDir, string path)
        {
            // Appending a separator to the normalized root stops a sibling folder that shares its
            // prefix from passing: with root …/Temp/a/, …/Temp/ab/x fails while …/Temp/a/x passes.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Both paths are made absolute first, so .. segments are resolved before the prefix
            // test, and the comparison ignores case.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetRandomName()
        {
            // Fifteen characters from RandomGenerator.GetRandomAlphaNumber plus .tmp under
            // TempDirectory; the folder is not created here.
            string info = RandomGenerator.GetRandomAlphaNumber(15);

            return Path.Combine(TempDirectory, info + ".tmp");
        }

        /// <summary>
        /// Logs information to a local file, so that we can troubleshoot the FileToText process after it's been run.
        /// </summary>
        /// <param name="errorMessage">The string of information that you want appended to the end of the log file.</param>
        public static void LogError(string errorMessage)
        {
            // AppendText creates the log file if needed, and any I/O error is swallowed, so
            // logging cannot interrupt the caller.
            if (DoLogging)
            {
                try
                {
                    // The log sits in the temp folder's parent.
                    FileInfo fi = new FileInfo(Path.Combine(Path.GetDirectoryName(TempDirectory), "ErrorLog.txt"));
                    using (var file = fi.AppendText())
                    { 
                        file.WriteLine(errorMessage);
                        file.Close();
                    }
                }
                catch { }
            }
        }
    }
}
