/*
 * Tests the server's background processors against the shared server fixture, which provides SQL
 * access, the data layer, a mail drop folder and the config file path. Each test seeds rows
 * through the Insert helper and then runs one processor: the email queue, the import queue,
 * bidding, maintenance, reminders or progress recording. It then checks the resulting rows and the
 * mail files that were written. The tests share the fixture's database and settings, so any
 * setting a test changes is put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Fluency.Enterprise;
using FluencyFlow.Core;
using FluencyServer;
using ICSharpCode.SharpZipLib.Zip;
using WelneDex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// In xUnit, tests in the same collection are not run in parallel and receive the same
    /// ServerFixture instance through the constructor.
    /// </summary>
    [Collection("Server")]
    public class FlowTests
    {
        private readonly ServerFixture _f;

        public FlowTests(ServerFixture fixture)
        {
            _f = fixture;
        }

        private int Insert(string table, string id, params object[] namesAndValues)
        {
            string[] names = namesAndValues.Where((v, i) => i % 2 == 0).Cast<string>().ToArray();
            _f.Sql("INSERT INTO " + table + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")",
                namesAndValues.Where((v, i) => i % 2 == 1).ToArray());
            return Convert.ToInt32(_f.Scalar("SELECT MAX(" + id + ") FROM " + table));
        }

        private object Value(string sql, params object[] values) => _f.Scalar(sql, values);

        private int Count(string sql, params object[] values) => Convert.ToInt32(_f.Scalar(sql, values));

        /// <summary>
        /// Counts the mail files in the drop folder's "new" subfolder whose text contains the
        /// address, so one file that names the address twice counts once. If the folder has not
        /// been created yet, the result is 0.
        /// </summary>
        private int Mails(string address)
        {
            string dir = Path.Combine(_f.MailDir, "new");
            return Directory.Exists(dir) ? Directory.GetFiles(dir).Count(f => File.ReadAllText(f).Contains(address)) : 0;
        }

        /// <summary>
        /// Builds the smallest docx the tests need: a zip holding only word/document.xml with one
        /// paragraph and one run. The text is pasted in unescaped, so it must not contain XML
        /// special characters.
        /// </summary>
        private static byte[] Docx(string text)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipOutputStream zip = new ZipOutputStream(stream))
                {
                    zip.PutNextEntry(new ZipEntry("word/document.xml"));
                    byte[] data = Encoding.UTF8.GetBytes("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>" + text + "</w:t></w:r></w:p></w:body></w:document>");
                    zip.Write(data, 0, data.Length);
                }
                // The zip stream is closed first so its central directory is written out. ToArray
                // still works on the MemoryStream after the zip stream has closed it.
                return stream.ToArray();
            }
        }

        [Fact]
        public void ProcessEmailQueue_SendsAndDeletes_DropsMailWithoutRecipients_WaitsWithoutSmtp()
        {
            // One queued mail has a recipient and one has none. Both are serialized the way the
            // processor reads them back.
            int sent = Insert("FlowEmailQueue", "ID", "EmailContent", Utilities.Serialize(new EmailParameters { ToList = { "queue11@flow.test" }, Subject = "Queued", Body = "Hello" }), "SubmitDate", DateTime.UtcNow);
            int unsent = Insert("FlowEmailQueue", "ID", "EmailContent", Utilities.Serialize(new EmailParameters { Subject = "Nobody", Body = "Hello" }), "SubmitDate", DateTime.UtcNow);
            FlowEmailProcessor processor = new FlowEmailProcessor(_f.Dal);
            string server = _f.Dal.ServerSettings._smtpServer;
            // Blanking the SMTP server makes the processor wait. The finally block restores the
            // server because every test in the collection shares these settings.
            _f.Dal.ServerSettings._smtpServer = "";
            try
            {
                processor.ProcessEmailQueue();
            }
            finally
            {
                _f.Dal.ServerSettings._smtpServer = server;
            }
            // With no server set, both rows stay queued, even the one that has no recipients.
            Assert.Equal(2, Count("SELECT COUNT(*) FROM FlowEmailQueue WHERE ID IN (@p0, @p1)", sent, unsent));

            // On the second pass, the mail with a recipient is delivered and its row deleted, and
            // the mail without recipients is deleted without being sent. That leaves exactly one
            // mail file for the address.
            processor.ProcessEmailQueue();
            Assert.Equal(0, Count("SELECT COUNT(*) FROM FlowEmailQueue WHERE ID IN (@p0, @p1)", sent, unsent));
            Assert.Equal(1, Mails("queue11@flow.test"));
        }

        [Fact]
        public void ProcessImportQueue_SavesTUsAndTerms_KeepsItemWithoutID()
        {
            TransferObject transfer = new TransferObject
            {
                TmList = new List<TM> { new TM { TableName = "EngFra", SrcLang = "ENG", TarLang = "FRA", Source = "The import queue carries this unit.", Target = "La file d'import porte cette unité.", Security = 1 } },
                TermList = new List<Term> { new Term { tErm = "queueterm", Gloss = "termefile", Tablename = "EngFra", Username = "flow", Security = 1 } }
            };
            FlowImportProcessor processor = new FlowImportProcessor(_f.Dal);

            // A queue row whose ID is 0 is skipped. The row stays queued and its term is not
            // saved.
            _f.Sql("INSERT INTO FlowImportQueue (ID, TransferContent, SubmitDate) VALUES (0, @p0, @p1)", Utilities.Serialize(transfer), DateTime.UtcNow);
            processor.ProcessImportQueue();
            Assert.Equal(1, Count("SELECT COUNT(*) FROM FlowImportQueue WHERE ID = 0"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM EngFra WHERE Term = 'queueterm'"));
            // This row is removed by hand so that the second pass handles only the newly inserted
            // row.
            _f.Sql("DELETE FROM FlowImportQueue WHERE ID = 0");

            int id = Insert("FlowImportQueue", "ID", "TransferContent", Utilities.Serialize(transfer), "SubmitDate", DateTime.UtcNow);
            processor.ProcessImportQueue();
            Assert.Equal(0, Count("SELECT COUNT(*) FROM FlowImportQueue WHERE ID = @p0", id));
            // TM units are stored in the table named TableName plus "TM", while terms go into the
            // table named TableName itself. The doubled apostrophe is SQL escaping.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM EngFraTM WHERE Source = 'The import queue carries this unit.' AND Target = 'La file d''import porte cette unité.'"));
            Assert.Equal("termefile", Value("SELECT Gloss FROM EngFra WHERE Term = 'queueterm'"));
        }

        [Fact]
        public void ProcessFlowBidding_CountsWordsRepetitionsAndMatches()
        {
            // Seeds two TM units. The txt file repeats the first one exactly, and the docx repeats
            // the second one but ends with '.' where the TM has '!'.
            _f.Processor().SaveTUs(new TransferObject
            {
                TmList = new List<TM>
                {
                    new TM { TableName = "EngFra", SrcLang = "ENG", TarLang = "FRA", Source = "The quick brown fox jumps over the lazy dog near the river bank.", Target = "Le renard brun saute par-dessus le chien paresseux.", Security = 1 },
                    new TM { TableName = "EngFra", SrcLang = "ENG", TarLang = "FRA", Source = "Another fresh sentence appears only inside the document!", Target = "Une autre phrase apparaît dans le document.", Security = 1 }
                }
            });
            const string repeated = "Flow bidding checks the first sentence here.";
            string txt = repeated + " The quick brown fox jumps over the lazy dog near the river bank. Every unique line counts only once in this file.";
            int project = Insert("WSTProjects", "ProjectID", "ProjectName", "Bidding11", "ProgressState", (int)ProjectState.Analyzing, "ProcessTMRepetitions", true, "UploadDate", DateTime.UtcNow);
            int txtFile = Insert("WSTFiles", "FileID", "ProjectID", project, "Filename", "a.txt", "SrcLang", "ENG", "TarLang", "FRA", "OriginalFile", Encoding.UTF8.GetBytes(txt));
            // The docx starts with the same sentence as the txt file. This checks how a sentence
            // already seen in an earlier file of the same project is counted.
            int docxFile = Insert("WSTFiles", "FileID", "ProjectID", project, "Filename", "b.docx", "SrcLang", "ENG", "TarLang", "FRA", "OriginalFile", Docx(repeated + " Another fresh sentence appears only inside the document."));
            int item = Insert("WSTFileItems", "ItemID", "FileID", txtFile, "Username", "vendor11", "TranslationLevel", "translation");

            new FlowProjectProcessor(_f.Dal).ProcessFlowBidding();

            Func<string, int, int> file = (column, id) => Convert.ToInt32(Value("SELECT " + column + " FROM WSTFiles WHERE FileID = @p0", id));
            // 29 words, raised by 2%.
            Assert.Equal(30, file("WordCount", txtFile));
            // Convert.ToInt32 rounds to the nearest integer, with exact halves going to the even
            // value.
            Assert.Equal(Convert.ToInt32(txt.Length * 1.02), file("CharacterCount", txtFile));
            // The fox sentence is 13 words and matches the TM exactly, giving Tm100 = 13 for the
            // txt file.
            Assert.Equal(new[] { 13, 0, 0 }, new[] { file("Tm100", txtFile), file("Tm95", txtFile), file("Repetitions", txtFile) });
            // The docx's first sentence (7 words) was already seen in the txt file and is counted
            // under Tm100, not Repetitions. The second sentence (8 words) differs from its TM unit
            // only in the final punctuation, so it counts as Tm95.
            Assert.Equal(new[] { 7, 8, 0 }, new[] { file("Tm100", docxFile), file("Tm95", docxFile), file("Repetitions", docxFile) });
            // The vendor's item on the txt file receives that file's Tm100 count.
            Assert.Equal(13, Count("SELECT Tm100 FROM WSTFileItems WHERE ItemID = @p0", item));
            WSTProject3 result = FluencyFlow.DAL.DALOps.WSTProjectGetForID(project, false, false);
            // After bidding, the project moves from Analyzing to DataEntry and its
            // ProcessTMRepetitions flag is cleared. Its word count is the sum of its two files'
            // counts.
            Assert.Equal(ProjectState.DataEntry, result.ProgressState);
            Assert.False(result.ProcessTMRepetitions);
            Assert.Equal(2, result.FileCount);
            Assert.Equal(file("WordCount", txtFile) + file("WordCount", docxFile), result.WordCount);
        }

        [Fact]
        public void ProcessFlowProjectMaintenance_PurgesTempAndArchivesOldProjects()
        {
            // The temp project has one file and one item, all of which must be purged together.
            int temp = Insert("WSTProjects", "ProjectID", "ProjectName", "Temp11", "ProgressState", (int)ProjectState.DataEntry, "IsTemp", true, "UploadDate", DateTime.UtcNow);
            int tempFile = Insert("WSTFiles", "FileID", "ProjectID", temp, "Filename", "t.txt");
            Insert("WSTFileItems", "ItemID", "FileID", tempFile);
            // One project is two years old and one is 30 days old. The archive cutoff must lie
            // between those ages.
            int old = Insert("WSTProjects", "ProjectID", "ProjectName", "Old11", "ProgressState", (int)ProjectState.DataEntry, "UploadDate", DateTime.UtcNow.AddYears(-2));
            int recent = Insert("WSTProjects", "ProjectID", "ProjectName", "Recent11", "ProgressState", (int)ProjectState.DataEntry, "UploadDate", DateTime.UtcNow.AddDays(-30));

            new FlowProjectProcessor(_f.Dal).ProcessFlowProjectMaintenance();

            Assert.Equal(0, Count("SELECT COUNT(*) FROM WSTProjects WHERE ProjectID = @p0", temp));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM WSTFiles WHERE ProjectID = @p0", temp));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM WSTFileItems WHERE FileID = @p0", tempFile));
            Assert.Equal(true, Value("SELECT IsArchived FROM WSTProjects WHERE ProjectID = @p0", old));
            Assert.Equal(false, Value("SELECT IsArchived FROM WSTProjects WHERE ProjectID = @p0", recent));
        }

        [Fact]
        public void ProcessReminders_SendOnTheDueDayOnly_AndSetTheirFlags()
        {
            DateTime today = DateTime.UtcNow.Date;
            // Names containing "pm" get the PM role and the rest get Vendor. The "late" users are
            // the recipients of cases set one day off their due date, so they must receive
            // nothing.
            foreach (string user in new[] { "bidpm11", "deadlinepm11", "pm11late", "vendor11", "vendor11late" })
                Insert("WSTUsers", "ID", "Username", user, "FirstName", user, "Email", user + "@flow.test", "Role", user.Contains("pm") ? "PM" : "Vendor");
            Insert("ClientUsers", "ID", "Username", "client11", "ClientId", 11, "FirstName", "Client", "Email", "client11@flow.test");
            Insert("ClientUsers", "ID", "Username", "client11late", "ClientId", 12, "FirstName", "Late", "Email", "client11late@flow.test");

            Func<string, object[], int> project = (pm, values) => Insert("WSTProjects", "ProjectID", new object[] { "ProjectName", "Reminder11", "PmUsernames", pm }.Concat(values).ToArray());
            // A Submitted project uploaded yesterday is due an initial-bid reminder. bidLate is
            // uploaded today and is not due yet.
            int bid = project("bidpm11", new object[] { "ProgressState", (int)ProjectState.Submitted, "UploadDate", today.AddDays(-1) });
            // Approved by the client yesterday, this project is due a final-bid reminder. bidpm11
            // therefore expects two mails.
            int finalBid = project("bidpm11", new object[] { "ProgressState", (int)ProjectState.Approved, "UploadDate", today, "ClientApprovedDate", today.AddDays(-1) });
            int bidLate = project("pm11late", new object[] { "ProgressState", (int)ProjectState.Submitted, "UploadDate", today });
            // A deadline 3 days away falls in the 72-hour window. deadlineLate, at 4 days, does
            // not.
            int deadline = project("deadlinepm11", new object[] { "ProgressState", (int)ProjectState.Accepted, "UploadDate", today, "ProjectDeadline", today.AddDays(3) });
            int deadlineLate = project("pm11late", new object[] { "ProgressState", (int)ProjectState.Accepted, "UploadDate", today, "ProjectDeadline", today.AddDays(4) });
            // An empty PmUsernames value keeps the vendor and invoice projects from mailing any
            // PM.
            int vendorProject = project("", new object[] { "ProgressState", (int)ProjectState.Accepted, "UploadDate", today, "ProjectDeadline", today.AddDays(30) });
            int vendorFile = Insert("WSTFiles", "FileID", "ProjectID", vendorProject, "Filename", "v.txt", "TranslationLevelAssign", "translation");
            // The item deadline is 2 days away, which matches NotifyVendorDays = 2. The late item
            // is 3 days away and is not notified.
            int vendorItem = Insert("WSTFileItems", "ItemID", "FileID", vendorFile, "Username", "vendor11", "TranslationLevel", "translation", "ItemDeadline", today.AddDays(2));
            int vendorItemLate = Insert("WSTFileItems", "ItemID", "FileID", Insert("WSTFiles", "FileID", "ProjectID", vendorProject, "Filename", "w.txt", "TranslationLevelAssign", "translation"),
                "Username", "vendor11late", "TranslationLevel", "translation", "ItemDeadline", today.AddDays(3));
            // No invoice date maps to today when last month is shorter (e.g. on 31 March); the invoice case is checked on the other days.
            bool invoiceDue = today.AddMonths(-1).AddMonths(1) == today;
            // The invoice is dated one month back, making it past due today. For example, on 31
            // March the invoice date becomes 28 or 29 February, which maps forward to 28 or 29
            // March, so the reminder does not fire today.
            int invoice = project("", new object[] { "ProgressState", (int)ProjectState.Invoiced, "UploadDate", today, "ClientUserUsername", "client11", "InvoiceDate", today.AddMonths(-1) });
            int invoiceLate = project("", new object[] { "ProgressState", (int)ProjectState.Invoiced, "UploadDate", today, "ClientUserUsername", "client11late", "InvoiceDate", today.AddMonths(-1).AddDays(1) });

            // The settings file is written next to the config file for the processor to read. It
            // is deleted in the finally block so later tests run without it.
            string settingsFile = Path.Combine(Path.GetDirectoryName(_f.ConfigFile), "NotificationSettings.xml");
            using (StreamWriter writer = new StreamWriter(settingsFile))
                new XmlSerializer(typeof(NotificationSettings)).Serialize(writer, new NotificationSettings { RemindInitialBid = true, RemindFinalBid = true, NotifyPMSeventyTwo = true, NotifyVendorDays = 2, SendInvoicePastDueReminders = true });
            try
            {
                new FlowReminderProcessor(_f.Dal).ProcessReminders();
            }
            finally
            {
                File.Delete(settingsFile);
            }

            Func<string, int, object> flag = (column, id) => Value("SELECT " + column + " FROM WSTProjects WHERE ProjectID = @p0", id);
            Assert.Equal(new object[] { true, true, false }, new[] { flag("RemindedPendingBid", bid), flag("RemindedFinalBid", finalBid), flag("RemindedPendingBid", bidLate) });
            Assert.Equal(new object[] { true, false }, new[] { flag("SeventyTwoReminderSent", deadline), flag("SeventyTwoReminderSent", deadlineLate) });
            Assert.Equal(new object[] { true, false }, new[] { vendorItem, vendorItemLate }.Select(i => Value("SELECT PendingNotified FROM WSTFileItems WHERE ItemID = @p0", i)).ToArray());
            Assert.Equal(new object[] { invoiceDue, false }, new[] { flag("InvoiceReminderSent", invoice), flag("InvoiceReminderSent", invoiceLate) });
            Assert.Equal(new[] { 2, 1, 1, invoiceDue ? 1 : 0 }, new[] { Mails("bidpm11@flow.test"), Mails("deadlinepm11@flow.test"), Mails("vendor11@flow.test"), Mails("client11@flow.test") });
            Assert.Equal(new[] { 0, 0, 0 }, new[] { Mails("pm11late@flow.test"), Mails("vendor11late@flow.test"), Mails("client11late@flow.test") });
        }

        [Fact]
        public void RecordFlowProgress_SavesPositiveProgressOnly()
        {
            // FileID -1 gives an item with no file, which is enough for recording progress.
            int item = Insert("WSTFileItems", "ItemID", "FileID", -1);
            OperationProcessor processor = _f.Processor();
            processor.RecordFlowProgress(item, 40);
            // A progress of 0 is ignored, so the stored value stays at 40.
            processor.RecordFlowProgress(item, 0);
            Assert.Equal(40, Count("SELECT Progress FROM WSTFileItems WHERE ItemID = @p0", item));
        }
    }
}
