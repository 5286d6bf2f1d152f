/*
 * Row of the project files table as mapped by DALOps.ReadFiles. It holds the file's name and
 * languages, its word, character, repetition and match counts, and its task items.
 */
using System.Collections.Generic;

namespace FluencyFlow.Core
{
    /// <summary>
    /// A file stored with a project: its name, original bytes, language pair and counts.
    /// </summary>
    public class WSTFile3
    {
        public int FileID { get; set; }

        public int ProjectID { get; set; }

        public string Filename { get; set; }

        /// <summary>
        /// Stays null unless the file is read with withOriginalFile set.
        /// </summary>
        public byte[] OriginalFile { get; set; }

        public string SrcLang { get; set; }

        public string SrcLoc { get; set; }

        public string TarLang { get; set; }

        public string TarLoc { get; set; }

        /// <summary>
        /// Joins the two language codes with no separator, for example "en" and "fr" give "enfr". A
        /// null code adds nothing.
        /// </summary>
        public string LanguageSet { get { return SrcLang + TarLang; } }

        public string TranslationLevelAssign { get; set; } = "";

        public int WordCount { get; set; }

        public int CharacterCount { get; set; }

        public int Repetitions { get; set; }

        public int Tm100 { get; set; }

        public int Tm95 { get; set; }

        public int Tm85 { get; set; }

        public int Tm75 { get; set; }

        public int Tm50 { get; set; }

        public int TranslatorWords { get; set; }

        public int Progress { get; set; }

        /// <summary>
        /// Starts empty and is filled only when the file is read with withItems set.
        /// </summary>
        public List<WSTFileItem3> FileItems { get; set; } = new List<WSTFileItem3>();
    }
}
