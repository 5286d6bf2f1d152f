/*
 * Reads subtitles whose lines start with brace-wrapped frame numbers, keeping the text after the
 * last '}' on each non-empty line. A line with no '}' is kept whole, since LastIndexOf gives -1
 * and the cut starts at 0.
 */
using System;
using System.Text;
using WelneDex;

namespace FileToText
{
    public class SUB
    {
        public static string GetSUB(byte[] data)
        {
            string tempData = Utilities.GetStringFromByteArray(data);
            StringBuilder textString = new StringBuilder();
            string[] dataLines = tempData.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                for (int cntLine = 0; cntLine < dataLines.Length; cntLine++)
                {
                    string lineString = dataLines[cntLine];
                    lineString = lineString.Substring(lineString.LastIndexOf("}") + 1);
                    textString.AppendLine(lineString);
                }
            }
            catch { };
            return textString.ToString();
        }
    }
}
