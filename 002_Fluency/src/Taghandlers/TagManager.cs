using System.Globalization;
using System.Text.RegularExpressions;

namespace Fluency.Taghandlers
{
    /// <summary>
    /// Inline codes that stand for markup in a document's text: a type letter and a number in braces,
    /// e.g. {T1}. T and X mark tags (first and second pass), D other markup, M rule matches.
    /// </summary>
    public static class TagManager
    {
        // Older documents wrote the same codes as markup, e.g. <T1> or <T1/>.
        private static readonly Regex oldTags = new Regex(@"<([TXDM])(\d+)\s*/?>", RegexOptions.Compiled);

        public static string CreateTag(char type, int id)
        {
            return "{" + type + id.ToString(CultureInfo.InvariantCulture) + "}";
        }

        public static string ConvertOldTagsToNew(string text)
        {
            return oldTags.Replace(text, "{$1$2}");
        }
    }
}
