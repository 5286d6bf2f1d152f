/*
 * Plain data types for the flow side: a project record with its progress state, reminder flags and
 * dates, users and client users with a derived full name, and wrappers for email templates and
 * parameter lists. Strings default to empty, dates to DateTime.MinValue and lists to new empty
 * lists, so a fresh object reads without null checks on those members. The only logic is
 * GetDefaultPMUsername and the two FullName getters.
 */
using System;
using System.Collections.Generic;
using WelneDex;

namespace FluencyFlow.Core
{
    /// <summary>
    /// Each member has an explicit number, so an integer read from storage maps to the same member
    /// regardless of member order; PendingApproval is 100 rather than 7.
    /// </summary>
    public enum ProjectState
    {
        Submitted = 0,
        Analyzing = 1,
        DataEntry = 2,
        BidCompleted = 3,
        Approved = 4,
        Accepted = 5,
        Invoiced = 6,
        PendingApproval = 100
    }

    public class GetProjectParams
    {
        public ProjectState ProjState { get; set; }
    }

    public class WSTProject3
    {
        public int ProjectID { get; set; }
        public string ProjectName { get; set; } = "";
        public int ClientID { get; set; }
        public string ClientName { get; set; } = "";
        public string ClientUserUsername { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public ProjectState ProgressState { get; set; }
        public int WordCount { get; set; }
        public int CharacterCount { get; set; }
        public int FileCount { get; set; }
        public bool ProcessTMRepetitions { get; set; }
        public bool IsRolledBack { get; set; }
        public bool RemindedPendingBid { get; set; }
        public bool RemindedClientBid { get; set; }
        public bool RemindedFinalBid { get; set; }
        public bool NoStartNotificationSent { get; set; }
        public bool SeventyTwoReminderSent { get; set; }
        public bool FourtyEightReminderSent { get; set; }
        public bool TwentyFourReminderSent { get; set; }
        public bool OverdueReminderSent { get; set; }
        public bool InvoiceReminderSent { get; set; }
        /// <summary>
        /// An unset date is DateTime.MinValue, which compares earlier than any real date.
        /// </summary>
        public DateTime UploadDate { get; set; } = DateTime.MinValue;
        public DateTime BidApprovedDate { get; set; } = DateTime.MinValue;
        public DateTime ClientApprovedDate { get; set; } = DateTime.MinValue;
        public DateTime ProjectStartDate { get; set; } = DateTime.MinValue;
        public DateTime ProjectDeadline { get; set; } = DateTime.MinValue;
        public DateTime InvoiceDate { get; set; } = DateTime.MinValue;
        public List<string> PmUsernames { get; set; } = new List<string>();
        public List<WSTFile3> Files { get; set; } = new List<WSTFile3>();

        /// <summary>
        /// Takes the first entry of PmUsernames, or an empty string when the list is empty; for
        /// ["a", "b"] it returns "a".
        /// </summary>
        public string GetDefaultPMUsername()
        {
            return PmUsernames.Count > 0 ? PmUsernames[0] : "";
        }
    }

    public class WSTProject3List : List<WSTProject3>
    {
    }

    public class WSTUser3
    {
        public int ID { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string Email { get; set; } = "";
        public string UserConfig { get; set; } = "";
        /// <summary>
        /// Trim removes the joining space when either name is empty, so FirstName "" and LastName
        /// "Smith" give "Smith", not " Smith".
        /// </summary>
        public string FullName { get { return (FirstName + " " + LastName).Trim(); } }
    }

    public class ClientUser
    {
        public int ClientId { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string Email { get; set; } = "";
        public string FullName { get { return (FirstName + " " + LastName).Trim(); } }
    }

    public enum TemplateType
    {
        Reminder_default = 0,
        Reminder_client = 1
    }

    public class EmailTemplate
    {
        /// <summary>
        /// Template has no initializer, so it is null until set.
        /// </summary>
        public byte[] Template { get; set; }
    }

    public class EmailParametersList : List<EmailParameters>
    {
    }
}
