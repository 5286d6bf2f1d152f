/*
 * Pulls the text out of an .xlsx workbook. The workbook is unpacked to a temporary folder and
 * every sharedStrings.xml found in any subfolder is parsed. For each si element, the text of its
 * direct t child is added as one line when it is not blank. The result is flagged as an Amazon
 * spreadsheet when three marker phrases all appear in the same shared-strings file. A file that is
 * not valid XML, or a node that fails, is skipped silently. Both the saved file and the unpacked
 * folder are deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using WelneDex;

namespace FileToText
{
    public class ExcelProcessor
    {
        public const int AMAZON_BASE_WORDCOUNT = 277;

        public static GetTextResult GetXLSX(byte[] data)
        {
            GetTextResult result = new GetTextResult();

            StringBuilder sb = new StringBuilder();
            string filename = GetTextUtility.SaveOutFile(data, "");
            string tempPath = GetTextUtility.DecompressFile(filename, "Excel");
            // An empty path means nothing was unpacked; the result then carries empty text.
            if (tempPath != "")
            {
                foreach (string sharedStringFile in GetExcelSharedStrings(tempPath))
                {
                    string tempdat = Utilities.ReadTextFile(sharedStringFile, System.Text.Encoding.UTF8);
                    if (tempdat.Contains("Parent SKU") && tempdat.Contains("ASINS do not") && tempdat.Contains("GCID, UPC"))
                    {
                        result.IsAmazonExcel = true;
                    }
                    try
                    {

                        XmlDocument exceldoc = new XmlDocument();
                        exceldoc.LoadXml(tempdat);
                        foreach (XmlNode node in exceldoc.GetElementsByTagName("si"))
                        {
                            try
                            {
                                // The indexer returns only a direct t child. Strings stored as
                                // runs, with their t elements inside r elements, add nothing here.
                                if (node["t"] != null)
                                {
                                    if (node["t"].InnerText.Trim() != "")
                                    {
                                        sb.AppendLine(node["t"].InnerText);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                GetTextUtility.DeleteTempFolder(tempPath);
            }
            Utilities.DeleteFile(filename);
            result.Text = sb.ToString();
            return result;
        }
        private static List<string> GetExcelSharedStrings(string tempFolder)
        {
            List<string> sharedStrings = new List<string>();

            DirectoryInfo tempd = new DirectoryInfo(tempFolder);
            // Every folder level is searched, so a sharedStrings.xml at any depth of the package
            // is read.
            foreach (FileInfo fi in tempd.GetFiles("sharedStrings.xml", SearchOption.AllDirectories))
            {
                sharedStrings.Add(fi.FullName);
            }

            return sharedStrings;
        }
    }
}
