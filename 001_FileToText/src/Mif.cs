/*
 * Pulls the quoted strings out of the text form of a Mif document. Line endings are turned into
 * \n, and parsing starts only if "<string", "<para" and "<paraline" all appear, in any case. The
 * scan skips past tables tagged Mapping Table or UnstructMasterPageMaps. It then walks through the
 * paragraphs, jumping over text flows tagged TOC, LOF, LOT or MasterPageMaps. Each String tag
 * inside a ParaLine adds its text after a space and then a newline. Any exception ends parsing,
 * and the text gathered so far is returned.
 */
using System;
using System.Text;

namespace FileToText
{
    public class Mif
    {
        public static string GetMIF(byte[] data)
        {
            string tempdat = WelneDex.Utilities.GetStringFromByteArray(data).Replace("\r\n", "\n");
            StringBuilder sb = new StringBuilder();
            int intCodesLeft = 0;

            try
            {

                if (tempdat.ToLower().Contains("<string") && ( tempdat.ToLower().Contains("<para") && (tempdat.ToLower().Contains("<paraline"))))
                {
                    // After this loop, i sits at the end of the last table skipped, and the
                    // paragraph scan starts there.
                    int i = 0;
                    //do cleaning here
                    while (tempdat.IndexOf("<TblTag `Mapping Table'>", i) > -1 || tempdat.IndexOf("<TblTag `UnstructMasterPageMaps", i)> -1)
                    {
                        while(tempdat.ToLower().IndexOf("<tbltag `mapping table'>", i) > -1)
                        {
                            i = tempdat.ToLower().IndexOf("<tbltag `mapping table'>", i);
                            i = tempdat.ToLower().IndexOf("> # end of tbl\n", i);
                        }
                        while (tempdat.IndexOf("<TblTag `UnstructMasterPageMaps", i) > -1)
                        {
                            i = tempdat.IndexOf("<TblTag `UnstructMasterPageMaps", i);
                            i = tempdat.ToLower().IndexOf("> # end of tbl\n", i);
                        }
                    }

                    while (tempdat.ToLower().IndexOf("<para", i) > -1)
                    {
                        // A TOC flow that starts before the next paragraph is skipped whole by
                        // jumping to its "> # end of TextFlow" marker. The three branches below do
                        // the same for the other tags.
                        if (tempdat.IndexOf("<TFTag `TOC'>", i) != -1 && tempdat.IndexOf("<TFTag `TOC'>", i) < tempdat.ToLower().IndexOf("<para", i))
                        {
                            i = tempdat.IndexOf("> # end of TextFlow", tempdat.IndexOf("<TFTag `TOC'>", i));
                        }
                        else if (tempdat.IndexOf("<TFTag `LOF'>", i) != -1 && tempdat.IndexOf("<TFTag `LOF'>", i) < tempdat.ToLower().IndexOf("<para", i))
                        {
                            i = tempdat.IndexOf("> # end of TextFlow", tempdat.IndexOf("<TFTag `LOF'>", i));
                        }
                        else if (tempdat.IndexOf("<TFTag `LOT'>", i) != -1 && tempdat.IndexOf("<TFTag `LOT'>", i) < tempdat.ToLower().IndexOf("<para", i))
                        {
                            i = tempdat.IndexOf("> # end of TextFlow", tempdat.IndexOf("<TFTag `LOT'>", i));
                        }
                        else if (tempdat.IndexOf("<TFTag `MasterPageMaps'>", i) != -1 && tempdat.IndexOf("<TFTag `MasterPageMaps'>", i) < tempdat.ToLower().IndexOf("<para", i))
                        { i = tempdat.IndexOf("> # end of TextFlow", tempdat.IndexOf("<TFTag `MasterPageMaps'>", i));
                        }
                        else
                        {
                            // The +1 moves past the "<" so that the next search does not find the
                            // same tag again.
                            i = tempdat.ToLower().IndexOf("<para", i) + 1;
                            // Walks the ParaLines that belong to the current Para: each one found
                            // before the next "> # end of para" marker, or any ParaLine at all
                            // once no such marker remains.
                            while (tempdat.ToLower().IndexOf("<paraline", i) > -1 && (tempdat.ToLower().IndexOf("<paraline", i) < tempdat.ToLower().IndexOf("> # end of para\n", i) || tempdat.ToLower().IndexOf("> # end of para\n", i) == -1))
                            {
                                i = tempdat.ToLower().IndexOf("<paraline", i) + 1;
                                if (tempdat.ToLower().IndexOf("<string", i) > -1)
                                {
                                    while (tempdat.ToLower().IndexOf("<string", i) > -1 && (tempdat.ToLower().IndexOf("<string", i) < tempdat.ToLower().IndexOf("> # end of paraline", i) || tempdat.ToLower().IndexOf("> # end of paraline", i) == -1))
                                    {
                                        // The string is taken only if "'>" comes before the next
                                        // newline, which means the tag closes on its own line.
                                        // When no "'>" remains at all, IndexOf gives -1, which
                                        // also passes this test. The Substring below then throws,
                                        // and the catch retries with "' >".
                                        if (tempdat.IndexOf("'>", tempdat.ToLower().IndexOf("<string", i)) < tempdat.IndexOf('\n', tempdat.ToLower().IndexOf("<string", i)))
                                        {
                                            intCodesLeft += 1;
                                            try
                                            {
                                                // The text lies between the backtick and "'>"; for
                                                // example, "<String `Hello'>" adds " Hello".
                                                sb.Append(" " + tempdat.Substring(tempdat.IndexOf("`", tempdat.ToLower().IndexOf("<string", i)) + 1, tempdat.IndexOf("'>", tempdat.ToLower().IndexOf("<string", i)) - tempdat.IndexOf("`", tempdat.ToLower().IndexOf("<string", i)) - 1));
                                                tempdat = tempdat.Substring(tempdat.IndexOf("'>", tempdat.ToLower().IndexOf("<string", i)));
                                            }
                                            catch
                                            {
                                                sb.Append(" " + tempdat.Substring(tempdat.IndexOf("`", tempdat.ToLower().IndexOf("<string", i)) + 1, tempdat.IndexOf("' >", tempdat.ToLower().IndexOf("<string", i)) - tempdat.IndexOf("`", tempdat.ToLower().IndexOf("<string", i)) - 1));
                                                tempdat = tempdat.Substring(tempdat.IndexOf("' >", tempdat.ToLower().IndexOf("<string", i)));
                                            }
                                            // tempdat was just cut to start at the closing quote,
                                            // so the search position is reset to 0 in the
                                            // shortened text.
                                            i = 0;
                                        }
                                        else
                                        {
                                            // A String tag that does not close on its line is
                                            // skipped by moving past "<string", which is 7
                                            // characters long.
                                            i = tempdat.ToLower().IndexOf("<string", i) + 7;
                                        }
                                        // A newline is added after each String tag checked,
                                        // including skipped ones, so empty lines can appear.
                                        sb.Append("\n");
                                    }
                                }

                            }
                        }
                    }
                    intCodesLeft++;
                    sb.Append(" ");
                }
            }
            catch
            {
            }
            return sb.ToString();
        }
    }
}
