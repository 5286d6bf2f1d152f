/*
 * Pulls the text out of an IDML package. The package is unpacked to a temporary folder and each
 * top-level .xml file in its Stories folder is read. The text between every <Content> and
 * </Content> pair is stripped of inner markup and appended on its own line after a space. Each
 * story that yields text is closed with a space and a blank line. A story that cannot be read
 * contributes nothing. The saved file and the folder are deleted at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WelneDex;

namespace FileToText
{
    public class IDML
    {
        public static string GetIDML(byte[] data)
        {
            string temptext = "";
            StringBuilder sb = new StringBuilder();

            int intC = 0;
            string filename = GetTextUtility.SaveOutFile(data, "");
            string tempPath = GetTextUtility.DecompressFile(filename, "IDML");
            if (tempPath != "")
            {
                foreach (string xmlFile in GetIDMLStories(tempPath))
                {
                    try
                    {
                        // The second argument makes the reader detect the encoding from a byte
                        // order mark.
                        using (StreamReader reader = new StreamReader(xmlFile,  true))
                        {
                            temptext = reader.ReadToEnd();
                            reader.Close();
                            reader.Dispose();
                        }
                    }
                    catch
                    {
                        // A story that cannot be read is skipped.
                        temptext = "";
                    }

                    if (temptext != "")
                    {
                        int contextstart = 0;
                        int contextend = 0;
                        // The loop ends when IndexOf finds no further <Content>. Each search
                        // starts one character past the previous match, so the same tag is not
                        // found twice.
                        while (contextstart > -1)
                        {
                            contextstart = temptext.IndexOf("<Content>", contextstart + 1);
                            if (contextstart > -1)
                            {
                                contextend = temptext.IndexOf("</Content>", contextstart);
                                // An opening tag with no closing tag after it adds nothing; the
                                // search moves on to the next opening tag.
                                if (contextend > -1)
                                {
                                    intC += 1;
                                    sb.Append(" ");
                                    // The 9 is the length of "<Content>". For example, a tag at
                                    // 100 with "</Content>" at 115 gives Substring(109, 6).
                                    sb.Append(CheckForInnerIDMLTags(temptext.Substring(contextstart + 9, contextend - contextstart - 9), intC) + "\n");
                                }
                            }
                        }
                        intC += 1;
                        sb.Append(" ");
                        intC += 1;
                        // A blank line separates one story's text from the next.
                        sb.Append("\n\n");
                    }
                }
                GetTextUtility.DeleteTempFolder(tempPath);
            }
            Utilities.DeleteFile(filename);

            return sb.ToString();
        }

        private static List<string> GetIDMLStories(string tempFolder)
        {
            List<string> textFiles = new List<string>();
            string tempString = Path.Combine(tempFolder, "Stories");
            // When the package has no Stories folder, the list is empty and no text comes back.
            if (Directory.Exists(tempString))
            {
                DirectoryInfo tempd = new DirectoryInfo(tempString);
                foreach (FileInfo fi in tempd.GetFiles("*.xml"))
                {
                    textFiles.Add(fi.FullName);
                }
            }

            return textFiles;
        }


        private static string CheckForInnerIDMLTags(string text, int codeCount)
        {
            // Strips any markup left inside a Content element.
            text = WebUtilities.HTMLStrip(text);
            return text;
        }
    }
}
