/*
 * Extracts the first Tuv text of each Tu in TTX data by string search. Each pass copies one
 * segment, cuts the text past that Tu, strips ut and df codes, and appends the segment with a
 * blank-line separator.
 */
using System;
using System.ComponentModel.Design;


using System.Linq;
using System.Text;
using System.Xml.XPath;
using System.Windows.Forms;

using WelneDex;


namespace FileToText
{
    public class TTX
    {
        public static string GetTTX(byte[] data)
        {
            string text = Utilities.GetStringFromByteArray(data);

            StringBuilder sb = new StringBuilder();

            int start = 0;
            int from = 0;
            int end = 0;

            string start_string = "<Tuv Lang=\"";

            // An exception anywhere in the scan ends it, and the segments appended before it are
            // still returned.
            try
            {
                if (text.Contains("Tuv") || text.Contains("</Tuv"))
                {
                    while (text.IndexOf("<Tuv") > -1)
                    {
                        start = text.IndexOf("<Tuv");
                        // Skips past the opening tag to its closing '>'.
                        start = text.IndexOf(">", start + start_string.Length) + 1;

                        end = text.IndexOf("</Tuv>", start);

                        // Example: for <Tuv Lang="EN-US">Hello</Tuv>, start lands just after '>'
                        // and end on "</Tuv>", so segment is " Hello".
                        string segment = " " + text.Substring(start, (end - start));

                        from = text.IndexOf("<Tuv", start);
                        // A Tu holding only its source Tuv has no target to skip.
                        if (from < 0 || from > text.IndexOf("</Tu>", start))
                            from = start;
                        else
                            from = text.IndexOf(">", from + start_string.Length) + 1;

                        int to = text.IndexOf("</Tuv>", from);

                        // Text is cut forward to the closing tag of the Tu's last Tuv, so each pass
                        // consumes one Tu and records only its source.
                        text = text.Substring(from);

                        end = text.IndexOf("</Tuv>");
                        // The kept text begins with "</Tuv>", which holds no "<Tuv", so the next
                        // pass finds the following Tu.
                        text = text.Substring(end);

                        segment = ReplaceTTXCodes(segment) + "\r\n\t\t\t\r\n";
                        sb.Append(segment);
                    }
                    sb.Append(" ");
                }
            }
            catch { }
            return sb.ToString();
        }

       
        /// <summary>
        /// Each ut element with its content, and each df opening and closing tag, becomes one
        /// space; the text between df tags stays.
        /// </summary>
        private static string ReplaceTTXCodes(string text)
        {
            int start = 0;
            int end = 0;

            while (text.IndexOf("<ut") > -1)
            {
                start = text.IndexOf("<ut");
                end = text.IndexOf("</ut>") + 5;

                // Replace swaps every copy of this exact span at once, so repeated identical codes
                // go in one pass.
                text = text.Replace(text.Substring(start, (end - start)), " ");
            }

            int index = 0;

            while (text.IndexOf("<df") > -1)
            {
                start = text.IndexOf("<df");

                index = start + 1;

                // The scan runs to the first '>' after "<df", so attributes inside the opening tag
                // are removed with it.
                while (index < text.Length && text[index].ToString() != ">")
                {
                    index++;
                }

                end = index + 1;

                text = text.Replace(text.Substring(start, (end - start)), " ");

            }

            while (text.IndexOf("</df") > -1)
            {
                start = text.IndexOf("</df");
                end = text.IndexOf("</df>") + 5;

                text = text.Replace(text.Substring(start, (end - start)), " ");

            }
            // Trim drops spaces left where codes stood at either end, so "<ut>x</ut>b" ends as
            // "b".
            return text.Trim();
        }
    }
}
