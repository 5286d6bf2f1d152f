/*
 * Row of the file items table as mapped by DALOps.ReadItem.
 */
using System;

namespace FluencyFlow.Core
{
    /// <summary>
    /// One task (translation level and version) on a project file.
    /// </summary>
    public class WSTFileItem3
    {
        public int ItemID { get; set; }

        public int FileID { get; set; }

        public int VersionNumber { get; set; }

        public string Username { get; set; } = "";

        public string TranslationLevel { get; set; } = "";

        public bool Complete { get; set; }

        public bool PendingNotified { get; set; }

        public bool OverdueNotified { get; set; }

        /// <summary>
        /// DateTime.MinValue means no deadline. DALOps stores it as NULL and reads NULL back as
        /// MinValue.
        /// </summary>
        public DateTime ItemDeadline { get; set; } = DateTime.MinValue;

        public int Progress { get; set; }
    }
}
