/*
 * Static data access for the queue, project, file, item, user and template tables. Each public
 * method builds one SQL statement with SqlParameter values and runs it through Execute or Read.
 * Each of those opens its own connection from the server settings and closes it on return. Read
 * maps rows through a delegate into a list, and single-row lookups take FirstOrDefault, so a
 * missing row gives null. Str and Date turn database NULL into "" and DateTime.MinValue, and
 * DateParam turns MinValue back into NULL on write. Methods that issue several statements run them
 * on separate connections with no shared transaction, so a failure partway leaves the earlier
 * statements applied.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Fluency.Enterprise;
using FluencyFlow.Core;
using WelneDex;

namespace FluencyFlow.DAL
{
    /// <summary>
    /// Data access for the Flow tables (queues, projects, files, items, users, templates).
    /// </summary>
    public static class DALOps
    {
        /// <summary>
        /// Age limit used by WSTProjectArchiveProjects: the cutoff is the current UTC time minus
        /// this many days.
        /// </summary>
        private const int ARCHIVE_AFTER_DAYS = 365;
        /// <summary>
        /// Must name every column ReadProject reads. Indexing a column the query did not return
        /// makes the reader throw IndexOutOfRangeException.
        /// </summary>
        private const string PROJECT_COLUMNS = "ProjectID, ProjectName, ClientID, ClientName, ClientUserUsername, InvoiceNumber, ProgressState, WordCount, CharacterCount, FileCount, ProcessTMRepetitions, IsRolledBack, RemindedPendingBid, RemindedClientBid, RemindedFinalBid, NoStartNotificationSent, SeventyTwoReminderSent, FourtyEightReminderSent, TwentyFourReminderSent, OverdueReminderSent, InvoiceReminderSent, UploadDate, BidApprovedDate, ClientApprovedDate, ProjectStartDate, ProjectDeadline, InvoiceDate, PmUsernames";
        /// <summary>
        /// OriginalFile is left out here and added only when a caller asks for the file bytes.
        /// </summary>
        private const string FILE_COLUMNS = "FileID, ProjectID, Filename, SrcLang, SrcLoc, TarLang, TarLoc, TranslationLevelAssign, WordCount, CharacterCount, Repetitions, Tm100, Tm95, Tm85, Tm75, Tm50, TranslatorWords, Progress";
        /// <summary>
        /// Must match the columns ReadItem reads.
        /// </summary>
        private const string ITEM_COLUMNS = "ItemID, FileID, VersionNumber, Username, TranslationLevel, Complete, PendingNotified, OverdueNotified, ItemDeadline, Progress";
        /// <summary>
        /// Must match the columns ReadUser reads.
        /// </summary>
        private const string USER_COLUMNS = "ID, FirstName, LastName, Email, UserConfig";

        #region Email queue

        /// <summary>
        /// Returns every queued email, lowest ID first. The row mapping is done by
        /// EmailParameters.ReadEmailParameters.
        /// </summary>
        public static EmailParametersList EmailGetQueue()
        {
            EmailParametersList list = new EmailParametersList();
            list.AddRange(Read("SELECT ID, EmailContent, SubmitDate FROM FlowEmailQueue ORDER BY ID", EmailParameters.ReadEmailParameters));
            return list;
        }

        /// <summary>
        /// An ID with no row deletes nothing and raises no error.
        /// </summary>
        public static void EmailDeleteQueueItem(int id)
        {
            Execute("DELETE FROM FlowEmailQueue WHERE ID = @id", new SqlParameter("@id", id));
        }

        #endregion

        #region Import queue

        /// <summary>
        /// Takes only the lowest-ID transfer and returns null when the queue is empty. When the
        /// content cannot be deserialized, a blank TransferObject is returned in its place, still
        /// carrying the row ID.
        /// </summary>
        public static TransferObject ImportGetQueue()
        {
            return Read("SELECT TOP 1 ID, TransferContent FROM FlowImportQueue ORDER BY ID", reader =>
            {
                TransferObject transfer = new TransferObject();
                try
                {
                    transfer = Utilities.Deserialize<TransferObject>(reader["TransferContent"].ToString());
                }
                catch { }
                // Set after deserializing, so the row ID replaces any ID stored in the content.
                transfer.FlowItemID = (int)reader["ID"];
                return transfer;
            }).FirstOrDefault();
        }

        public static void ImportDeleteQueueItem(int id)
        {
            Execute("DELETE FROM FlowImportQueue WHERE ID = @id", new SqlParameter("@id", id));
        }

        #endregion

        #region Security audit

        /// <summary>
        /// MacAddress is always written as an empty string and the time as UTC. A null username or
        /// contents is stored as "", and the operation as its integer value.
        /// </summary>
        public static void SecurityAuditEntry(string username, int itemId, QueryType operation, string contents)
        {
            Execute("INSERT INTO SecurityAudit (MacAddress, Username, DateTime, Operation, ItemID, Contents) VALUES (@macaddress, @username, @datetime, @operation, @itemid, @contents)",
                new SqlParameter("@macaddress", ""), new SqlParameter("@username", username ?? ""), new SqlParameter("@datetime", DateTime.UtcNow),
                new SqlParameter("@operation", (int)operation), new SqlParameter("@itemid", itemId), new SqlParameter("@contents", contents ?? ""));
        }

        #endregion

        #region Projects

        public static List<WSTProject3> WSTProjectGetProjects(GetProjectParams getParams)
        {
            List<ProjectState> states = getParams.ProjState == ProjectState.PendingApproval
                ? new List<ProjectState> { ProjectState.Submitted, ProjectState.BidCompleted, ProjectState.Approved }
                : new List<ProjectState> { getParams.ProjState };
            return Read("SELECT " + PROJECT_COLUMNS + " FROM WSTProjects WHERE IsArchived = 0 AND IsTemp = 0 AND ProgressState IN (" + string.Join(", ", states.Select((s, i) => "@state" + i)) + ") ORDER BY ProjectID",
                ReadProject, states.Select((s, i) => new SqlParameter("@state" + i, (int)s)).ToArray());
        }

        /// <summary>
        /// Runs one extra query per project. Files are loaded without their bytes and without their
        /// items.
        /// </summary>
        public static WSTProject3List WSTProjectGetFullProjects(GetProjectParams getParams)
        {
            WSTProject3List list = new WSTProject3List();
            foreach (WSTProject3 project in WSTProjectGetProjects(getParams))
            {
                project.Files = WSTFileGetForProject(project.ProjectID, false, false);
                list.Add(project);
            }
            return list;
        }

        /// <summary>
        /// Returns null when no row matches. Files are loaded only with withFiles and their bytes
        /// only with withOriginalFiles; items are never loaded here.
        /// </summary>
        public static WSTProject3 WSTProjectGetForID(int projectId, bool withFiles, bool withOriginalFiles)
        {
            WSTProject3 project = Read("SELECT " + PROJECT_COLUMNS + " FROM WSTProjects WHERE ProjectID = @projectid", ReadProject, new SqlParameter("@projectid", projectId)).FirstOrDefault();
            if (project != null && withFiles)
                project.Files = WSTFileGetForProject(projectId, withOriginalFiles, false);
            return project;
        }

        /// <summary>
        /// Rewrites every project column: null strings are stored as "", and MinValue dates are
        /// stored as NULL. PmUsernames is joined with ';', and ReadProject splits on ';' dropping
        /// empty entries, so only names without ';' come back unchanged.
        /// </summary>
        public static void WSTProjectUpdate(WSTProject3 project, bool updateFiles)
        {
            Execute("UPDATE WSTProjects SET ProjectName = @projectname, ClientID = @clientid, ClientName = @clientname, ClientUserUsername = @clientuserusername, InvoiceNumber = @invoicenumber, " +
                "ProgressState = @progressstate, WordCount = @wordcount, CharacterCount = @charactercount, FileCount = @filecount, ProcessTMRepetitions = @processtmrepetitions, " +
                "IsRolledBack = @isrolledback, RemindedPendingBid = @remindedpendingbid, RemindedClientBid = @remindedclientbid, " +
                "RemindedFinalBid = @remindedfinalbid, NoStartNotificationSent = @nostartnotificationsent, SeventyTwoReminderSent = @seventytworemindersent, " +
                "FourtyEightReminderSent = @fourtyeightremindersent, TwentyFourReminderSent = @twentyfourremindersent, OverdueReminderSent = @overdueremindersent, " +
                "InvoiceReminderSent = @invoiceremindersent, UploadDate = @uploaddate, BidApprovedDate = @bidapproveddate, ClientApprovedDate = @clientapproveddate, " +
                "ProjectStartDate = @projectstartdate, ProjectDeadline = @projectdeadline, InvoiceDate = @invoicedate, PmUsernames = @pmusernames WHERE ProjectID = @projectid",
                new SqlParameter("@projectname", project.ProjectName ?? ""), new SqlParameter("@clientid", project.ClientID),
                new SqlParameter("@clientname", project.ClientName ?? ""), new SqlParameter("@clientuserusername", project.ClientUserUsername ?? ""),
                new SqlParameter("@invoicenumber", project.InvoiceNumber ?? ""), new SqlParameter("@progressstate", (int)project.ProgressState),
                new SqlParameter("@wordcount", project.WordCount), new SqlParameter("@charactercount", project.CharacterCount),
                new SqlParameter("@filecount", project.FileCount), new SqlParameter("@processtmrepetitions", project.ProcessTMRepetitions),
                new SqlParameter("@isrolledback", project.IsRolledBack), new SqlParameter("@remindedpendingbid", project.RemindedPendingBid),
                new SqlParameter("@remindedclientbid", project.RemindedClientBid), new SqlParameter("@remindedfinalbid", project.RemindedFinalBid),
                new SqlParameter("@nostartnotificationsent", project.NoStartNotificationSent), new SqlParameter("@seventytworemindersent", project.SeventyTwoReminderSent),
                new SqlParameter("@fourtyeightremindersent", project.FourtyEightReminderSent), new SqlParameter("@twentyfourremindersent", project.TwentyFourReminderSent),
                new SqlParameter("@overdueremindersent", project.OverdueReminderSent), new SqlParameter("@invoiceremindersent", project.InvoiceReminderSent),
                DateParam("@uploaddate", project.UploadDate), DateParam("@bidapproveddate", project.BidApprovedDate),
                DateParam("@clientapproveddate", project.ClientApprovedDate), DateParam("@projectstartdate", project.ProjectStartDate),
                DateParam("@projectdeadline", project.ProjectDeadline), DateParam("@invoicedate", project.InvoiceDate),
                new SqlParameter("@pmusernames", string.Join(";", project.PmUsernames)), new SqlParameter("@projectid", project.ProjectID));
            // With updateFiles set, only the counts of each file in project.Files and of that
            // file's items are written.
            if (updateFiles)
            {
                foreach (WSTFile3 file in project.Files)
                    WSTFileUpdateFileAndAllFileItemsUnitCount(file);
            }
        }

        /// <summary>
        /// Deletes the temporary projects with their files and items.
        /// </summary>
        public static void WSTProjectPurgeTempProjects()
        {
            // Items go first and projects last, because each delete finds its rows through the
            // parent rows the next statement removes. Deleting files first would leave their items
            // unreachable by this query.
            Execute("DELETE FROM WSTFileItems WHERE FileID IN (SELECT FileID FROM WSTFiles WHERE ProjectID IN (SELECT ProjectID FROM WSTProjects WHERE IsTemp = 1))");
            Execute("DELETE FROM WSTFiles WHERE ProjectID IN (SELECT ProjectID FROM WSTProjects WHERE IsTemp = 1)");
            Execute("DELETE FROM WSTProjects WHERE IsTemp = 1");
        }

        /// <summary>
        /// Archives the projects uploaded more than ARCHIVE_AFTER_DAYS days ago.
        /// </summary>
        public static void WSTProjectArchiveProjects()
        {
            // Rows with a NULL UploadDate never match, because a comparison with NULL is not true
            // in SQL.
            Execute("UPDATE WSTProjects SET IsArchived = 1 WHERE IsArchived = 0 AND UploadDate < @cutoff", new SqlParameter("@cutoff", DateTime.UtcNow.AddDays(-ARCHIVE_AFTER_DAYS)));
        }

        #endregion

        #region Files and items

        /// <summary>
        /// Returns null when no file has this ID.
        /// </summary>
        public static WSTFile3 WSTFileGetForID(int fileId, bool withOriginalFile, bool withItems)
        {
            return ReadFiles("FileID = @id", fileId, withOriginalFile, withItems).FirstOrDefault();
        }

        public static List<WSTFile3> WSTFileGetForProject(int projectId, bool withOriginalFile, bool withItems)
        {
            return ReadFiles("ProjectID = @id", projectId, withOriginalFile, withItems);
        }

        /// <summary>
        /// The same count assignments go to the file and to all its items. CountParams is called
        /// once per statement because a SqlParameter cannot sit in two commands' parameter
        /// collections at once. TranslatorWords and Progress are not written here.
        /// </summary>
        public static void WSTFileUpdateFileAndAllFileItemsUnitCount(WSTFile3 file)
        {
            const string counts = "WordCount = @wordcount, CharacterCount = @charactercount, Repetitions = @repetitions, Tm100 = @tm100, Tm95 = @tm95, Tm85 = @tm85, Tm75 = @tm75, Tm50 = @tm50";
            Execute("UPDATE WSTFiles SET " + counts + " WHERE FileID = @fileid", CountParams(file));
            Execute("UPDATE WSTFileItems SET " + counts + " WHERE FileID = @fileid", CountParams(file));
        }

        public static WSTFileItem3 WSTFileItemGetForItemID(int itemId, bool details)
        {
            // Returns null when no item has this ID.
            return Read("SELECT " + ITEM_COLUMNS + " FROM WSTFileItems WHERE ItemID = @itemid", ReadItem, new SqlParameter("@itemid", itemId)).FirstOrDefault();
        }

        /// <summary>
        /// The incomplete items of a project that are unassigned or have no progress yet.
        /// </summary>
        public static List<int> WSTFileItemGetUnstartedItemsForProject(int projectId)
        {
            // An incomplete item counts as unstarted when its Username is the empty string or its
            // Progress is 0. A NULL Username does not match ''. IDs come back in ascending order.
            return Read("SELECT ItemID FROM WSTFileItems WHERE Complete = 0 AND (Username = '' OR Progress = 0) AND FileID IN (SELECT FileID FROM WSTFiles WHERE ProjectID = @projectid) ORDER BY ItemID",
                reader => (int)reader["ItemID"], new SqlParameter("@projectid", projectId));
        }

        /// <summary>
        /// Updates only the pending flag of one item; an unknown ID changes no rows.
        /// </summary>
        public static void WSTFileItemSetPendingNotified(int itemId, bool notified)
        {
            Execute("UPDATE WSTFileItems SET PendingNotified = @notified WHERE ItemID = @itemid", new SqlParameter("@notified", notified), new SqlParameter("@itemid", itemId));
        }

        /// <summary>
        /// Updates only the overdue flag of one item; an unknown ID changes no rows.
        /// </summary>
        public static void WSTFileItemSetOverdueNotified(int itemId, bool notified)
        {
            Execute("UPDATE WSTFileItems SET OverdueNotified = @notified WHERE ItemID = @itemid", new SqlParameter("@notified", notified), new SqlParameter("@itemid", itemId));
        }

        /// <summary>
        /// Stores the value as given; an unknown ID changes no rows.
        /// </summary>
        public static void WSTFileItemUpdateProgess(int itemId, int progress)
        {
            Execute("UPDATE WSTFileItems SET Progress = @progress WHERE ItemID = @itemid", new SqlParameter("@progress", progress), new SqlParameter("@itemid", itemId));
        }

        #endregion

        #region Users

        /// <summary>
        /// Selects users whose Role is PM or Admin, sorted by Username.
        /// </summary>
        public static List<WSTUser3> WSTUserGetAllPM_Admins()
        {
            return Read("SELECT " + USER_COLUMNS + " FROM WSTUsers WHERE Role IN (@pm, @admin) ORDER BY Username", ReadUser,
                new SqlParameter("@pm", "PM"), new SqlParameter("@admin", "Admin"));
        }

        public static WSTUser3 WSTUserGetForUserName(string username, bool details)
        {
            // A null username is searched as "", and the result is null when no user matches.
            return Read("SELECT " + USER_COLUMNS + " FROM WSTUsers WHERE Username = @username", ReadUser, new SqlParameter("@username", username ?? "")).FirstOrDefault();
        }

        public static void WSTUserUpdate(WSTUser3 user)
        {
            // Matches by ID; null strings are stored as "".
            Execute("UPDATE WSTUsers SET FirstName = @firstname, LastName = @lastname, Email = @email, UserConfig = @userconfig WHERE ID = @id",
                new SqlParameter("@firstname", user.FirstName ?? ""), new SqlParameter("@lastname", user.LastName ?? ""),
                new SqlParameter("@email", user.Email ?? ""), new SqlParameter("@userconfig", user.UserConfig ?? ""), new SqlParameter("@id", user.ID));
        }

        public static ClientUser ClientUserGetForUserName(string username, bool details)
        {
            // Returns null when no client user matches; NULL names and email are read as "".
            return Read("SELECT ClientId, FirstName, LastName, Email FROM ClientUsers WHERE Username = @username", reader => new ClientUser
            {
                ClientId = (int)reader["ClientId"],
                FirstName = Str(reader, "FirstName"),
                LastName = Str(reader, "LastName"),
                Email = Str(reader, "Email")
            }, new SqlParameter("@username", username ?? "")).FirstOrDefault();
        }

        #endregion

        #region Templates

        public static EmailTemplate TemplatesGetTemplate(TemplateType templateType, int clientId)
        {
            EmailTemplate template = new EmailTemplate();
            // Takes the lowest-ID template for the type and client. A template object is always
            // returned, with a null Template when there is no row, the column is NULL, or the
            // value is not a byte array.
            template.Template = Read("SELECT TOP 1 Template FROM FlowTemplates WHERE TemplateType = @templatetype AND ClientID = @clientid ORDER BY ID", reader => reader["Template"] as byte[],
                new SqlParameter("@templatetype", (int)templateType), new SqlParameter("@clientid", clientId)).FirstOrDefault();
            return template;
        }

        #endregion

        #region Readers

        private static WSTProject3 ReadProject(SqlDataReader reader)
        {
            // Int, bool and enum columns are cast directly, so a NULL in one of them throws
            // InvalidCastException. PmUsernames drops empty entries, so "a;;b" gives [a, b] and ""
            // gives an empty list.
            return new WSTProject3
            {
                ProjectID = (int)reader["ProjectID"],
                ProjectName = Str(reader, "ProjectName"),
                ClientID = (int)reader["ClientID"],
                ClientName = Str(reader, "ClientName"),
                ClientUserUsername = Str(reader, "ClientUserUsername"),
                InvoiceNumber = Str(reader, "InvoiceNumber"),
                ProgressState = (ProjectState)(int)reader["ProgressState"],
                WordCount = (int)reader["WordCount"],
                CharacterCount = (int)reader["CharacterCount"],
                FileCount = (int)reader["FileCount"],
                ProcessTMRepetitions = (bool)reader["ProcessTMRepetitions"],
                IsRolledBack = (bool)reader["IsRolledBack"],
                RemindedPendingBid = (bool)reader["RemindedPendingBid"],
                RemindedClientBid = (bool)reader["RemindedClientBid"],
                RemindedFinalBid = (bool)reader["RemindedFinalBid"],
                NoStartNotificationSent = (bool)reader["NoStartNotificationSent"],
                SeventyTwoReminderSent = (bool)reader["SeventyTwoReminderSent"],
                FourtyEightReminderSent = (bool)reader["FourtyEightReminderSent"],
                TwentyFourReminderSent = (bool)reader["TwentyFourReminderSent"],
                OverdueReminderSent = (bool)reader["OverdueReminderSent"],
                InvoiceReminderSent = (bool)reader["InvoiceReminderSent"],
                UploadDate = Date(reader, "UploadDate"),
                BidApprovedDate = Date(reader, "BidApprovedDate"),
                ClientApprovedDate = Date(reader, "ClientApprovedDate"),
                ProjectStartDate = Date(reader, "ProjectStartDate"),
                ProjectDeadline = Date(reader, "ProjectDeadline"),
                InvoiceDate = Date(reader, "InvoiceDate"),
                PmUsernames = Str(reader, "PmUsernames").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            };
        }

        private static List<WSTFile3> ReadFiles(string where, int id, bool withOriginalFile, bool withItems)
        {
            // The where text is one of two fixed fragments that bind the ID as @id. OriginalFile
            // is selected and read only with withOriginalFile; otherwise it stays null.
            List<WSTFile3> files = Read("SELECT " + FILE_COLUMNS + (withOriginalFile ? ", OriginalFile" : "") + " FROM WSTFiles WHERE " + where + " ORDER BY FileID", reader => new WSTFile3
            {
                FileID = (int)reader["FileID"],
                ProjectID = (int)reader["ProjectID"],
                Filename = Str(reader, "Filename"),
                SrcLang = Str(reader, "SrcLang"),
                SrcLoc = Str(reader, "SrcLoc"),
                TarLang = Str(reader, "TarLang"),
                TarLoc = Str(reader, "TarLoc"),
                TranslationLevelAssign = Str(reader, "TranslationLevelAssign"),
                WordCount = (int)reader["WordCount"],
                CharacterCount = (int)reader["CharacterCount"],
                Repetitions = (int)reader["Repetitions"],
                Tm100 = (int)reader["Tm100"],
                Tm95 = (int)reader["Tm95"],
                Tm85 = (int)reader["Tm85"],
                Tm75 = (int)reader["Tm75"],
                Tm50 = (int)reader["Tm50"],
                TranslatorWords = (int)reader["TranslatorWords"],
                Progress = (int)reader["Progress"],
                OriginalFile = withOriginalFile ? reader["OriginalFile"] as byte[] : null
            }, new SqlParameter("@id", id));
            if (withItems)
            {
                // With withItems set, one extra query runs per file, and items are ordered by
                // ItemID.
                foreach (WSTFile3 file in files)
                    file.FileItems = Read("SELECT " + ITEM_COLUMNS + " FROM WSTFileItems WHERE FileID = @fileid ORDER BY ItemID", ReadItem, new SqlParameter("@fileid", file.FileID));
            }
            return files;
        }

        private static WSTFileItem3 ReadItem(SqlDataReader reader)
        {
            // A NULL ItemDeadline becomes DateTime.MinValue through Date.
            return new WSTFileItem3
            {
                ItemID = (int)reader["ItemID"],
                FileID = (int)reader["FileID"],
                VersionNumber = (int)reader["VersionNumber"],
                Username = Str(reader, "Username"),
                TranslationLevel = Str(reader, "TranslationLevel"),
                Complete = (bool)reader["Complete"],
                PendingNotified = (bool)reader["PendingNotified"],
                OverdueNotified = (bool)reader["OverdueNotified"],
                ItemDeadline = Date(reader, "ItemDeadline"),
                Progress = (int)reader["Progress"]
            };
        }

        private static WSTUser3 ReadUser(SqlDataReader reader)
        {
            // String columns go through Str, so NULL names, email and config read as "".
            return new WSTUser3
            {
                ID = (int)reader["ID"],
                FirstName = Str(reader, "FirstName"),
                LastName = Str(reader, "LastName"),
                Email = Str(reader, "Email"),
                UserConfig = Str(reader, "UserConfig")
            };
        }

        private static string Str(SqlDataReader reader, string column)
        {
            // Any other value goes through ToString, so a non-string column also yields text.
            return reader[column] == DBNull.Value ? "" : reader[column].ToString();
        }

        private static DateTime Date(SqlDataReader reader, string column)
        {
            // A non-NULL value must be a DateTime, or the cast throws.
            return reader[column] == DBNull.Value ? DateTime.MinValue : (DateTime)reader[column];
        }

        private static SqlParameter DateParam(string name, DateTime value)
        {
            // The object cast gives both branches one type, so DBNull can stand for MinValue.
            // Together with Date, this makes MinValue and NULL round-trip.
            return new SqlParameter(name, value == DateTime.MinValue ? (object)DBNull.Value : value);
        }

        private static SqlParameter[] CountParams(WSTFile3 file)
        {
            // Builds new parameter objects on every call, so each command gets its own set.
            return new[]
            {
                new SqlParameter("@wordcount", file.WordCount), new SqlParameter("@charactercount", file.CharacterCount),
                new SqlParameter("@repetitions", file.Repetitions), new SqlParameter("@tm100", file.Tm100),
                new SqlParameter("@tm95", file.Tm95), new SqlParameter("@tm85", file.Tm85),
                new SqlParameter("@tm75", file.Tm75), new SqlParameter("@tm50", file.Tm50),
                new SqlParameter("@fileid", file.FileID)
            };
        }

        #endregion

        #region DBUtilities

        private static SqlConnection FluencyDBCon()
        {
            Fluency.ServerConfig settings = DAL.Current.ServerSettings;
            // Uses SQL Server login with the configured user and password and a 20-second
            // connection timeout; the connection is returned unopened.
            return new SqlConnection("server=" + settings._serverInstance + ";Trusted_Connection=False;database=" + settings._fluencyDBName + ";User Id=" + settings._username + ";Password=" + settings._password + ";connection timeout=20");
        }

        /// <summary>
        /// Returns the affected row count. The connection and command are disposed on return or on
        /// an exception.
        /// </summary>
        private static int Execute(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                cmd.Parameters.AddRange(parameters);
                con.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Collects all rows before the connection closes, so the delegate may only read the
        /// current row. A query with no rows returns an empty list.
        /// </summary>
        private static List<T> Read<T>(string sql, Func<SqlDataReader, T> read, params SqlParameter[] parameters)
        {
            List<T> list = new List<T>();
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                cmd.Parameters.AddRange(parameters);
                con.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(read(reader));
                }
            }
            return list;
        }

        #endregion
    }
}
