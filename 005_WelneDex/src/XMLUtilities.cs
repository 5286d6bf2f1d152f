/*
 * Small XML helpers: regexes that find a tag and capture its name, removal of characters XML 1.0
 * forbids, escaping of stray ampersands, and copying a node's attributes into a
 * SerializableDictionary. XmlTags is also used by WebUtilities.HTMLStrip to drop markup.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace WelneDex
{
    public static class XMLUtilities
    {
        public enum EncodeProcess
        {
            Encode,
            Decode
        }

        public enum EncodedEntityType
        {
            Basic,
            Complete
        }

        public static readonly Regex XmlTags = new Regex(@"<[^<>]+>", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the name after an optional /, ? or ! and any spaces: "&lt;/ item&gt;" gives
        /// "item" and "&lt;?xml version" gives "xml".
        /// </summary>
        public static readonly Regex XmlGetTagName = new Regex(@"^<[/?!]?\s*([^\s/>?]+)", RegexOptions.Compiled);

        /// <summary>
        /// Matches an &amp; not followed by one of the five predefined entity names or a numeric
        /// reference and a semicolon, e.g. the first &amp; in "a &amp; b &amp;amp; c" but not the
        /// second.
        /// </summary>
        private static readonly Regex BareAmpersand = new Regex(@"&(?!(?:amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", RegexOptions.Compiled);

        /// <summary>
        /// Removes the characters XML 1.0 does not allow, keeping valid surrogate pairs.
        /// </summary>
        public static string SanitizeXML(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A high surrogate is kept only with the low surrogate right after it, and i then
                // skips the pair; a lone high or low surrogate is dropped.
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    {
                        sb.Append(c).Append(text[i + 1]);
                        i++;
                    }
                }
                else if (char.IsLowSurrogate(c))
                {
                }
                else if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Works on whole XML documents, so markup characters are left alone: Encode escapes each
        /// ampersand that does not start an XML entity or character reference, Decode undoes it.
        /// </summary>
        public static string XMLEncode(string text, EncodeProcess process, EncodedEntityType type)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Every &amp; is replaced, not only those Encode added, so text that held "&amp;lt;"
            // comes back as "&lt;".
            if (process == EncodeProcess.Decode)
                return text.Replace("&amp;", "&");

            return BareAmpersand.Replace(text, "&amp;");
        }

        public static SerializableDictionary<string, string> ReadXMLAttributes(XmlNode node)
        {
            SerializableDictionary<string, string> attributes = new SerializableDictionary<string, string>();
            // A null node or one without an attribute collection, such as a text node, gives an
            // empty dictionary rather than null.
            if (node == null || node.Attributes == null)
                return attributes;

            // Keys are the qualified names, prefix included, such as "xml:lang".
            foreach (XmlAttribute attribute in node.Attributes)
                attributes[attribute.Name] = attribute.Value;

            return attributes;
        }
    }
}
