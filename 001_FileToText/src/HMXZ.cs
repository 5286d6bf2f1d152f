/*
 * Pulls the text out of a packed archive. The archive is unpacked to a temporary folder, and every
 * .xml or .hmxp file in any subfolder is sent back through GetTextUtility.GetText with the same
 * language and OCR options. The text of each result that is not an error is appended as a line.
 * Failed files are dropped without notice. The saved archive and the unpacked folder are deleted
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WelneDex;

namespace FileToText
{
    public class HMXZ
    {
        public static GetTextResult GetHelpAndManual(byte[] data, List<string> sourceLanguageCodes, bool doOCR,bool doEmbeddedImageOCR)
        {            
            GetTextResult result = new GetTextResult();
            StringBuilder sb = new StringBuilder();
            string filename = GetTextUtility.SaveOutFile(data, "");
            string tempPath = GetTextUtility.DecompressFile(filename, "HMXP");
            GetTextResult localResult = null;
            if (tempPath != "")
            {

                foreach (string xmlFile in GetXMLFiles(tempPath))
                {
                    // The extension is passed with its dot, such as ".xml", and it chooses how
                    // GetText reads the file.
                    localResult = GetTextUtility.GetText(File.ReadAllBytes(xmlFile), Path.GetExtension(xmlFile), sourceLanguageCodes,doOCR,doEmbeddedImageOCR);
                    if (!localResult.IsError)
                    {
                        sb.AppendLine(localResult.Text);
                    }
                }
                GetTextUtility.DeleteTempFolder(tempPath);
            }
            Utilities.DeleteFile(filename);

            result.Text = sb.ToString();
            return result;
        }

        private static List<string> GetXMLFiles(string tempFolder)
        {
            List<string> textFiles = new List<string>();

            if (Directory.Exists(tempFolder))
            {
                DirectoryInfo tempd = new DirectoryInfo(tempFolder);
                foreach (FileInfo fi in tempd.GetFiles("*.*", SearchOption.AllDirectories))
                {
                    // The full path is lowercased before the test, so "Topic.XML" and "a.HMXP" are
                    // included as well.
                    if (fi.FullName.ToLower().EndsWith(".xml") || fi.FullName.ToLower().EndsWith(".hmxp"))
                    {
                        textFiles.Add(fi.FullName);
                    }
                }
            }
            return textFiles;
        }
    }
}
