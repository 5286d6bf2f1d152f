using System.Xml.Serialization;
using WelneDex;

namespace FluencyServerCore.JavaProxy
{
    /// <summary>
    /// Container for TermBase details
    /// </summary>
    public class TerminologyItem
    {
        #region Properties

        public int ID { get; set; }
        public string Term { get; set; }
        public string TermType { get; set; }
        public string Gloss { get; set; }
        public string Definition { get; set; }
        public string SrcLocale { get; set; }
        public string Locale { get; set; }
        public string Domain { get; set; }
        public string Client { get; set; }
        public string Notes { get; set; }
        public string Source { get; set; }
        public string POS { get; set; }
        public string Target { get; set; }
        public string UserName { get; set; }
        public string Project { get; set; }
        public string SrcLang { get; set; }
        /// <summary>
        /// The casing Tarlang is part of the XML element name, so renaming it changes the
        /// serialized form.
        /// </summary>
        public string Tarlang { get; set; }
        public bool Approved { get; set; }
        public int Security { get; set; }

        #endregion // Properties
    }

    /// <summary>
    /// Class to wrap a list of TermBase terms in a list hat can be linked to the Java XMLSerializer to work
    /// </summary>
    public class TerminologyListWrapper : JavaXmlListWrapper<TerminologyItem>
    {
    }
}
