/*
 * Holds two subtitle readers that work line by line. STL keeps each line's text after its second
 * comma. SRT treats a line containing "-->" and a colon as a cue's timing line and joins the
 * non-blank lines after it into one HTML-decoded output line.
 */
using System;
using System.Linq;
using System.Text;
using WelneDex;

namespace FileToText
{
    public class STL
    {
        public static string GetSTL(byte[] data)
        {
            string tempData = Utilities.GetStringFromByteArray(data);
            StringBuilder textString = new StringBuilder();
            // Empty lines are dropped, so every remaining line is treated as a subtitle entry.
            string[] dataLines = tempData.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                for (int cntLine = 0; cntLine < dataLines.Length; cntLine++)
                {
                    string lineString = dataLines[cntLine];
                    // Two cuts drop the timing fields, e.g. "00:01,00:03, Hello" gives " Hello"
                    // with its space kept. A line with fewer commas keeps more of its text,
                    // because IndexOf returns -1 and the cut starts at 0.
                    lineString = lineString.Substring(lineString.IndexOf(",") + 1);
                    lineString = lineString.Substring(lineString.IndexOf(",") + 1);
                    textString.AppendLine(lineString);
                }
            }
            catch { };
            return textString.ToString();
        }
    }
    public class SRT
    {
        public static string GetSRT(byte[] data)
        {
            string tempData = Utilities.GetStringFromByteArray(data);
            StringBuilder textString = new StringBuilder();
            // Blank lines are kept here, since a blank line is what ends each cue's text.
            string[] dataLines = tempData.Split(new string[] { "\r\n", "\n\r", "\r", "\n" }, StringSplitOptions.None);
            try
            {
                for (int cntLine = 0; cntLine < dataLines.Length; cntLine++)
                {
                    if (dataLines[cntLine].Contains("-->") && dataLines[cntLine].Contains(":"))
                    {
                        cntLine++;
                        // A file ending without a blank line after its last cue runs past the
                        // array; the catch keeps what was already appended.
                        while (string.IsNullOrWhiteSpace(dataLines[cntLine]) == false)
                        {
                            textString.Append(WebUtilities.HTMLDecode(dataLines[cntLine])+" ");
                            cntLine++;
                        }
                        textString.AppendLine("");
                    }
                }

            }
            catch { };
            return textString.ToString();
        }
    }
}
