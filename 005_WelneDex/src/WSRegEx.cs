using System.Text.RegularExpressions;

namespace WelneDex.WSRegEx
{
    public static class MatchWords
    {
        /// <summary>
        /// True when the text holds at least one letter anywhere; null gives false.
        /// </summary>
        private static readonly Regex Pattern = new Regex(@"\p{L}+", RegexOptions.Compiled);

        public static bool IsMatch(string text)
        {
            return text != null && Pattern.IsMatch(text);
        }
    }

    public static class Numbers
    {
        /// <summary>
        /// \d also matches non-ASCII Unicode decimal digits, so one such digit anywhere gives true.
        /// </summary>
        private static readonly Regex Pattern = new Regex(@"\d", RegexOptions.Compiled);

        public static bool IsMatch(string text)
        {
            return text != null && Pattern.IsMatch(text);
        }
    }

    public static class ContiguousLines
    {
        /// <summary>
        /// A newline plus one or more blank or whitespace-only lines; \r is not in the class, so
        /// CRLF blank lines never match.
        /// </summary>
        private static readonly Regex Pattern = new Regex(@"\n(?:[ \t\f\v]*\n)+", RegexOptions.Compiled);

        public static string Replace(string input, string replacement)
        {
            if (input == null)
                return null;

            return Pattern.Replace(input, replacement);
        }
    }
}
