using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace WelneDex
{
    public static class Utilities
    {
        private static readonly Regex XmlTagsOrQuotes = new Regex(@"<[^<>]+>|""", RegexOptions.Compiled);
        private static readonly Regex PunctuationAndSymbols = new Regex(@"[\p{P}\p{S}\p{C}]", RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);
        private static readonly Regex HexEscape = new Regex(@"\\u([0-9a-fA-F]{4})", RegexOptions.Compiled);

        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".pdf", "application/pdf" },
            { ".doc", "application/msword" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xls", "application/vnd.ms-excel" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".ppt", "application/vnd.ms-powerpoint" },
            { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            { ".rtf", "application/rtf" },
            { ".txt", "text/plain" },
            { ".csv", "text/csv" },
            { ".htm", "text/html" },
            { ".html", "text/html" },
            { ".xml", "text/xml" },
            { ".xlf", "application/x-xliff+xml" },
            { ".xliff", "application/x-xliff+xml" },
            { ".ics", "text/calendar" },
            { ".zip", "application/zip" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".png", "image/png" },
            { ".gif", "image/gif" },
            { ".bmp", "image/bmp" },
            { ".tif", "image/tiff" },
            { ".tiff", "image/tiff" },
            { ".svg", "image/svg+xml" },
            { ".mp3", "audio/mpeg" },
            { ".wav", "audio/wav" },
            { ".mp4", "video/mp4" },
            { ".avi", "video/x-msvideo" }
        };

        /// <summary>
        /// Decodes by the byte order mark (UTF-8, UTF-16 LE/BE, UTF-32 LE/BE), otherwise as UTF-8.
        /// The mark itself is not part of the result.
        /// </summary>
        public static string GetStringFromByteArray(byte[] data)
        {
            if (data == null || data.Length == 0)
                return "";

            Encoding encoding = new UTF8Encoding(false);
            int bomLength = 0;
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0 && data[3] == 0)
            {
                encoding = new UTF32Encoding(false, false);
                bomLength = 4;
            }
            else if (data.Length >= 4 && data[0] == 0 && data[1] == 0 && data[2] == 0xFE && data[3] == 0xFF)
            {
                encoding = new UTF32Encoding(true, false);
                bomLength = 4;
            }
            else if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                bomLength = 3;
            }
            else if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            {
                encoding = new UnicodeEncoding(false, false);
                bomLength = 2;
            }
            else if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            {
                encoding = new UnicodeEncoding(true, false);
                bomLength = 2;
            }

            return encoding.GetString(data, bomLength, data.Length - bomLength);
        }

        public static byte[] GetByteArrayFromString(string text)
        {
            return new UTF8Encoding(false).GetBytes(text ?? "");
        }

        public static byte[] GetByteArrayFromStream(Stream stream)
        {
            MemoryStream memory = stream as MemoryStream;
            if (memory != null)
                return memory.ToArray();

            if (stream.CanSeek)
                stream.Seek(0, SeekOrigin.Begin);

            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        public static void DeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        public static string ReadTextFile(string path, Encoding encoding)
        {
            if (!File.Exists(path))
                return "";

            return File.ReadAllText(path, encoding);
        }

        public static string Serialize<T>(T obj)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// The searchable form of a text, as stored in the full-text "Str" columns and used as a
        /// search key: tags, tag codes, quotes, punctuation and symbols removed, whitespace
        /// collapsed. lowerCase also folds the case.
        /// </summary>
        public static string DBTextNormalizer(string text, bool lowerCase)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            text = TagRegex.tagCodes.Replace(text, " ");
            text = XmlTagsOrQuotes.Replace(text, " ");
            text = PunctuationAndSymbols.Replace(text, " ");
            text = Spaces.Replace(text, " ").Trim();

            return lowerCase ? text.ToLowerInvariant() : text;
        }

        public static bool IsBase64String(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            int length = 0;
            int padding = 0;
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c))
                    continue;

                if (c == '=')
                {
                    padding++;
                }
                else
                {
                    bool valid = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/';
                    if (!valid || padding > 0)
                        return false;
                }

                length++;
            }

            return length > 0 && length % 4 == 0 && padding <= 2;
        }

        public static bool UnorderedCollectionEquals<T>(IEnumerable<T> a, IEnumerable<T> b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (a == null || b == null)
                return false;

            Dictionary<T, int> counts = new Dictionary<T, int>();
            int nulls = 0;
            foreach (T item in a)
            {
                if (item == null)
                {
                    nulls++;
                    continue;
                }

                int count;
                counts.TryGetValue(item, out count);
                counts[item] = count + 1;
            }

            foreach (T item in b)
            {
                if (item == null)
                {
                    nulls--;
                    continue;
                }

                int count;
                if (!counts.TryGetValue(item, out count) || count == 0)
                    return false;

                counts[item] = count - 1;
            }

            return nulls == 0 && counts.Values.All(c => c == 0);
        }

        public static int HashCollection<T>(IEnumerable<T> items)
        {
            if (items == null)
                return 0;

            int hash = 0;
            foreach (T item in items)
            {
                unchecked
                {
                    hash += item == null ? 0 : item.GetHashCode();
                }
            }

            return hash;
        }

        public static int Hash(string text)
        {
            return text == null ? 0 : text.GetHashCode();
        }

        public static int Hash<T>(IEnumerable<T> items)
        {
            if (items == null)
                return 0;

            int hash = 17;
            foreach (T item in items)
            {
                unchecked
                {
                    hash = hash * 31 + (item == null ? 0 : item.GetHashCode());
                }
            }

            return hash;
        }

        public static void MemoryCleanup()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// A date as SQL stores it: to the second, unset (MinValue) dates left as they are for the
        /// caller's range check.
        /// </summary>
        public static DateTime SQLDate(DateTime date)
        {
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
                return date;

            return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, date.Kind);
        }

        public static string ReturnLongest(string[] values)
        {
            string longest = null;
            foreach (string value in values)
            {
                if (value != null && (longest == null || value.Length > longest.Length))
                    longest = value;
            }

            return longest;
        }

        public static string CleanFilenameForDownload(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
                return "attachment";

            StringBuilder sb = new StringBuilder(filename.Length);
            foreach (char c in filename)
            {
                if (c < 32 || c == 127 || "\\/:*?\"<>|".IndexOf(c) >= 0 || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0)
                    continue;

                sb.Append(c);
            }

            string clean = sb.ToString().Trim();
            return clean.Trim('.') == "" ? "attachment" : clean;
        }

        public static string GetMimeType(string filename)
        {
            string mime;
            if (!string.IsNullOrEmpty(filename) && MimeTypes.TryGetValue(Path.GetExtension(filename), out mime))
                return mime;

            return "application/octet-stream";
        }

        /// <summary>
        /// Decodes the \uXXXX escapes of Java properties files.
        /// </summary>
        public static string ConvertHexToString(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return HexEscape.Replace(text, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }
    }
}
