/*
 * Converts HTML to plain text: HTMLStrip removes script, style, comment and processing-instruction
 * blocks, makes block-level tags line breaks, drops other tags via XMLUtilities.XmlTags, decodes
 * entities and tidies whitespace.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace WelneDex
{
    public static class WebUtilities
    {
        private static readonly Regex Blocks = new Regex(@"<(script|style)\b[^>]*>.*?</\1\s*>|<!--.*?-->|<\?.*?\?>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex BlockTags = new Regex(@"</?(p|div|br|li|tr|h[1-6]|table|ul|ol|blockquote|pre|title)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"[ \t\u00A0]+", RegexOptions.Compiled);
        private static readonly Regex SpaceAroundBreaks = new Regex(@" *\n\s*", RegexOptions.Compiled);

        public static string HTMLDecode(string text)
        {
            if (text == null)
                return null;

            return WebUtility.HtmlDecode(text);
        }

        public static string HTMLStrip(string html)
        {
            if (string.IsNullOrEmpty(html))
                return "";

            string text = Blocks.Replace(html, " ");
            text = BlockTags.Replace(text, "\n");
            text = XMLUtilities.XmlTags.Replace(text, " ");
            // Decoding only after tags are removed keeps encoded markup such as &lt;b&gt; as
            // visible text instead of stripping it.
            text = WebUtility.HtmlDecode(text);
            text = Spaces.Replace(text.Replace("\r", ""), " ");
            // Spaces before a line break and all whitespace after it, blank lines included, fold
            // into one \n, so " a \n\n b" ends as "a\nb".
            return SpaceAroundBreaks.Replace(text, "\n").Trim();
        }
    }
}
