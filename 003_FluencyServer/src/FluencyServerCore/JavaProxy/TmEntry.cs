using System;
using System.Xml.Serialization;
using WelneDex;

namespace FluencyServerCore.JavaProxy
{
    /// <summary>
    /// Container for TM details
    /// </summary>
    public class TmEntry
    {
        #region Properties

        public int ID;
        /// <summary>
        /// GlobalID is nullable, so an entry may have no global ID.
        /// </summary>
        public int? GlobalID;
        public string Source;
        public string SourceStr;
        public string Target;
        public string TargetStr;

        public string SrcLocale;
        public string TarLocale;

        public string Project;
        public string Client;
        public string Domain;
        public string Notes;

        public string PropertyType;
        public DateTime CreationDate;
        public DateTime ChangeDate;

        public string CreationID;

        public bool Approved;
        public int Security;

        public string Username;

        public string NextFirst;
        public string PrevLast;
        public string SrcLang;
        public string TarLang;

        /// <summary>
        /// The lowercase name rowguid is kept because the XML element name comes from the field
        /// name.
        /// </summary>
        public Guid rowguid;

        #endregion // Properties
    }

    /// <summary>
    /// Class to wrap a list of TMs in a list that can be linked to the Java XMLSerializer to work
    /// </summary>
    public class TmListWrapper : JavaXmlListWrapper<TmEntry>
    {

    }
}
