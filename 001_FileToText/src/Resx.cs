using System;
using System.Linq;
using WelneDex;

namespace FileToText
{
    /// <summary>
    /// Extracts value text from .resx data entries, skipping XML comments and image or resource
    /// typed entries.
    /// </summary>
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
                // Comments are cut out first so commented entries are not read; firststart stays 0
                // because each removal shifts the text.
                while (foundstart > -1)
                {
                    foundstart = tempData.IndexOf("<!--", firststart);
                    if (foundstart > -1)
                    {
                        foundend = tempData.IndexOf("-->", foundstart);
                        // An unclosed comment stops comment removal and leaves the rest as is.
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
                // Without a closing data tag foundend is -1 and ResxCheckData throws on the
                // negative length, outside any try.
                foundstart = tempData.IndexOf("<data", firststart);
                if (foundstart > -1)
                {
                    foundend = tempData.IndexOf("</data>", foundstart);

                    if (ResxCheckData(tempData, foundstart, foundend))
                    {
                        foundstart = tempData.IndexOf("<value", foundstart);
                        if (foundend > -1 && foundstart < foundend && foundstart > -1)
                        {
                            foundend = tempData.IndexOf("</value>", foundstart);
                            if (foundend > -1)
                            {
                                totalStringCount++;
                                // Skips the seven characters of "<value>", so a value tag with
                                // attributes keeps part of its tag in the text.
                                temp = temp + " " + tempData.Substring(foundstart + 7, foundend - foundstart - 7) + "\n";
                                firststart = foundend;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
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
        /// Rejects entries typed as drawing or resource objects, compared without case, since their
        /// values are not text.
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
