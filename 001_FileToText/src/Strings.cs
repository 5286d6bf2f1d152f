/*
 * Extracts the values from lines of the form "key" = "value";, keeping the text between the first
 * and last double quote after the first '='. Lines that do not start with a double quote, or that
 * have no '=', give nothing.
 */
using System;
using System.Text;
using WelneDex;

namespace FileToText
{
    public class Strings
    {
        private const string SRC_MARKER = "\"";
        public static string GetStrings(byte[] data)
        {
            string tempData = Utilities.GetStringFromByteArray(data);
            StringBuilder textString = new StringBuilder();
            string[] dataLines = tempData.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                for (int cntLine = 0; cntLine < dataLines.Length; cntLine++)
                {
                    // Only lines starting with the quote marker are read, so comment lines and
                    // indented lines are skipped.
                    if (dataLines[cntLine].StartsWith(SRC_MARKER))
                    {
                        // Split at the first '=' only, so a value may contain '='; lines with no '='
                        // are skipped.
                        string[] firstSplit = dataLines[cntLine].Split(new char[] { '=' }, 2);
                        if (firstSplit.Length == 2)
                        {
                            try
                            {
                                // For "\"greet\" = \"Hi\";" the part after '=' is " \"Hi\";", and
                                // the two cuts leave "Hi".
                                string lineString = firstSplit[1].Substring(firstSplit[1].IndexOf(SRC_MARKER) + 1);
                                lineString = lineString.Substring(0, lineString.LastIndexOf(SRC_MARKER));
                                textString.AppendLine(lineString);
                            }
                            catch
                            {
                                // An unquoted value makes LastIndexOf give -1 and the second
                                // Substring throw, so the raw text after '=' is kept instead.
                                textString.AppendLine(firstSplit[1]);
                            }
                        }
                    }
                }

            }
            catch { };
            return textString.ToString();
        }
    }
}
