/*
 * Static helpers that cut, search, split and clean strings, plus lookups on data rows, grid rows
 * and embedded resources. The GetSomeValue overloads all end in the six-argument one, which
 * returns the text between two markers, and GetSomeIntValue parses that result. ExtractIndicies
 * strips marker strings in a loop and records where each one sat in the shortened text. Several
 * helpers catch failures and return "", null or -1 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WelneDex
{
    public class TextUtilities
    {
        /// <summary>
        /// A cut result is maxLength characters plus the suffix, so ("abcdef", 3, "...") gives
        /// "abc...". A maxLength of zero or less disables the cut, and null text gives "".
        /// </summary>
        public static string TIN(string text, int maxLength, string suffixIfLonger = "")
        {
            try
            {
                if (text != null)
                {
                    if (maxLength > 0 && text.Length > maxLength)
                    {
                        text = text.Substring(0, maxLength) + suffixIfLonger;
                    }

                    return text;
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Null when the table has no such column; a DBNull cell gives "".
        /// </summary>
        public static string DataRowGetValue(DataRow row, string column)
        {
            if (row.Table.Columns.Contains(column) == false)
                return null;

            return row[column].ToString();
        }

        public static string DataRowGetValue(System.Windows.Forms.DataGridViewRow row, string column)
        {
            // Matches the first column whose header contains the name, ignoring case. "Name"
            // therefore also matches "Last Name", and column order decides which one wins. An
            // empty cell gives "".
            for (int i = 0; i < row.Cells.Count; i++)
            {
                if (row.Cells[i].OwningColumn.HeaderText.ToLower().Contains(column.ToLower()))
                    return Convert.ToString(row.Cells[i].Value);
            }

            return null;
        }

        /// <param name="lineNumber">Zero based line number</param>
        public static int GetIndexFromLineNumberAndPosition(int lineNumber, int linePosition, string text)
        {
            int line = 0;
            int posInLine = 0;
            int currentIndex = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char item = text[i];

                if (line == lineNumber)
                    if (++posInLine == linePosition)
                        return currentIndex;

                currentIndex++;

                if (item == '\n')
                    line++;

                if (line > lineNumber)
                    return -1; // line doesn't exist
            }

            return -1;  // textOffset doesn't exist
        }

        /// <summary>
        /// Keeps UTF-16 code units below 128, so "café" becomes "caf"; null gives null.
        /// </summary>
        public static string GetASCIIOnly(string text)
        {
            if (text == null)
                return null;

            StringBuilder sb = new StringBuilder(text.Length);

            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] < 128)
                    sb.Append(text[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gives -1 when the value does not begin with a digit. If it begins with digits but is not
        /// a whole int, as "12 px", TryParse fails and sets result to 0, so 0 is returned.
        /// </summary>
        public static int GetSomeIntValue(string text, string findStart, string findEnd)
        {
            Regex regex = new Regex(@"^[0-9]+", RegexOptions.Compiled);
            string val = GetSomeValue(text, findStart, findEnd, 0, true, false);

            int result = -1;

            try
            {
                if (regex.IsMatch(val))
                    int.TryParse(val, out result);
            }
            catch { }

            return result;
        }

        public static int GetSomeIntValue(string text, string findStart, string findEnd, string prelocation)
        {
            Regex regex = new Regex(@"^[0-9]+", RegexOptions.Compiled);
            string val = GetSomeValue(text, findStart, findEnd, prelocation);

            int result = -1;

            try
            {
                if (regex.IsMatch(val))
                    int.TryParse(val, out result);
            }
            catch { }

            return result;
        }

        public static string GetSomeValue(string text, string findStart, string findEnd)
        {
            return GetSomeValue(text, findStart, findEnd, 0, true, false);
        }

        public static string GetSomeValue(string text, string findStart, string findEnd, string prelocation)
        {
            // A missing prelocation makes index -1, and IndexOf then throws in the called
            // overload; its catch yields "", so GetSomeIntValue returns -1.
            int index = text.IndexOf(prelocation, 0);
            return GetSomeValue(text, findStart, findEnd, index, true, false);
        }

        /// <summary>
        /// The value runs from just after findStart to the next findEnd, or to the end when findEnd
        /// is null or empty. For "id=42; x" with "id=" and ";", start 0 and end 5 give the
        /// substring from 3 of length 2, "42". A missing marker or any exception gives "".
        /// </summary>
        public static string GetSomeValue(string text, string findStart, string findEnd, int prelocation, bool trim, bool flatten)
        {
            string retur = "";
            try
            {
                int start = text.IndexOf(findStart, prelocation);
                if (start > -1)
                {
                    int end;
                    if (string.IsNullOrEmpty(findEnd))
                        end = text.Length;
                    else
                        end = text.IndexOf(findEnd, start + findStart.Length);

                    if ((start > -1) && (end > start))
                    {
                        start += findStart.Length;
                        retur = text.Substring(start, end - start);
                    }
                }
            }
            catch { }

            if (flatten)
                retur = retur.Replace("\r", "").Replace("\n", "").Replace("\t", "");

            if (trim)
                return retur.Trim();
            else
                return retur;
        }

        /// <summary>
        /// Finds indexFinder ignoring case and returns the rest of its line, trimmed. The line ends
        /// at the first '\n' or an earlier '\r'; no '\n' after the match, or a stretch of maxLength
        /// or more, gives "". For "Title: Foo\r\n" and "title:", end is 10 and " Foo" trims to
        /// "Foo".
        /// </summary>
        public static string FindSomeValue(string text, string indexFinder, int maxLength)
        {
            string retur = "";
            if (indexFinder != "")
            {
                int start = text.ToLower().IndexOf(indexFinder.ToLower(), 0);
                if (start > -1)
                {
                    int end = text.IndexOf("\n", start);
                    if (text.IndexOf("\r", start) < end && text.IndexOf("\r", start) > -1)
                        end = text.IndexOf("\r", start);

                    if ((end > -1) && (end - start < maxLength))
                        retur = text.Substring(start + indexFinder.Length, end - start - indexFinder.Length);
                }
            }

            return retur.Trim();
        }

        /// <summary>
        /// Removes the first findStart through the end of the next findEnd: "a&lt;b&gt;c" with
        /// "&lt;" and "&gt;" has start 1 and end 3, so 3 characters go and "ac" remains. The result
        /// is always trimmed.
        /// </summary>
        public static string RemoveSomeValue(string text, string findStart, string findEnd)
        {
            string retur = text;

            int start = text.IndexOf(findStart, 0);
            if (start > -1)
            {
                int end = text.IndexOf(findEnd, start + findStart.Length);
                if ((start > -1) && (end > start))
                {
                    retur = text.Remove(start, end - start + findEnd.Length);
                }
            }

            return retur.Trim();
        }


        /// <summary>
        /// Gets an author lastname from a Full name
        /// </summary>
        /// <param name="author">author in "Doe, James L" or "James L Doe" format</param>
        public static string GetLastName(string author)
        {
            // Pieces are not trimmed, so "Doe, James L" gives "Doe" here and " James L" from
            // GetFirstName. Without a comma the last space-separated word wins: "James L Doe"
            // gives "Doe".
            string retur = "";
            string[] names = author.Split(',');

            if (names.Length > 1)
            {
                retur = names[0];   // presorted format
            }
            else
            {
                names = author.Split(' ');
                if (names.Length > 1)
                {
                    retur = names[names.Length - 1];    // scrambled format
                }
                else
                {
                    retur = author;
                }
            }

            return retur;
        }

        /// <summary>
        /// Gets an author firsttname from a Full name
        /// </summary>
        /// <param name="author">author in "Doe, James L" or "James L Doe" format</param>
        public static string GetFirstName(string author)
        {
            string retur = "";
            string[] names = author.Split(',');

            if (names.Length > 1)
            {
                retur = names[1];   // presorted format
            }
            else
            {
                names = author.Split(' ');
                if (names.Length > 1)
                {
                    retur = names[0];    // scrambled format
                }
                else
                {
                    retur = author;
                }
            }

            return retur;
        }

        public static string[] GetLinesFromText(string text)
        {
            // RemoveEmptyEntries stops "\r\n" from yielding empty lines, but it also drops blank
            // lines.
            return text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static List<string> GetStringArrayFromTabbedLine(string line)
        {
            if (line == null)
                return null;

            // Empty fields between adjacent tabs are dropped, so later columns shift left.
            return new List<string>(line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static List<string> GetStringArrayFromCSVLine(string line)
        {
            if (line == null)
                return null;

            // A quote toggles quoted mode and is not kept. A doubled quote inside quotes adds one
            // literal quote, so "" alone is an empty field. Commas split fields only outside quotes.
            List<string> serialized = new List<string>();
            bool inQuote = false;
            string currentAddition = "";

            // For a,"b,""c""" the first comma ends "a", the inner comma is kept, each doubled
            // quote adds one quote and the final quote closes the mode, giving a and b,"c".
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == ',')
                {
                    if (inQuote)
                    {
                        currentAddition += line[i];
                    }
                    else
                    {
                        serialized.Add(currentAddition);
                        currentAddition = "";
                    }
                }
                else if (line[i] == '\"')
                {
                    if (inQuote && i < line.Length - 1 && line[i + 1] == '\"')
                    {
                        currentAddition += "\"";
                        i++;
                    }
                    else
                    {
                        inQuote = !inQuote;
                    }
                }
                else
                {
                    currentAddition += line[i];
                }
            }

            // The last field is added after the loop, so "a," gives two fields and "" gives one
            // empty field.
            serialized.Add(currentAddition);

            return serialized;
        }

        public static string ReplaceLineReturnsTabs(string text)
        {
            // CRLF becomes one LF first, so it turns into one space, not two.
            return text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", " ").Replace("\t", " ");
        }

        public static string CondenseText(string text)
        {
            text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\t", " ");
            // Replace skips overlapping matches, so the step runs twice: "a  \nb" becomes "a \nb",
            // then "a\nb".
            text = text.Replace(" \n ", "\n").Replace(" \n", "\n").Replace("\n ", "\n");
            text = text.Replace(" \n ", "\n").Replace(" \n", "\n").Replace("\n ", "\n");
            text = text.Replace("\n\n\n", "\n\n").Replace("\n\n\n", "\n\n").Replace("\n\n\n", "\n\n");
            // Eight spaces become four, then two, then one.
            text = text.Replace("   ", " ").Replace("  ", " ").Replace("  ", " ");
            return text.Trim();
        }

        public static bool CharIsCarriageReturn(char item)
        {
            return item == '\r';
        }

        public static bool CharIsNewLine(char item)
        {
            return item == '\n';
        }

        public static string NewLineStripper(Match match)
        {
            return newLineDetector.Replace(match.Value, "");
        }

        /// <summary>
        /// "\r" is tried first, so "\r\n" is removed as two matches with the same result.
        /// </summary>
        public static readonly Regex newLineDetector = new Regex(@"(\r|\n|\r\n)", RegexOptions.Compiled);

        /// <summary>
        /// This is to remove an invisible character that gets copied in NW text.
        /// </summary>
        public static string StripZeroWidthSpace(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);

            for (int i = 0; i < text.Length; i++)
            {
                char item = text[i];

                if (item != (char)8203)
                    sb.Append(item);
            }

            return sb.ToString();
        }

        /// <param name="indicies">Stored as start marker, end marker</param>
        public static string ExtractIndicies(string text, string startMarker, string endMarker, out ValueTable<int> indicies)
        {
            if (text == null)
                text = "";

            indicies = new ValueTable<int>(2);

            if (text == "")
                return "";


            // Each pass removes the first marker found in the already shortened text and records
            // its position there, so stored positions refer to the returned text. For "a[b]c" with
            // "[" and "]", '[' goes and {1, -1} is stored, then ']' in "ab]c" goes and {-1, 2} is
            // stored, and "abc" is returned.
            while (true)
            {
                int firstStart = text.IndexOf(startMarker);
                int firstEnd = text.IndexOf(endMarker);

                if (firstStart < 0 && firstEnd < 0)
                    break;

                // This is false when startMarker is absent, so a lone endMarker takes the branch
                // that records {-1, end}; a start with no end after it takes the start branch.
                bool isStart = (firstStart < firstEnd || firstEnd < 0) && firstStart > -1;

                // special case that happens when start and end are same
                if (firstEnd == firstStart)
                {
                    // Equal markers are stored as {pos, pos}. Different markers found at one spot
                    // remove as many characters as the string returned by Utilities.ReturnLongest
                    // has.
                    if (startMarker == endMarker)
                    {
                        indicies.Add(new int[] { firstStart, firstEnd });
                        text = text.Remove(firstStart, endMarker.Length);
                    }
                    else
                    {
                        string longer = Utilities.ReturnLongest(new string[] { startMarker, endMarker });

                        text = text.Remove(firstStart, longer.Length);
                        indicies.Add(new int[] { firstStart, firstEnd });
                    }
                }
                else if (isStart)
                {
                    text = text.Remove(firstStart, startMarker.Length);
                    indicies.Add(new int[] { firstStart, -1 });
                }
                else if (firstEnd > -1)
                {
                    text = text.Remove(firstEnd, endMarker.Length);
                    indicies.Add(new int[] { -1, firstEnd });
                }
            }

            return text;
        }

        /// <summary>
        /// start + length may equal the length, so "abc" with start 3 and length 0 is valid, while
        /// start 2 and length 2 is not.
        /// </summary>
        public static bool ValidSubstringArgs(string target, int start, int length = 0)
        {
            if (target == null)
                return false;

            if (start < 0)
                return false;

            if (length < 0)
                return false;

            return start + length <= target.Length;
        }
        #region Embedded Text
        public static string GetEmbeddedText(string resourceName)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

            try
            {
                // Resource names are looked up with a "WelneDex." prefix. A missing resource gives a
                // null stream, which makes StreamReader throw, and the catch turns that into null.
                using (var stream = assembly.GetManifestResourceStream("WelneDex." + resourceName))
                {
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Image Utilities
        /// <summary>
        /// Equal when both match ignoring case after space characters and TagRegex.tagCodes matches
        /// are removed; tabs and line breaks still count.
        /// </summary>
        public static bool IsCoreContentSame(string source, string target)
        {
            source = source.Replace(" ", "");
            target = target.Replace(" ", "");

            source = TagRegex.tagCodes.Replace(source, "");
            target = TagRegex.tagCodes.Replace(target, "");

            if (source.ToLower() != target.ToLower())
                return false;

            return true;
        }
        #endregion
    }
}
