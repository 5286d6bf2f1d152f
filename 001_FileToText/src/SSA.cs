/*
 * Reads SSA/ASS subtitles from the "Format:" line of the [Events] section onward. The number of
 * commas in that Format line gives how many fields come before the text, so each later line keeps
 * what follows that many commas. Brace override blocks are then removed and \N becomes a space.
 */
using System;
using System.Text;
using WelneDex;
using System.Text.RegularExpressions;

namespace FileToText
{
    public class SSA
    {
        private static Regex RTFCode = new Regex(@"\{.*?\}", RegexOptions.Compiled);
        private static Regex Comma = new Regex(@",", RegexOptions.Compiled);
        public static string GetSSA(byte[] data)
        {
            string tempData = Utilities.GetStringFromByteArray(data);
            // These cuts are outside the try: with no "[Events]" or "Format:", IndexOf gives -1,
            // Substring throws, and the exception reaches the caller.
            tempData = tempData.Substring(tempData.IndexOf("[Events]"));
            tempData = tempData.Substring(tempData.IndexOf("Format:"));
            StringBuilder textString = new StringBuilder();
            string[] dataLines = tempData.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The text field comes last, so counting the Format line's commas keeps commas inside
            // the dialogue text. With 9 commas in Format, each line is cut after its 9th comma.
            int commaCount = Comma.Matches(dataLines[0]).Count;
            try
            {
                // Every line after Format is processed the same way, whatever kind of event line
                // it is.
                for (int cntLine = 1; cntLine < dataLines.Length; cntLine++)
                {
                    string lineString = dataLines[cntLine];
                    lineString = lineString.Substring(lineString.GetIndexOfNth(",", commaCount) + 1);
                    // Brace blocks are override codes and are removed; \N is a forced line break
                    // and becomes a space.
                    lineString = RTFCode.Replace(lineString, "").Replace("\\N", " ");
                    textString.AppendLine(lineString.Trim());
                }
            }
            catch { };
            return textString.ToString();
        }
    }
}
