/*
 * Reads SBV subtitles. A line containing a comma, a colon and a match of WSRegEx.Numbers is taken
 * as a cue's timing line. The non-blank lines after it are HTML-decoded and joined with spaces,
 * giving one output line per cue.
 */
using System;
using System.Linq;
using System.Text;
using WelneDex;


namespace FileToText
{
    public class SBV
    {
        public static string GetSBV(byte[] data)
        {
            string tempData = Utilities.GetStringFromByteArray(data);
            StringBuilder textString = new StringBuilder();
            string[] dataLines = tempData.Split(new string[] { "\r\n", "\n\r", "\r", "\n" }, StringSplitOptions.None);
            try
            {
                for (int cntLine = 0; cntLine < dataLines.Length; cntLine++)
                {
                    if (dataLines[cntLine].Contains(",") && dataLines[cntLine].Contains(":") && WSRegEx.Numbers.IsMatch(dataLines[cntLine]))
                    {
                        cntLine++;

                        // A cue with no blank line after it runs past the last line; the exception
                        // is caught, so text gathered so far is still returned, minus that cue's
                        // line break.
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
