/*
 * Pulls the values out of key/value properties text. Each line is read, skipped if it is a
 * comment, hex-decoded, joined with any continuation lines, and split at the first space, '=' or
 * ':'. Only the part after the separator is kept, one value per output line. Any exception ends
 * the reading and returns the values gathered so far.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using WelneDex;

namespace FileToText
{
    public class Properties
    {
        public static string GetProperties(byte[] data)
        {
            int separatorIndex = 0;
            StringBuilder output = new StringBuilder();
            string str = "";
            string strtmp = "";
            using (MemoryStream tmpData = new MemoryStream(data))
            {
                try
                {
                    using (StreamReader tmpRead = new StreamReader(tmpData, true))
                    {
                        // Peek is negative at end of stream, so this loops until all lines are
                        // read.
                        while (tmpRead.Peek() >= 0)
                        {
                            str = tmpRead.ReadLine();
                            // Escapes are converted after the comment test, so an escaped leading
                            // # or ! belongs to the key.
                            if (string.IsNullOrWhiteSpace(str) == false && str[0] != '#' && str[0] != '!')
                            {
                                str = Utilities.ConvertHexToString(str);
                                // Spaces around '=' or ':' are collapsed first so the space is not
                                // taken as the separator, e.g. "key = value" becomes "key=value"
                                // and gives "value".
                                str = str.Replace(" = ", "=");
                                str = str.Replace(" : ", ":");
                                strtmp = str + "\n";
                                // A line ending in a backslash continues on the next line, whose
                                // leading spaces are trimmed; a missing next line adds nothing.
                                while (strtmp.Contains("\\\n"))
                                {
                                    str = strtmp;
                                    str = str.Replace("\\\n", "");
                                    str += tmpRead.ReadLine()?.Trim();
                                    strtmp = str + "\n";
                                }
                                // An escaped space is hidden as \# so the separator search skips
                                // it, and it is restored at the next step.
                                str = str.Replace(@"\ ", @"\#");
                                // A line with no separator keeps separatorIndex at 0 and gives no value.
                                separatorIndex = 0;
                                for (int cnt = 0; cnt < str.Length; cnt++)
                                {
                                    if (str[cnt] == ' ' || str[cnt] == '=' || str[cnt] == ':')
                                    {
                                        separatorIndex = cnt;
                                        break;
                                    }
                                }
                                str = str.Replace(@"\#", @"\ ");
                                // A line starting with a separator also has index 0 and is
                                // dropped. For "title=Hello" the index is 5 and the value is
                                // "Hello".
                                if (separatorIndex > 0)
                                {
                                    output.AppendLine(str.Substring(separatorIndex + 1, str.Length - separatorIndex - 1));
                                }
                            }
                        }
                    }
                }
                catch { };
            }
            return output.ToString();
        }
    }
}
