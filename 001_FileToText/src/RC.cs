/*
 * Pulls the quoted strings out of resource-script STRINGTABLE blocks. A block starts at a line
 * containing "stringtable" in any case, which must be directly followed by a line containing
 * "begin". Each line up to END has the text between its first and last double quote taken.
 * RCHideMetaTags then turns escaped line breaks and tabs into spaces and removes angle-bracket
 * tags, with RCGetTagEnd finding where a run of tags ends. Any exception ends the reading and
 * returns what was gathered.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace FileToText
{
    public class RC
    {
        public static string GetRC(byte[] data)
        {
            int foundstart = 0;
            int totalStringCount = 0;
            StringBuilder output = new StringBuilder();
            string chunk = "";
            string chnktmp = "";
            using (MemoryStream tmpData = new MemoryStream(data))
            {
                try
                {
                    using (StreamReader tmpRead = new StreamReader(tmpData, true))
                    {
                        while (tmpRead.Peek() >= 0)
                        {
                            chnktmp = tmpRead.ReadLine();
                            // The match is case-insensitive and anywhere in the line. The ReadLine
                            // for the next line can return null at end of stream; ToLower then
                            // throws into the catch, returning the output so far.
                            if (chnktmp.ToLower().Contains("stringtable"))
                            {
                                chunk = chunk + chnktmp + "\n";
                                chnktmp = tmpRead.ReadLine();
                                if (chnktmp.ToLower().Contains("begin"))
                                {
                                    chunk = chunk + chnktmp + "\n";
                                    // Reads until a line that is END in any case, spaces around it
                                    // allowed; a null line throws into the catch.
                                    while (chnktmp != null && chnktmp.Trim().ToLower() != "end")
                                    {
                                        chnktmp = tmpRead.ReadLine();
                                        foundstart = chnktmp.IndexOf("\"");
                                        if (foundstart > -1)
                                        {
                                            // The last quote on the line closes the string, so
                                            // text after it (a comma, a comment) is left out.
                                            int foundend = chnktmp.LastIndexOf("\"");
                                            // A line with a single quote has equal first and last
                                            // indexes, so nothing is taken from it.
                                            if (foundend > foundstart)
                                            {
                                                chunk += chnktmp.Substring(0, foundstart + 1);
                                                totalStringCount++;

                                                // The string is taken between the first and the
                                                // last quote, e.g. the line 1 "Hi", gives Hi.
                                                output.Append(" " + RCHideMetaTags(chnktmp.Substring(foundstart + 1, foundend - foundstart - 1)));
                                                totalStringCount++;

                                                output.Append("\n");

                                                chunk = "";
                                            }
                                        }
                                        else
                                        {
                                            chunk = chunk + chnktmp + "\n";
                                        }
                                    }
                                }
                                else
                                {
                                    chunk = chunk + chnktmp + "\n";
                                }
                            }
                            else
                            {
                                chunk = chunk + chnktmp + "\n";
                            }
                        }
                        // When lines have gathered since the last taken string, the output ends
                        // with an extra space.
                        if (chunk != "")
                        {
                            chunk += "\n";
                            totalStringCount++;
                            output.Append(" ");
                        }
                    }
                }
                catch { };
            }
            return output.ToString();
        }

        /// <summary>
        /// Backslash-n, -r and -t are the two-character escapes as written in the script, not real
        /// control characters; each becomes a space.
        /// </summary>
        private static string RCHideMetaTags(string text)
        {
            int foundstart = 0;
            int foundend = 0;
            if (text.Contains("\\n"))
                text = text.Replace("\\n", " ");
            if (text.Contains("\\r"))
                text = text.Replace("\\r", " ");
            if (text.Contains("\\t"))
                text = text.Replace("\\t", " ");
            // Each pass replaces the first '<' through the end of its tag run with one space, e.g.
            // "Click <b>here</b>" becomes "Click  here" plus a space. The loop stops when a '<'
            // has no '>' after it.
            while (text.Contains("<") && text.Contains(">"))
            {
                foundstart = text.IndexOf("<", 0);
                foundend = RCGetTagEnd(text, foundstart);
                if (foundstart > -1 && foundend > -1)
                {
                    try
                    {
                        text = text.Substring(0, foundstart) + " " + text.Substring(foundend + 1, text.Length - foundend - 1);
                    }
                    catch { };
                }
                else
                {
                    break;
                }
            }
            return text;
        }

        /// <summary>
        /// Returns the index of the '&gt;' ending the tag at start, extended over tags that follow
        /// with no gap. For "&lt;b&gt;&lt;i&gt;x" the '&gt;' at 2 is followed by '&lt;' at 3, so
        /// the search goes on and returns 5, letting both tags become a single space.
        /// </summary>
        private static int RCGetTagEnd(string text, int start)
        {
            int foundend = -1;
            int firststart = start;
            bool found = false;
            while (found == false)
            {
                int nextEnd = text.IndexOf(">", firststart);
                if (nextEnd < 0)
                    break;
                foundend = nextEnd;
                firststart = text.IndexOf("<", foundend);
                // A tag run ends when the next '<' does not come right after this '>', or when
                // there is no next '<' at all.
                if (foundend + 1 != firststart)
                    found = true;
            }
            return foundend;
        }
    }
}
