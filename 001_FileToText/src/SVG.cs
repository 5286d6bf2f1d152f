/*
 * Extracts the text of SVG text elements for translation. The first DOCTYPE, with any bracketed
 * internal subset, is cut out before parsing. The inner markup of each text element is replaced by
 * numbered tag markers from TagManager, with numbering continuing across elements. The result is
 * HTML-decoded, and segments are separated by a blank line.
 */
using System;
using System.Linq;
using System.Xml;
using System.Text;
using Fluency.Taghandlers;
using WelneDex;
using System.Text.RegularExpressions;

namespace FileToText
{
    public class SVG
    {
        public static string GetSVG(byte[] data)
        {
            Regex xmlRegex = new Regex(@"<!DOCTYPE.+?(\[)?.+?(?(1)\]|[^>]+?)>", RegexOptions.Compiled | RegexOptions.Singleline);
            XmlDocument svg = new XmlDocument();
            // There is no try here, so malformed XML makes LoadXml throw to the caller.
            svg.LoadXml(xmlRegex.Replace(Utilities.GetStringFromByteArray(data), "", 1));

            // Elements are matched by their qualified name, so only elements written exactly as
            // "text" are found.
            XmlNodeList textList = svg.GetElementsByTagName("text");

            int cntSegment = 1;
            int tagNum = 0;

            StringBuilder totalText = new StringBuilder();
            bool groupTags = true;
            foreach (XmlElement text in textList)
            {
                string pretransText = Tagify(text.InnerXml, groupTags, ref tagNum);

                // Decoding follows tagging because InnerXml keeps text entities escaped; decoding
                // first could turn escaped '<' into tag markers.
                pretransText = WebUtilities.HTMLDecode(pretransText);
                totalText.Append(pretransText).Append("\n\n");
                cntSegment++;
            }
            return totalText.ToString();
        }

        /// <param name="innerXml"></param>
        /// <param name="groupTags">If true, all adjacent tags will be joined together as a single tag. Else tags will never be adjacent.</param>
        /// <param name="tagNum"> </param>
        private static string Tagify(string innerXml, bool groupTags, ref int tagNum)
        {
            StringBuilder textToTranslate = new StringBuilder(innerXml.Length);
            StringBuilder tagText = new StringBuilder();
            bool inTag = false;
            for (int i = 0; i < innerXml.Length; i++)
            {
                char c = innerXml[i];
                if (c == '<')
                    inTag = true;

                if (inTag)
                {
                    tagText.Append(c);
                }
                else
                {
                    textToTranslate.Append(c);
                }

                if (c == '>')
                {
                    // With grouping, a '>' followed directly by '<' keeps the tag open, e.g.
                    // "a<b>c</b><i>d</i>" gives a T0 c T1 d T2, where "</b><i>" becomes one
                    // marker. The closing tag at the end gets its own marker because no character
                    // follows it.
                    if (groupTags == false || i + 1 >= innerXml.Length || innerXml[i + 1] != '<')
                    {
                        inTag = false;
                        tagText.Clear();
                        string tagID = TagManager.CreateTag('T', tagNum++);
                        textToTranslate.Append(tagID);
                    }
                }
            }
            // tagText is cleared at each closed tag, so only a tag left open at the end gets a
            // marker here.
            if (tagText.Length > 0)
            {
                string tagID = TagManager.CreateTag('T', tagNum++);
                textToTranslate.Append(tagID);
            }
            return textToTranslate.ToString();
        }
    }
}
