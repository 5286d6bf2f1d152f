/*
 * Term and BlackWhiteTerm are plain data records for glossary entries with no behaviour of their
 * own. Term holds one entry with its gloss, definition, locales, languages, classification fields,
 * an approval flag and a security level. BlackWhiteTerm holds a source and target pair with
 * similar scoping fields.
 */
namespace Fluency.Enterprise {
    public class Term {
        public int GlobalID { get; set; }
        /// <summary>
        /// Every string property of Term starts as an empty string, so it reads as "" rather than
        /// null unless null is assigned.
        /// </summary>
        public string tErm { get; set; } = "";
        public string Gloss { get; set; } = "";
        public string Definition { get; set; } = "";
        public string Username { get; set; } = "";
        public string SrcLocale { get; set; } = "";
        public string Locale { get; set; } = "";
        public string Domain { get; set; } = "";
        public string Project { get; set; } = "";
        public string Pos { get; set; } = "";
        public string TermType { get; set; } = "";
        public string Client { get; set; } = "";
        public string Source { get; set; } = "";
        public string Notes { get; set; } = "";
        public string SrcLang { get; set; } = "";
        public string TarLang { get; set; } = "";
        public string Tablename { get; set; } = "";
        public bool Approved { get; set; }
        public int Security { get; set; }
    }

    /// <summary>
    /// Unlike Term, the string properties here have no initializer, so they start as null.
    /// </summary>
    public class BlackWhiteTerm {
        public int ID { get; set; }
        public string Tablename { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string Notes { get; set; }
        public string SrcLang { get; set; }
        public string TarLang { get; set; }
        public string SrcLoc { get; set; }
        public string TarLoc { get; set; }
        public string Client { get; set; }
        public string Domain { get; set; }
        public string Project { get; set; }
        public int Security { get; set; }
    }
}
