using System.Text.RegularExpressions;

namespace WelneDex
{
    /// <summary>
    /// Inline tag codes as made by Fluency.Taghandlers.TagManager.CreateTag: {T1}, {X2}, {D3}, {M4}.
    /// </summary>
    public static class TagRegex
    {
        public static readonly Regex tagCodes = new Regex(@"\{[TXDM]\d+\}", RegexOptions.Compiled);
        public static readonly Regex TagCodesWithSpaceAfter = new Regex(@"\{[TXDM]\d+\}\s*", RegexOptions.Compiled);
    }
}
