/*
 * Reduces text made of key, delimiter and value lines to its values, one per line, and returns any
 * other text unchanged. DetectKeyValueDelimiter must run first. It looks for quoted keys and
 * values escaped by doubled quotes or by backslashes, or else for unquoted lines split on '=', and
 * it stores the escape type in the instance. ReadText then builds a line-anchored regex from the
 * matching template and the delimiter. ExtractValues splits each match's value group and decodes
 * escapes by that stored type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelneDex;

namespace FileToText
{
    public class TextFile
    {
        private enum EscapeType
        {
            DOUBLE = 0,
            SLASH,
            NONE
        }

        /// <summary>
        /// Set only by DetectKeyValueDelimiter; ReadText returns before using it whenever detection
        /// fails.
        /// </summary>
        private EscapeType escapeType;
        private const string quoteEscapeKeySectionString = "(\"(?:\"\")*[\\s\\S]+?\"(?:\"\")*)";
        private const string quoteEscapeValSectionString = "(\"(?:\"\")*[\\s\\S]*?\"(?:\"\")*)";
        /// <summary>
        /// Group 1 is the quoted key and group 2 the delimiter put in for {0}. Group 3 is one or
        /// more quoted values, each optionally followed by the same delimiter via \2.
        /// </summary>
        private const string quoteEscapeKeyValDectectorTemplate = "^(\"(?:\"\")*[\\s\\S]+?\"(?:\"\")*)({0})(((\"(?:\"\")*[\\s\\S]*?\"(?:\"\")*)\\2?)+)";
        private const string slashEscapeKeySectionString = "((?<!\\\\)\"[\\s\\S]+?(?<=(?<!\\\\)(?:\\\\\\\\)?)\")";
        private const string slashEscapeValSectionString = "((?<!\\\\)\"[\\s\\S]*?(?<=(?<!\\\\)(?:\\\\\\\\)?)\")";
        /// <summary>
        /// Like the doubled-quote template, except a quote opens only when no backslash precedes
        /// it, and closes only when preceded by no backslash or by exactly two.
        /// </summary>
        private const string slashEscapeKeyValDectectorTemplate = "^((?<!\\\\)\"[\\s\\S]+?(?<=(?<!\\\\)(?:\\\\\\\\)?)\")({0})((((?<!\\\\)\"[\\s\\S]*?(?<=(?<!\\\\)(?:\\\\\\\\)?)\")\\2?)+)";
        private const string noEscapeKeySectionString = "([^{0}\\n\\r]+)";
        private const string noEscapeValueSectionString = "(.*)";
        /// <summary>
        /// Group 3 is the rest of the line; \r?$ keeps the CR of a CRLF ending out of it, since
        /// with Multiline $ matches only before \n.
        /// </summary>
        private const string noEscapeKeyValDetectorTemplate = "^([^{0}\\n\\r]+)({0})(.*?)\\r?$";
        /// <summary>
        /// The static detectors take any run without quotes or line breaks as the delimiter, so
        /// group 2 holds whatever lies between the quoted key and its first value.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex quoteEscapeKeyValDetector = new System.Text.RegularExpressions.Regex(string.Format(quoteEscapeKeyValDectectorTemplate, "[^\"\\r\\n]+?"), (System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
        private static readonly System.Text.RegularExpressions.Regex slashEscapeKeyValDetector = new System.Text.RegularExpressions.Regex(string.Format(slashEscapeKeyValDectectorTemplate, "[^\"\\r\\n]+?"), (System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant));

        public static string ReadText(byte[] data)
        {
            var str = Utilities.GetStringFromByteArray(data);
            TextFile t = new TextFile();

            return t.ReadText(str);
        }

        private string ReadText(string text)
        {
            string delim = DetectKeyValueDelimiter(text);

            if (delim == null)
            {
                return text; //Return text as it's not in a x = x, x = x format
            }

            string pattern;

            switch (escapeType)
            {
                case EscapeType.SLASH:
                    pattern = slashEscapeKeyValDectectorTemplate;
                    break;
                case EscapeType.DOUBLE:
                    pattern = quoteEscapeKeyValDectectorTemplate;
                    break;
                case EscapeType.NONE:
                    pattern = noEscapeKeyValDetectorTemplate;
                    break;
                default:
                    throw new DevException(string.Format("Unknown escape type ${0}", escapeType));
            }

            // Regex.Escape makes a delimiter such as " = " match literally in place of {0}.
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(
                string.Format(pattern, System.Text.RegularExpressions.Regex.Escape(delim)),
                System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            System.Text.RegularExpressions.MatchCollection m = r.Matches(text);

            StringBuilder b = new StringBuilder(text.Length / 2);
            bool first = true;

            // Example: "a=1\nb=2" in the unquoted form yields group 3 values 1 and 2, returned as
            // "1\n2" with no trailing newline.
            foreach (System.Text.RegularExpressions.Match x in m)
            {
                foreach (string val in ExtractValues(x.Groups[3], delim))
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        b.Append('\n');
                    }

                    b.Append(val);
                }
            }

            return b.ToString();
        }

        /// <summary>
        /// With backslashes, backslashes are doubled before quotes get one, so the added ones are
        /// not doubled again: a"b\ becomes a\"b\\.
        /// </summary>
        private string Escape(string val)
        {
            ArgCheck.NonNull(val, "val");

            switch (escapeType)
            {
                case EscapeType.NONE:
                    return val;
                case EscapeType.SLASH:
                    return val.Replace("\\", "\\\\").Replace("\"", "\\\"");
                case EscapeType.DOUBLE:
                    return val.Replace("\"", "\"\"");
                default:
                    throw new DevException(string.Format("Unknown escape type: {0}", escapeType));
            }

        }

        /// <summary>
        /// Reverses Escape: a\"b\\ returns to a"b\ under backslash escaping, and "" becomes " under
        /// doubled quotes.
        /// </summary>
        private string Unescape(string val)
        {

            switch (escapeType)
            {
                case EscapeType.NONE:
                    return val;
                case EscapeType.SLASH:
                    return val.Replace("\\\"", "\"").Replace("\\\\", "\\");
                case EscapeType.DOUBLE:
                    return val.Replace("\"\"", "\"");
                default:
                    throw new DevException(string.Format("Unknown escape type: {0}", escapeType));
            }
        }

        /// <summary>
        /// Walks the quoted value group character by character. It tracks whether the next
        /// character is escaped, whether a value is open, and whether the last closing quote was
        /// reached.
        /// </summary>
        private IList<string> ExtractValues(System.Text.RegularExpressions.Group groupSource, string delimiter)
        {
            if (escapeType == EscapeType.NONE)
            {
                return CollectionUtils.SingletonList<string>(groupSource.ToString());
            }

            bool slashEscapes = escapeType == EscapeType.SLASH;

            string text = groupSource.ToString();

            List<string> vals = new List<string>(4);
            bool nextCharEscaped = false;
            bool inValue = false;
            bool lastQuoteCheck = false;
            System.Text.StringBuilder b = new StringBuilder(128);

            for (int index = 0; index < text.Length; ++index)
            {
                char c = text[index];

                switch (c)
                {
                    case '"':
                        // A pending escape, from a backslash or from the first quote of a doubled
                        // pair, makes this quote literal.
                        if (nextCharEscaped)
                        {
                            b.Append(c);
                            nextCharEscaped = false;
                        }
                        else if (!inValue)
                        {
                            inValue = true;
                            b.Clear();
                            //Start of value we ignore
                        }
                        else if (!slashEscapes && index < text.Length - 1 && text[index + 1] == '"')
                        {
                            // With doubled quotes, the first quote of a pair is dropped and marks
                            // the second as literal.
                            nextCharEscaped = true;
                        }
                        else
                        {
                            //End of val or escape 
                            if (index >= text.Length - 1 - delimiter.Length)
                            {
                                // A closing quote this near the end can be followed only by the
                                // optional trailing delimiter, so it ends the group. Example with
                                // "=": in "a"="b"= (length 8), the quote at index 2 is below
                                // 8-1-1=6 and closes a, while the one at 6 ends the walk.
                                lastQuoteCheck = true;
                                break;
                            }
                            else
                            {
                                inValue = false;
                                vals.Add(b.Flush(false));
                                // Each inner closing quote must be followed by the delimiter. The
                                // delimiter is then skipped, so the loop's increment lands on the
                                // next opening quote.
                                if (text.Substring(index + 1, delimiter.Length) != delimiter)
                                    throw new InvalidOperationException("Group provided was invalid");
                                index += delimiter.Length;
                            }
                        }
                        continue;
                    case '\\':
                        // The second of two backslashes is kept as one and clears the escape; a
                        // lone backslash only sets it.
                        if (slashEscapes)
                        {
                            if (nextCharEscaped)
                            {
                                b.Append(c);
                            }
                            nextCharEscaped = !nextCharEscaped;
                            continue;
                        }
                        break;
                }

                // The break in the quote case leaves only the switch, so this flag stops the loop.
                if (lastQuoteCheck)
                    break;
                // A backslash before an ordinary character is kept as it is.
                if (nextCharEscaped)
                    b.Append('\\');
                nextCharEscaped = false;
                b.Append(c);
            }

            // The value still in the buffer when the walk stops is added last.
            vals.Add(b.Flush(false));

            return vals;
        }

        private string DetectKeyValueDelimiter(string contents)
        {
            //Double quotes check
            bool slashEscapes = System.Text.RegularExpressions.Regex.Matches(contents, "\"\"").Count < System.Text.RegularExpressions.Regex.Matches(contents, "\\\\\"").Count;

            // Backslash escaping is chosen only when \" occurs strictly more often than ""; a tie,
            // zero included, selects doubled quotes.
            System.Text.RegularExpressions.MatchCollection matches = (slashEscapes ? slashEscapeKeyValDetector : quoteEscapeKeyValDetector).Matches(contents);

            if (matches.Count < 1)
            {
                Dictionary<char, Int32> res = new Dictionary<char, int>();
                // Unquoted fallback: each non-blank line votes once for every candidate character
                // found exactly once in it. The seen set loses a character at its second
                // occurrence, and doubleSeen makes later occurrences ignored.
                foreach (string l in contents.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).Where(l => !String.IsNullOrWhiteSpace(l)))
                {
                    HashSet<Char> seen = new HashSet<char>();
                    HashSet<Char> doubleSeen = new HashSet<char>();

                    foreach (Char b in l)
                    {
                        if (IsValidSingleCharDelimiter(b) && !doubleSeen.Contains(b))
                        {
                            if (seen.Contains(b))
                            {
                                seen.Remove(b);
                                doubleSeen.Add(b);
                            }
                            else
                            {
                                seen.Add(b); //Store as seen
                            }
                        }
                    }

                    //Take seen and add it to the total counts.
                    foreach (Char c in seen)
                    {
                        Int32 curr;
                        if (res.TryGetValue(c, out curr))
                        {
                            res[c] = curr + 1;
                        }
                        else
                        {
                            res[c] = 1;
                        }
                    }
                }

                if (res.Count < 1)
                    return null;

                List<KeyValuePair<Char, Int32>> ordered = res.OrderByDescending(item => item.Value).ToList();
                KeyValuePair<Char, Int32> maxV = ordered[0];

                List<KeyValuePair<Char, Int32>> maxGroups = ordered.Where(item => item.Value == maxV.Value).ToList();

                KeyValuePair<Char, Int32>? maxItem = null;
                // On a tie for the top count, the single valid character among them wins; two or
                // more valid ones make the result null.
                if (maxGroups.Count > 1)
                {
                    foreach (KeyValuePair<Char, Int32> item in maxGroups)
                    {
                        if (IsValidSingleCharDelimiter(item.Key))
                        {
                            if (!maxItem.HasValue)
                            {
                                maxItem = item;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }

                    if (!maxItem.HasValue)
                        return null;

                    maxV = maxItem.Value;
                }

                // The winner needs votes from at least half the lines, counted by integer division
                // including blank ones: with 9 lines, 4 votes pass and 3 fail.
                if (maxV.Value < contents.Split('\n').Length / 2)
                    return null;

                if (!IsValidSingleCharDelimiter(maxV.Key))
                    return null;

                this.escapeType = EscapeType.NONE;

                return maxV.Key + "";
            }

            int lineCount = contents.Split('\n').Length;
            if (matches.Count < lineCount / 2)
                return null;

            escapeType = slashEscapes ? EscapeType.SLASH : EscapeType.DOUBLE;

            Dictionary<string, Int32> counts = new Dictionary<string, int>(matches.Count);

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                string delim = match.Groups[2].Value;
                if (!counts.ContainsKey(delim))
                {
                    counts[delim] = 0;
                }

                counts[delim]++;
            }

            // Group 2 is counted as written, so "=" and " = " are separate candidates; ascending
            // order with Last picks the most frequent.
            return counts.OrderBy(item => item.Value).Select(item => item.Key).Last();
        }

        /// <summary>
        /// Only '=' is accepted, so the unquoted fallback can return nothing else.
        /// </summary>
        private bool IsValidSingleCharDelimiter(char c)
        {
            switch (c)
            {
                case '=':
                    return true;
                default:
                    return false;
            }

        }
    }
}
