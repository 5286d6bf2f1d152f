/*
 * TM is a translation unit. It is built from a SqlDataReader row whose column names the caller
 * supplies, or from one tab-separated line. Table names are normalized by CheckTablename and then
 * mapped through LanguageResource.GetServerSupported; when the supported name is the reverse
 * direction, InvertServerTU swaps source and target along with their languages and locales.
 * TMQuery, TMFilters and TMResult carry search input, filter values and matches, and
 * GetCleanFilterItem turns a comma list into quoted SQL literals.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using WelneDex;

namespace Fluency.Enterprise {
    public class TM {
        public int GlobalID { get; set; }
        public string TableName { get; set; } = "";
        public string Source { get; set; } = "";
        public string Target { get; set; } = "";
        public string SrcLang { get; set; } = "";
        public string TarLang { get; set; } = "";
        public string SrcLocale { get; set; } = "";
        public string TarLocale { get; set; } = "";
        public string Client { get; set; } = "";
        public string Domain { get; set; } = "";
        public string Project { get; set; } = "";
        public string Note { get; set; } = "";
        public string Username { get; set; } = "";
        public string CreationID { get; set; } = "";
        public string PropertyType { get; set; } = "";
        public string NextFirst { get; set; } = "";
        public string PrevLast { get; set; } = "";
        public bool Approved { get; set; }
        public int Security { get; set; }
        public DateTime CreationDate { get; set; }
        public bool Inverted { get; set; }

        public TM() {
        }

        /// <summary>
        /// The caller names the columns for text, languages and locales, so one constructor reads
        /// rows whose columns differ by direction; only ID is fixed. Property columns are read only
        /// when getProperties is true. A NULL string column gives "", and a NULL Approved, Security
        /// or CreationDate leaves false, 0 or DateTime.MinValue.
        /// </summary>
        public TM(SqlDataReader reader, string dict, string srcLang, string tarLang, string srcLocale, string tarLocale, string src, string tar, bool getProperties) {
            GlobalID = Convert.ToInt32(reader["ID"]);
            TableName = dict;
            Source = ReadString(reader, src);
            Target = ReadString(reader, tar);
            SrcLang = ReadString(reader, srcLang);
            TarLang = ReadString(reader, tarLang);
            SrcLocale = ReadString(reader, srcLocale);
            TarLocale = ReadString(reader, tarLocale);
            if (getProperties) {
                Client = ReadString(reader, "Client");
                Domain = ReadString(reader, "Domain");
                Project = ReadString(reader, "Project");
                Note = ReadString(reader, "Notes");
                Username = ReadString(reader, "Username");
                CreationID = ReadString(reader, "CreationID");
                PropertyType = ReadString(reader, "PropertyType");
                NextFirst = ReadString(reader, "NextFirst");
                PrevLast = ReadString(reader, "PrevLast");
                if (reader["Approved"] != DBNull.Value)
                    Approved = Convert.ToBoolean(reader["Approved"]);
                if (reader["Security"] != DBNull.Value)
                    Security = Convert.ToInt32(reader["Security"]);
                if (reader["CreationDate"] != DBNull.Value)
                    CreationDate = Convert.ToDateTime(reader["CreationDate"]);
            }
        }

        /// <summary>
        /// Turns DBNull into "" and any other value into its ToString.
        /// </summary>
        private static string ReadString(SqlDataReader reader, string column) {
            object value = reader[column];
            if (value == DBNull.Value)
                return "";
            return value.ToString();
        }

        /// <summary>
        /// Null or empty names come back unchanged. A name containing "cucu" or "cuscus" in any
        /// case becomes "CusCus". A six-character name is recased in two three-letter halves, each
        /// with an uppercase first letter, so "enGfrA" becomes "EngFra". Names of any other length
        /// come back unchanged.
        /// </summary>
        public static string CheckTablename(string dict) {
            if (string.IsNullOrEmpty(dict))
                return dict;
            if (dict.ToLower().Contains("cucu") || dict.ToLower().Contains("cuscus"))
                return "CusCus";
            if (dict.Length != 6)
                return dict;
            return char.ToUpper(dict[0]) + dict.Substring(1, 2).ToLower() + char.ToUpper(dict[3]) + dict.Substring(4).ToLower();
        }

        /// <summary>
        /// True only when the supported name differs from dict but equals dict with its two halves
        /// swapped, ignoring case: for "EngFra" with supported "FraEng", the result is true.
        /// </summary>
        public static bool ServerTablenameNeedsInvert(string dict) {
            if (string.IsNullOrEmpty(dict) || dict.Length != 6)
                return false;
            string server = LanguageResource.GetServerSupported(dict, false);
            return !string.Equals(server, dict, StringComparison.OrdinalIgnoreCase) && string.Equals(server, dict.Substring(3) + dict.Substring(0, 3), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns GetServerSupported's result for dict as it is; no TU fields are touched here.
        /// </summary>
        public static string InvertServerTableIfNeeded(string dict) {
            return LanguageResource.GetServerSupported(dict, false);
        }

        /// <summary>
        /// Changes the given item in place and returns it. The name is normalized first, so the
        /// six-character test in ServerTablenameNeedsInvert sees canonical casing, and Inverted
        /// records whether text, languages and locales were swapped.
        /// </summary>
        public static TM InvertServerTU(TM item) {
            string dict = CheckTablename(item.TableName);
            item.Inverted = ServerTablenameNeedsInvert(dict);
            if (item.Inverted) {
                string temp = item.Source;
                item.Source = item.Target;
                item.Target = temp;
                temp = item.SrcLang;
                item.SrcLang = item.TarLang;
                item.TarLang = temp;
                temp = item.SrcLocale;
                item.SrcLocale = item.TarLocale;
                item.TarLocale = temp;
            }
            // TableName is replaced with the supported name whether or not a swap happened.
            item.TableName = LanguageResource.GetServerSupported(dict, false);
            return item;
        }

        /// <summary>
        /// Returns null for a blank line, or when there are fewer than three tab fields or the
        /// source or target is blank. Languages are derived from the normalized table name, source
        /// and target keep their whitespace, and fields 3 to 9 are trimmed and optional. For
        /// example, "engfra\tHello\tBonjour" gives TableName "EngFra" with empty locales and
        /// properties.
        /// </summary>
        public static TM ReadTUFromString(string line) {
            if (string.IsNullOrWhiteSpace(line))
                return null;
            string[] fields = line.Split('\t');
            if (fields.Length < 3 || string.IsNullOrWhiteSpace(fields[1]) || string.IsNullOrWhiteSpace(fields[2]))
                return null;
            TM item = new TM();
            item.TableName = CheckTablename(fields[0].Trim());
            item.SrcLang = LanguageResource.GetSourceCodeFromAbbreviated(item.TableName);
            item.TarLang = LanguageResource.GetTargetCodeFromAbbreviated(item.TableName);
            item.Source = fields[1];
            item.Target = fields[2];
            item.SrcLocale = Field(fields, 3);
            item.TarLocale = Field(fields, 4);
            item.Client = Field(fields, 5);
            item.Domain = Field(fields, 6);
            item.Project = Field(fields, 7);
            item.Username = Field(fields, 8);
            item.Note = Field(fields, 9);
            return item;
        }

        /// <summary>
        /// An index past the end yields "", which lets short lines omit trailing fields.
        /// </summary>
        private static string Field(string[] fields, int index) {
            return index < fields.Length ? fields[index].Trim() : "";
        }
    }

    public class TMQuery {
        public string Dict { get; set; } = "";
        public string SourceText { get; set; } = "";
        public string SrcLang { get; set; } = "";
        public string TarLang { get; set; } = "";
        public string DefaultClientFilter { get; set; } = "";
        /// <summary>
        /// QueryFilters has no initializer, so it is null unless set.
        /// </summary>
        public TMFilters QueryFilters { get; set; }
        public int AutoPopPercent { get; set; }
        public int ResultLimit { get; set; }
        public bool GetProperties { get; set; }
    }

    public class TMFilters {
        public string project { get; set; } = "";
        public string domain { get; set; } = "";
        public string client { get; set; } = "";
        public string locale { get; set; } = "";

        /// <summary>
        /// Splits on commas, trims each item, drops empty ones, doubles single quotes and wraps
        /// each item as an N'...' literal, joined with ", ". For example, "a, b's,," becomes N'a',
        /// N'b''s'.
        /// </summary>
        public static string GetCleanFilterItem(string items) {
            IEnumerable<string> list = items.Split(',').Select(x => x.Trim()).Where(x => x != "");
            return string.Join(", ", list.Select(x => "N'" + x.Replace("'", "''") + "'"));
        }
    }

    public class TMResult {
        public string Source { get; set; } = "";
        public string Target { get; set; } = "";
        public string SrcLocale { get; set; } = "";
        public string TarLocale { get; set; } = "";
        public double MatchPercent { get; set; }
    }
}
