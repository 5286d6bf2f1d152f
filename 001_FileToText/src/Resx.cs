/*
 * Collects the text values of .resx entries. A first pass removes every XML comment, putting a
 * space in its place, so commented-out entries are not read. A second pass walks the data
 * elements, skips any whose content names a System.Drawing or System.Resources type, and adds each
 * remaining value's text as a line with a leading space. The returned string always ends with an
 * extra space.
 */
using System;
using System.Linq;
using WelneDex;

namespace FileToText
{
    public class Resx
    {
        public static string GetResX(byte[] data)
        {
            string tempData = Utilities.GetStringFromByteArray(data);
            int foundstart = 0;
            int foundend = 0;
            int firststart = 0;
            int totalStringCount = 0;
            string temp = "";

            try
            {
                // firststart stays at 0 because each found comment is removed, so the search
                // restarts from the start. A comment with no closing "-->" ends this pass.
                while (foundstart > -1)
                {
                    foundstart = tempData.IndexOf("<!--", firststart);
                    if (foundstart > -1)
                    {
                        foundend = tempData.IndexOf("-->", foundstart);
                        if (foundend > -1 && foundend > foundstart)
                        {
                            totalStringCount++;
                            temp = tempData.Substring(0, foundstart);
                            temp += " ";
                            tempData = temp + tempData.Substring(foundend + 3, tempData.Length - foundend - 3);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            catch { };
            foundstart = 0;
            foundend = 0;
            firststart = 0;
            temp = "";

            while (foundstart > -1)
            {
                // An entry without a closing data tag ends the reading.
                foundstart = tempData.IndexOf("<data", firststart);
                if (foundstart > -1)
                {
                    foundend = tempData.IndexOf("</data>", foundstart);
                    if (foundend < 0)
                        break;

                    // The type check reads the whole entry from "<data" to "</data>", so the type
                    // attribute is found wherever it appears in that span.
                    if (ResxCheckData(tempData, foundstart, foundend))
                    {
                        foundstart = tempData.IndexOf("<value", foundstart);
                        // A value element that starts only after this entry's closing tag belongs
                        // to a later entry, so the current entry is skipped.
                        if (foundend > -1 && foundstart < foundend && foundstart > -1)
                        {
                            foundend = tempData.IndexOf("</value>", foundstart);
                            if (foundend > -1)
                            {
                                totalStringCount++;
                                // The text starts after the value tag's '>', so attributes are
                                // left out.
                                foundstart = tempData.IndexOf(">", foundstart) + 1;
                                // The text is copied as written, with no entity decoding;
                                // "<value>Hi</value>" gives " Hi" and a newline.
                                temp = temp + " " + tempData.Substring(foundstart, foundend - foundstart) + "\n";
                                firststart = foundend;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            // The search resumes from the entry's closing tag, so the next entry
                            // is found after it.
                            firststart = foundend;
                        }
                    }
                    else
                    {
                        firststart = foundend;
                    }
                }
            }

            totalStringCount++;
            temp += " ";
            return temp;
        }

        /// <summary>
        /// The match is lowercase and needs the double quote right after "type=", e.g.
        /// type="System.Drawing.Bitmap, ..." makes the entry excluded.
        /// </summary>
        private static bool ResxCheckData(string text, int start, int end)
        {
            bool found = true;
            string tmptxt = text.Substring(start, end - start);
            tmptxt = tmptxt.ToLower();
            if (tmptxt.Contains("type=\"system.drawing") || tmptxt.Contains("type=\"system.resources"))
            {
                found = false;
            }
            return found;
        }
    }
}
