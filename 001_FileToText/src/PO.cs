/*
 * Collects the msgid text of PO data: each msgid line and the quoted lines after it are
 * HTML-decoded, one per output line, with quotes turned into spaces.
 */
using System;
using System.Text;

namespace FileToText
{
    using WelneDex;

    public class PO
    {
        private const string SRC_MARKER = "msgid ";
        private const string TAR_MARKER = "msgstr ";
        public static string GetPo(byte[] data)
        {
            string text = Utilities.GetStringFromByteArray(data);

            StringBuilder sb = new StringBuilder();
            // Splitting on CR and LF without empties treats CRLF and LF endings alike and drops
            // blank lines.
            string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                for (int a = 0; a < lines.Length; a++)
                {
                    if (lines[a].StartsWith(SRC_MARKER))
                    {
                        sb.AppendLine(WebUtilities.HTMLDecode(lines[a].Substring(SRC_MARKER.Length)));
                        while (a < lines.Length && lines[a + 1].StartsWith("\""))
                        {
                            a++;
                            sb.AppendLine(WebUtilities.HTMLDecode(lines[a]));
                        }
                    }
                }
            }
            catch { }
            // Example: msgid "Hi" leaves "Hi", whose quotes become spaces around Hi; one Replace
            // pass turns a run of four spaces into two.
            return sb.ToString().Replace("\"", " ").Replace("  ", " ");
        }
    }
}
