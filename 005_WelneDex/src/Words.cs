using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WelneDex
{
    /// <summary>
    /// Word counts. In languages written with spaces a word is a whitespace-separated token; in
    /// languages written without spaces each character of those scripts counts as a word.
    /// </summary>
    public static class Words
    {
        public enum WordCountMethod
        {
            /// <summary>Tokens holding a letter or digit; tag codes and punctuation do not count.</summary>
            Standard = 0,
            /// <summary>Every whitespace token, or every character for unspaced languages: the length as stored in the DB.</summary>
            SpaceOrDBLength
        }

        private const string UnspacedScripts = @"\u0E00-\u0EFF\u1000-\u109F\u1780-\u17FF\u3040-\u30FF\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF";
        private static readonly Regex UnspacedChar = new Regex("[" + UnspacedScripts + "]", RegexOptions.Compiled);
        private static readonly Regex GenericToken = new Regex("[" + UnspacedScripts + "]|[^\\s" + UnspacedScripts + "]+", RegexOptions.Compiled);
        private static readonly Regex SpacedToken = new Regex(@"\S+", RegexOptions.Compiled);
        private static readonly Regex LetterOrDigit = new Regex(@"[\p{L}\p{N}]", RegexOptions.Compiled);

        public static int WordCountSpecific(string lang, string text, WordCountMethod method = WordCountMethod.Standard)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            bool hasSpace = LanguageResource.isLanguageHaveSpace(lang);
            if (method == WordCountMethod.SpaceOrDBLength)
                return hasSpace ? SpacedToken.Matches(text).Count : text.Length;

            return CountTokens(hasSpace ? SpacedToken : GenericToken, text);
        }

        public static int WordCountGeneric(string text, WordCountMethod method = WordCountMethod.Standard)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            if (method == WordCountMethod.SpaceOrDBLength)
                return UnspacedChar.IsMatch(text) ? text.Length : SpacedToken.Matches(text).Count;

            return CountTokens(GenericToken, text);
        }

        private static int CountTokens(Regex token, string text)
        {
            int count = 0;
            foreach (Match match in token.Matches(TagRegex.tagCodes.Replace(text, " ")))
            {
                if (LetterOrDigit.IsMatch(match.Value))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// The count words (characters for unspaced languages) from startWord on, counted as
        /// WordCountSpecific with SpaceOrDBLength does, with the source text between them kept.
        /// "" when startWord is past the end.
        /// </summary>
        public static string GetWordsFromText(string text, int startWord, int count, string lang)
        {
            if (string.IsNullOrEmpty(text) || count <= 0)
                return "";

            startWord = Math.Max(0, startWord);
            if (!LanguageResource.isLanguageHaveSpace(lang))
                return startWord >= text.Length ? "" : text.Substring(startWord, Math.Min(count, text.Length - startWord));

            MatchCollection tokens = SpacedToken.Matches(text);
            if (startWord >= tokens.Count)
                return "";

            Match last = tokens[Math.Min(startWord + count, tokens.Count) - 1];
            return text.Substring(tokens[startWord].Index, last.Index + last.Length - tokens[startWord].Index);
        }
    }

    public static class Sentence
    {
        private static readonly Regex Boundary = new Regex(@"(?<=[.!?])\s+|(?<=[\u3002\uFF01\uFF1F])|[\r\n]+", RegexOptions.Compiled);

        /// <summary>
        /// Splits at . ! ? followed by whitespace, after 。！？ and at line breaks. Pieces are trimmed
        /// and may be blank.
        /// </summary>
        public static List<string> GetSentences(string text)
        {
            List<string> sentences = new List<string>();
            if (string.IsNullOrEmpty(text))
                return sentences;

            foreach (string piece in Boundary.Split(text))
                sentences.Add(piece.Trim());

            return sentences;
        }
    }
}
