/*
 * Collects the source text of every translatable trans-unit in XLIFF data, one unit per line,
 * preferring seg-source text over plain source. Units that fail are skipped, and unreadable XML
 * yields an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

namespace FileToText
{

    public class XLIFF
    {
        public static string GetXLIFF(byte[] data)
        {
            
            StringBuilder sb = new StringBuilder();

            XmlDocument doc;
            List<string> elements = new List<string>();
            
            

            try
            {
                using (MemoryStream memStream = new MemoryStream(data))
                {
                    doc = new XmlDocument();
                    doc.LoadXml(WelneDex.Utilities.GetStringFromByteArray(data));
                    XmlNodeList nl = doc.GetElementsByTagName("trans-unit");

                    foreach (XmlNode node in nl)
                    {
                        try
                        {

                            WelneDex.SerializableDictionary<string, string> attribs = WelneDex.XMLUtilities.ReadXMLAttributes(node);



                            // A unit is kept unless its translate attribute is "no" in any letter
                            // case, so translate="NO" is skipped too.
                            if (!attribs.ContainsKey("translate") || (attribs.ContainsKey("translate") && attribs["translate"].ToLower() != "no"))
                            {

                                // seg-source wins only if it has non-blank text, yet that text is
                                // added untrimmed; InnerText joins the text inside inner markup
                                // without the tags.
                                if (node["seg-source"] != null && node["seg-source"].InnerText.Trim() != "")
                                {
                                    elements.Add(node["seg-source"].InnerText + " ");
                                }
                                else
                                {
                                    // A unit with no source child makes node["source"] null, so
                                    // this throws and the per-unit catch skips the unit.
                                    if (!String.IsNullOrEmpty(node["source"].InnerText))
                                    {
                                        elements.Add(node["source"].InnerText + " ");
                                    }
                                }

                            }

                        }
                        catch { };
                    }

                }

                foreach (string node in elements)
                {
                    // Each unit ends up as its text plus " \n".
                    sb.Append(node + "\n");
                }
                
                sb = sb.Replace("/mrk", "");

                
            }
            catch (Exception) { }

            return sb.ToString();
        }
    }
}
