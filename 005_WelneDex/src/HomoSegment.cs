using System.Text.RegularExpressions;

namespace WelneDex.LanguageFunctions
{
    /// <summary>
    /// A sentence of a file under analysis. Text is the form compared for repetitions and searched
    /// in the TM: tag codes removed and whitespace collapsed.
    /// </summary>
    public class HomoSegment
    {
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);

        public string OrgText { get; set; }
        public string Text { get; set; }
        public bool IsHomoRepitition { get; set; }
        public bool HomoAnalyzed { get; set; }

        public HomoSegment(string phrase)
        {
            OrgText = phrase ?? "";
            Text = Spaces.Replace(TagRegex.tagCodes.Replace(OrgText, " "), " ").Trim();
        }
    }
}
