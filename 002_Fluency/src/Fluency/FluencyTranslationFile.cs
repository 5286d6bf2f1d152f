using System.Xml.Serialization;

namespace Fluency
{
    /// <summary>
    /// A Fluency translation document: the source text with its inline codes, the markup each code
    /// stands for, and the language pair.
    /// </summary>
    public class FluencyTranslationFile
    {
        private readonly CachedDictionary<string, string> codeTable = new CachedDictionary<string, string>();

        [XmlIgnore]
        public CachedDictionary<string, string> CodeTable
        {
            get { return codeTable; }
        }

        public string SrcText { get; set; } = "";

        public string SrcLang { get; set; }

        public string SrcLoc { get; set; }

        public string TarLang { get; set; }

        public string TarLoc { get; set; }

        public int SourceCount { get; set; }

        public void AddCodeTableEntry(string code, string value)
        {
            codeTable[code] = value;
        }
    }
}
