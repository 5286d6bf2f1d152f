/*
 * Drives OperationProcessor against the fixture's running database and SMTP server. Each test
 * seeds rows through the fixture's SQL helpers, calls one or more operations, and checks the
 * response codes and the resulting table contents. The constructor runs before every test: it
 * empties the tables the tests write, puts back the full audit level and SMTP port that some tests
 * change on the shared DAL settings, and builds a fresh processor with new dynamic settings.
 * Helpers build authenticated requests, insert users with encrypted passwords and TM rows with
 * normalised text columns, and poll for work the server finishes in the background.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Fluency;
using Fluency.Enterprise;
using FluencyServer;
using FluencyServerCore.JavaProxy;
using WelneDex;
using Xunit;

namespace Tests {
    [Collection("Server")]
    public class ServerTests {
        private const string Palace = "the ancient stone palace stands on the hill";
        private readonly ServerFixture _f;
        private readonly OperationProcessor _p;

        public ServerTests(ServerFixture fixture) {
            _f = fixture;
            // Table names come from a fixed list, so concatenating them into the statement is
            // harmless. WSTUsers is not in the list, and the config test clears it itself.
            foreach (string table in new[] { "AraEngTM", "CusCusTM", "AraEng", "BlackList", "WhiteList", "Rules", "Users", "ControlLogs", "SecurityAudit" })
                _f.Sql("DELETE FROM " + table);
            // The audit and mail tests change these shared settings, so every test starts from the
            // fixture's values.
            _f.Dal.ServerSettings._auditLevel = ServerConfig.AuditLevel.Full;
            _f.Dal.ServerSettings._smtpPort = _f.Config._smtpPort;
            _p = _f.Processor();
            // A new DynamicServerSettings replaces whatever RequireApproval or filter options an
            // earlier test switched on.
            _p.SetDynamicSettings(new DynamicServerSettings());
        }

        private static TransferObject Req(string login = "anna", string password = "secret", int level = 2) {
            // Level 2 is the default client level. The MAC address is what the audit test later
            // finds in SecurityAudit.
            return new TransferObject { Security = new QuerySecurity { Login = login, Password = password, MacAddress = "00-11-22" }, ClientSecurityLevel = level };
        }

        private void AddUser(string name, string password, int level, bool active) {
            // Stores the password as Fluencyx32.Encrypt returns it, the form Authorize must accept
            // for the plain password.
            _f.Sql("INSERT INTO Users (Username, Password, SecurityLevel, Active) VALUES (@p0, @p1, @p2, @p3)", name, Fluencyx32.Encrypt(password), level, active);
        }

        private int Id(string sql, params object[] values) {
            return Convert.ToInt32(_f.Scalar(sql, values));
        }

        private int Row(string table, string source, string target, bool approved = false, string user = "anna", string client = "", string domain = "", string srcLang = "ARA", string tarLang = "ENG") {
            // Fills SourceStr and TargetStr with DBTextNormalizer output and fixes Project P1 and
            // locales EG/US. It then takes the table's highest ID as the new row's ID, which holds
            // because rows are inserted one at a time.
            _f.Sql("INSERT INTO " + table + " (Source, Target, SourceStr, TargetStr, SrcLang, TarLang, Username, Client, Domain, Project, SrcLocale, TarLocale, Approved) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, 'P1', 'EG', 'US', @p9)",
                source, target, Utilities.DBTextNormalizer(source, true), Utilities.DBTextNormalizer(target, true), srcLang, tarLang, user, client, domain, approved);
            return Id("SELECT MAX(ID) FROM " + table);
        }

        private TransferObject TmRequest(string dict, string text, string login = "anna") {
            TransferObject t = Req(login);
            // Asks for up to 10 results with their properties, a 70 percent AutoPopPercent and no
            // filters.
            t.TmQuery = new TMQuery { Dict = dict, SourceText = text, QueryFilters = new TMFilters(), ResultLimit = 10, GetProperties = true, AutoPopPercent = 70 };
            return t;
        }

        private bool Save(params TM[] units) {
            return _p.SaveTUs(new TransferObject { TmList = units.ToList() });
        }

        private static TM Tu(string pair, string source, string target, string domain = "") {
            return new TM { TableName = pair, Source = source, Target = target, SrcLang = "ar", TarLang = "en", Username = "anna", Domain = domain, SrcLocale = "EG", TarLocale = "US" };
        }

        private static void Wait(Func<bool> condition) {
            // Polls up to 100 times, 100 ms apart (about ten seconds), and returns quietly when
            // time runs out. The assertion that follows reports the failure.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        #region Security and licence
        [Fact]
        public void Authorize_ChecksPasswordLevelAndActive() {
            AddUser("anna", "secret", 2, true);
            AddUser("otto", "secret", 3, false);
            AddUser("zero", "secret", 0, true);
            // The password is padded with spaces, and the test expects it to authorize anyway.
            TransferObject good = Req("anna", " secret ");
            Assert.Equal(ResponseCode.Success, _p.Authorize(good));
            // After success the request carries the user's stored level, here 2.
            Assert.Equal(2, good.ClientSecurityLevel);
            Assert.Equal(ResponseCode.Fail, _p.Authorize(Req("anna", "wrong")));
            Assert.Equal(ResponseCode.NotActive, _p.Authorize(Req("otto")));
            // An active user with level 0 is refused like an unknown one, and an inactive user
            // gets NotActive instead.
            Assert.Equal(ResponseCode.Fail, _p.Authorize(Req("zero")));
            Assert.Equal(ResponseCode.Fail, _p.Authorize(Req("nobody")));
        }

        [Fact]
        public void Register_UnlicensedServerGivesNoSeat() {
            // Neither a plain nor a self-registration gets a seat, and no login is logged. One
            // recent login by another machine then makes the answer Full.
            Assert.Equal(ResponseCode.Denied, _p.Register(new QuerySecurity { MacAddress = "m1" }));
            Assert.Equal(ResponseCode.Full, _p.Register(new QuerySecurity { MacAddress = "m1", SelfRegister = true }));
            Assert.Equal(0, Id("SELECT COUNT(*) FROM ControlLogs"));
            _f.Sql("INSERT INTO ControlLogs (MACAddress, [DateTime], SelfReg) VALUES ('m2', @p0, 0)", DateTime.Now);
            Assert.Equal(ResponseCode.Full, _p.Register(new QuerySecurity { MacAddress = "m2" }));
        }

        [Fact]
        public void GetUsageStats_ReportsSeatsAsWellFormedXml() {
            _f.Sql("INSERT INTO ControlLogs (MACAddress, [DateTime], SelfReg) VALUES ('m1', @p0, 0)", DateTime.Now);
            _f.Sql("INSERT INTO ControlLogs (MACAddress, [DateTime], SelfReg) VALUES ('m2', @p0, 1)", DateTime.Now);
            _f.Sql("INSERT INTO ControlLogs (MACAddress, [DateTime], SelfReg) VALUES ('m3', @p0, 0)", DateTime.Now.AddMinutes(-10));
            // The result is a run of sibling elements, so it is wrapped in a root for XElement to
            // parse. The SelfReg 0 rows m1 and m3 give curseats 2, so a login ten minutes old
            // still counts as current. The SelfReg 1 row m2 gives curfloating 1.
            XElement stats = XElement.Parse("<stats>" + _p.GetUsageStats(Req()).Result + "</stats>");
            Assert.Equal("0", stats.Element("seats").Value);
            Assert.Equal("2", stats.Element("curseats").Value);
            Assert.Equal("0", stats.Element("floating").Value);
            Assert.Equal("1", stats.Element("curfloating").Value);
            Assert.Equal(_f.Config._serverInstance, stats.Element("dbip").Value);
        }

        [Fact]
        public void ClearControlLogs_DeletesLoginsOlderThanAnHour() {
            // Rows two hours and thirty minutes old fall on either side of the one-hour cutoff.
            _f.Sql("INSERT INTO ControlLogs (MACAddress, [DateTime], SelfReg) VALUES ('old', @p0, 0)", DateTime.Now.AddHours(-2));
            _f.Sql("INSERT INTO ControlLogs (MACAddress, [DateTime], SelfReg) VALUES ('new', @p0, 0)", DateTime.Now.AddMinutes(-30));
            _p.ClearControlLogs();
            Assert.Equal("new", _f.Scalar("SELECT MACAddress FROM ControlLogs"));
            Assert.Equal(1, Id("SELECT COUNT(*) FROM ControlLogs"));
        }

        [Fact]
        public void LogSecurityAudit_StoresContentsOnlyInFullAndTurnsOffOnError() {
            TransferObject t = Req();
            t.RequestType = QueryType.VendorInternalNotifyOverdue;
            // Full and Basic each write an audit row with operation 2 and item -1, but only Full
            // keeps the contents. Off writes nothing, so exactly two rows match.
            _p.LogSecurityAudit(t, "full text");
            _f.Dal.ServerSettings._auditLevel = ServerConfig.AuditLevel.Basic;
            _p.LogSecurityAudit(t, "hidden");
            _f.Dal.ServerSettings._auditLevel = ServerConfig.AuditLevel.Off;
            _p.LogSecurityAudit(t, "none");
            Assert.Equal(2, Id("SELECT COUNT(*) FROM SecurityAudit WHERE Username = 'anna' AND MacAddress = '00-11-22' AND Operation = 2 AND ItemID = -1"));
            Assert.Equal("full text", _f.Scalar("SELECT Contents FROM SecurityAudit WHERE Contents <> ''"));

            _f.Dal.ServerSettings._auditLevel = ServerConfig.AuditLevel.Full;
            // A null login makes the write fail. The processor then switches auditing Off on the
            // shared settings and logs the error, which is why the constructor puts the level
            // back.
            _p.LogSecurityAudit(new TransferObject { Security = new QuerySecurity { Login = null } }, "x");
            Assert.Equal(ServerConfig.AuditLevel.Off, _f.Dal.ServerSettings._auditLevel);
            Assert.Contains("Error writing to security log", _f.ErrorLog);
        }
        #endregion

        #region TM
        [Fact]
        public void SaveTUs_InsertsThenUpdatesTheSameText() {
            // Saving the same source twice updates the row instead of adding one: a single
            // unapproved row holds the later target. The "ar" code from Tu is stored as "ARA".
            Assert.True(Save(Tu("AraEng", Palace, "first")));
            Assert.True(Save(Tu("AraEng", Palace, "second")));
            Assert.Equal(1, Id("SELECT COUNT(*) FROM AraEngTM"));
            Assert.Equal("second", _f.Scalar("SELECT Target FROM AraEngTM"));
            Assert.Equal(Palace, _f.Scalar("SELECT SourceStr FROM AraEngTM"));
            Assert.Equal(false, _f.Scalar("SELECT Approved FROM AraEngTM"));
            Assert.Equal("ARA", _f.Scalar("SELECT SrcLang FROM AraEngTM"));
        }

        [Fact]
        public void SaveTUs_SkipsAnApprovedDuplicateOfTheSameDomain() {
            _p.SetDynamicSettings(new DynamicServerSettings { RequireApproval = true });
            // With approval required, an approved legal-domain row keeps its target when the same
            // source is saved again in legal. Under medical the same source becomes a second row.
            int id = Row("AraEngTM", Palace, "approved", true, domain: "legal");
            Assert.True(Save(Tu("AraEng", Palace, "changed", "legal")));
            Assert.Equal("approved", _f.Scalar("SELECT Target FROM AraEngTM WHERE ID = @p0", id));
            Assert.True(Save(Tu("AraEng", Palace, "medical text", "medical")));
            Assert.Equal(2, Id("SELECT COUNT(*) FROM AraEngTM"));
        }

        [Fact]
        public void SaveTUs_StoresAnInvertedPairTheServerWayRound() {
            // A unit for EngAra lands in AraEngTM with source and target, languages and locales
            // all swapped.
            Assert.True(Save(new TM { TableName = "EngAra", Source = "good morning", Target = "sabah alkhayr", SrcLang = "ENG", TarLang = "ARA", SrcLocale = "US", TarLocale = "EG" }));
            Assert.Equal("sabah alkhayr", _f.Scalar("SELECT Source FROM AraEngTM"));
            Assert.Equal("good morning", _f.Scalar("SELECT Target FROM AraEngTM"));
            Assert.Equal("ARA", _f.Scalar("SELECT SrcLang FROM AraEngTM"));
            Assert.Equal("EG", _f.Scalar("SELECT SrcLocale FROM AraEngTM"));
        }

        [Fact]
        public void ImportTM_SavesEachReadableLine() {
            TransferObject t = Req();
            // Lines are tab-separated: pair, source, target, then locales and client. "not a unit"
            // is skipped. The EngAra line is stored reversed, with "shukran" as source.
            t.Query = "AraEng\tmarhaban\thello\tEG\tUS\tAcme\nnot a unit\nEngAra\tthank you\tshukran";
            _p.ImportTM(t);
            Assert.Equal(2, Id("SELECT COUNT(*) FROM AraEngTM"));
            Assert.Equal("Acme", _f.Scalar("SELECT Client FROM AraEngTM WHERE Source = 'marhaban'"));
            Assert.Equal("thank you", _f.Scalar("SELECT Target FROM AraEngTM WHERE Source = 'shukran'"));
        }

        [Fact]
        public void SearchTMStandard_FindsExactAndFuzzyMatchesAboveTheirTier() {
            Row("AraEngTM", Palace, "exact");
            Row("AraEngTM", "the ancient stone palace was built long ago", "fuzzy");
            Row("AraEngTM", "the hill country was home to many farmers who grew wheat barley and olives and grapes", "far");
            // The exact row and the row sharing "the ancient stone palace" come back. The long
            // sentence, which shares little more than "the hill", falls below the fuzzy tier.
            TransferObject result = _p.SearchTMStandard(TmRequest("AraEng", Palace), false);
            Assert.Equal(ResponseCode.Success, result.Response);
            Assert.Equal(new[] { "exact", "fuzzy" }, result.TmList.Select(x => x.Target).OrderBy(x => x));
            TM exact = result.TmList.Single(x => x.Target == "exact");
            // Returned units carry the stored language code and the project.
            Assert.Equal("ARA", exact.SrcLang);
            Assert.Equal("P1", exact.Project);
        }

        [Fact]
        public void SearchTMStandard_RequireApprovalKeepsApprovedAndOwnUnits() {
            _p.SetDynamicSettings(new DynamicServerSettings { RequireApproval = true });
            // With approval required, bob's approved row and anna's own unapproved row come back;
            // bob's unapproved row does not.
            Row("AraEngTM", Palace, "approved", true, "bob");
            Row("AraEngTM", Palace + " today", "own", false, "anna");
            Row("AraEngTM", Palace + " again", "other", false, "bob");
            TransferObject result = _p.SearchTMStandard(TmRequest("AraEng", Palace), false);
            Assert.Equal(new[] { "approved", "own" }, result.TmList.Select(x => x.Target).OrderBy(x => x));
        }

        [Fact]
        public void SearchTMStandard_DeletesUnapprovedDuplicatesInTheBackground() {
            Row("AraEngTM", Palace, "older");
            Row("AraEngTM", Palace, "newer");
            // Two unapproved rows have the same source. The search returns one of them and deletes
            // the other on a background task, so the count is polled.
            TransferObject result = _p.SearchTMStandard(TmRequest("AraEng", Palace), false);
            Assert.Single(result.TmList);
            Wait(() => Id("SELECT COUNT(*) FROM AraEngTM") == 1);
            // The row left behind is the unit the search returned.
            Assert.Equal(result.TmList[0].Target, _f.Scalar("SELECT Target FROM AraEngTM"));
        }

        [Fact]
        public void SearchTMConcordance_MatchesWordPrefixesOnEitherSide() {
            Row("AraEngTM", Palace, "qasr qadim", client: "Acme");
            Row("AraEngTM", Palace + " again", "qasr akhar", client: "Other");
            Row("AraEngTM", "a new house", "bayt jadid");
            // "ancient sto" matches "ancient stone" by word prefix in both palace rows.
            Assert.Equal(2, _p.SearchTMConcordance(TmRequest("AraEng", "ancient sto")).TmList.Count);
            TransferObject filtered = TmRequest("AraEng", "ancient sto");
            // The client filter is a comma list compared without regard to case. The entry
            // containing a quote is accepted alongside "acme", and only Acme's row remains.
            filtered.TmQuery.QueryFilters.client = "o'neil, acme";
            Assert.Equal("qasr qadim", _p.SearchTMConcordance(filtered).TmList.Single().Target);
            TransferObject other = TmRequest("AraEng", "bayt");
            // With Query "true" the text is matched on the target side. The unit comes back
            // swapped, with "bayt jadid" as its Source.
            other.Query = "true";
            Assert.Equal("bayt jadid", _p.SearchTMConcordance(other).TmList.Single().Source);
        }

        [Fact]
        public void TranslateUsingTMs_FillsOnlyEmptyTargets() {
            Row("AraEngTM", Palace, "from memory");
            TransferObject t = TmRequest("AraEng", "");
            t.TmQuery.SrcLang = "ARA";
            t.TmQuery.TarLang = "ENG";
            t.TmList = new List<TM> { new TM { Source = Palace }, new TM { Source = "a new house", Target = "mine" } };
            // The unit with no target is filled from memory, along with its table name and
            // locales. The unit that already has "mine" keeps it.
            TransferObject result = _p.TranslateUsingTMs(t);
            Assert.Equal(ResponseCode.Success, result.Response);
            Assert.Equal("from memory", result.TmList[0].Target);
            Assert.Equal("AraEng", result.TmList[0].TableName);
            Assert.Equal("EG", result.TmList[0].SrcLocale);
            Assert.Equal("mine", result.TmList[1].Target);
        }

        [Fact]
        public void GetTU_ReadsAnInvertedPairTheOtherWay() {
            int id = Row("AraEngTM", "sabah alkhayr", "good morning");
            TransferObject t = Req();
            t.Query = id.ToString();
            t.TableName = "AraEng";
            // The same ID read through AraEng gives the row as stored. Read through EngAra, it
            // comes back swapped, with US as the source locale.
            Assert.Equal("sabah alkhayr", Utilities.Deserialize<TM>(_p.GetTU(t).Result).Source);
            t.TableName = "EngAra";
            TM inverted = Utilities.Deserialize<TM>(_p.GetTU(t).Result);
            Assert.Equal("good morning", inverted.Source);
            Assert.Equal("US", inverted.SrcLocale);
        }

        [Fact]
        public void DeleteTU_AndDeleteTUs_RemoveRowsById() {
            int first = Row("AraEngTM", "one", "wahid");
            int second = Row("AraEngTM", "two", "ithnan");
            TransferObject t = Req();
            t.Query = first.ToString();
            // DeleteTU finds the AraEngTM row by ID under the inverted EngAra name. The DeuFra
            // pair deletes from CusCusTM.
            t.TableName = "EngAra";
            Assert.Equal("true", _p.DeleteTU(t).Result);
            t.Query = Row("CusCusTM", "drei", "trois", srcLang: "DEU", tarLang: "FRA").ToString();
            t.TableName = "DeuFra";
            Assert.Equal("true", _p.DeleteTU(t).Result);
            Assert.Equal(0, Id("SELECT COUNT(*) FROM CusCusTM"));
            // A list of an existing ID and -1 succeeds. Deleting that same ID again, now gone,
            // returns false.
            Assert.True(_p.DeleteTUs(new TransferObject { TmList = new List<TM> { new TM { TableName = "AraEng", GlobalID = second }, new TM { TableName = "AraEng", GlobalID = -1 } } }));
            Assert.Equal(0, Id("SELECT COUNT(*) FROM AraEngTM"));
            Assert.False(_p.DeleteTUs(new TransferObject { TmList = new List<TM> { new TM { TableName = "AraEng", GlobalID = second } } }));
        }

        [Fact]
        public void GetTMTable_ReturnsADataTableOrAJavaList() {
            int id = Row("AraEngTM", Palace, "qasr", true);
            // The second approved row is raised to Security 2, above the level-1 request.
            _f.Sql("UPDATE AraEngTM SET Security = 2 WHERE ID = @p0", Row("AraEngTM", "the secret room", "sirr", true));
            TransferObject t = Req(level: 1);
            t.Query = "SELECT * FROM AraEngTM WHERE Approved = 1";
            // The same query comes back as a serialized DataTable when the flag is false and as a
            // TmListWrapper when it is true.
            DataTable table = Utilities.Deserialize<DataTable>(_p.GetTMTable(t, false).Result);
            Assert.Equal(Palace, table.Rows[0]["Source"]);
            TmEntry entry = Utilities.Deserialize<TmListWrapper>(_p.GetTMTable(t, true).Result).Items.Single();
            Assert.Equal(id, entry.ID);
            Assert.True(entry.Approved);
            Assert.Equal("qasr", entry.Target);
            Assert.Null(entry.Notes);
            // The secret row matches this WHERE clause but is still left out, so the security
            // limit applies on top of the caller's query.
            t.Query = "SELECT * FROM AraEngTM WHERE Source LIKE '%secret%' OR Approved = 1";
            Assert.Equal(id, Utilities.Deserialize<TmListWrapper>(_p.GetTMTable(t, true).Result).Items.Single().ID);
            t.Query = "SELECT * FROM Users";
            // A query on a table other than the TM table is refused with BadQuery.
            Assert.Equal(ResponseCode.BadQuery, _p.GetTMTable(t, false).Response);
        }

        [Fact]
        public void SearchTMForFlow_ScoresAnExactApprovedMatchAsOne() {
            Row("AraEngTM", "sabah alkhayr ya sadiqi", Palace, true);
            Row("CusCusTM", "guten morgen mein freund", "bonjour mon ami", true, srcLang: "DEU", tarLang: "FRA");
            // Asked from ENG to ARA, the flow search matches the stored ARA-to-ENG row on its
            // target and scores it 1. A DEU-FRA pair reaches CusCusTM, while DEU-ITA finds nothing
            // and scores 0.
            Assert.Equal(1, _p.SearchTMForFlow(Palace, "ENG", "ARA", "", 1));
            Assert.Equal(1, _p.SearchTMForFlow("guten morgen mein freund", "DEU", "FRA", "", 1));
            Assert.Equal(0, _p.SearchTMForFlow("guten morgen mein freund", "DEU", "ITA", "", 1));
        }

        [Fact]
        public void GetDocumentFilters_ListsTheLowercasedValues() {
            Row("AraEngTM", "one", "wahid", client: "Acme", domain: "Legal");
            TransferObject t = Req();
            t.TableName = "EngAra";
            // One row gives single lowercased values, and the locale list holds both its source
            // and its target locale.
            DocFilters tm = Utilities.Deserialize<DocFilters>(_p.GetDocumentFilters(t).Result);
            Assert.Equal(new[] { "acme" }, tm.client);
            Assert.Equal(new[] { "legal" }, tm.domain);
            Assert.Equal(new[] { "p1" }, tm.project);
            Assert.Equal(new[] { "eg", "us" }, tm.locale);
            _f.Sql("INSERT INTO BlackList (Source, Target, Client, Domain, Security) VALUES ('a', 'b', 'Acme', 'Legal', 1), ('c', 'd', 'acme', 'Tax', 2), ('e', 'f', 'Secret', 'Tax', 3)");
            t.TableName = "BlackList";
            // At level 2 the Security 3 row with client "Secret" is excluded, while "Acme" and
            // "acme" collapse into one value.
            DocFilters bw = Utilities.Deserialize<DocFilters>(_p.GetDocumentFilters(t).Result);
            Assert.Equal(new[] { "acme" }, bw.client);
            Assert.Equal(new[] { "legal", "tax" }, bw.domain.OrderBy(x => x));
        }
        #endregion

        #region Terms
        private static Term NewTerm(string term, string gloss) {
            // Terms for EngAra are stored in the AraEng table.
            return new Term { Tablename = "EngAra", tErm = term, Gloss = gloss, Username = "anna", Security = 2 };
        }

        [Fact]
        public void InsertTerms_FillsLanguagesFromThePair() {
            TransferObject t = Req();
            t.TermList = new List<Term> { NewTerm("palace", "qasr") };
            Assert.Equal("Success", _p.InsertTerms(t).Result);
            // The row keeps ENG as SrcLang and ARA as Tarlang, with no swap as there is for TM
            // units.
            Assert.Equal("ENG", _f.Scalar("SELECT SrcLang FROM AraEng WHERE Term = 'palace'"));
            Assert.Equal("ARA", _f.Scalar("SELECT Tarlang FROM AraEng WHERE Term = 'palace'"));
        }

        [Fact]
        public void ImportTerms_UpdatesAKnownTermAndInsertsANewOne() {
            TransferObject t = Req();
            t.TermList = new List<Term> { NewTerm("palace", "qasr") };
            _p.ImportTerms(t);
            Term again = NewTerm("palace", "qasr");
            again.Definition = "a royal house";
            t.TermList = new List<Term> { again, NewTerm("stone", "hajar") };
            // Import finds "palace" already present and updates its definition, then inserts
            // "stone", giving two rows.
            Assert.Equal("Success", _p.ImportTerms(t));
            Assert.Equal(2, Id("SELECT COUNT(*) FROM AraEng"));
            Assert.Equal("a royal house", _f.Scalar("SELECT Definition FROM AraEng WHERE Term = 'palace'"));
        }

        [Fact]
        public void UpdateTerms_AndDeleteTerms_WorkById() {
            _f.Sql("INSERT INTO AraEng (Term, Gloss, SrcLang, Tarlang) VALUES ('palace', 'qasr', 'ENG', 'ARA'), ('stone', 'hajar', 'ENG', 'ARA'), ('hill', 'tal', 'ENG', 'ARA')");
            int palace = Id("SELECT ID FROM AraEng WHERE Term = 'palace'");
            Term changed = NewTerm("palace", "qasr kabir");
            changed.GlobalID = palace;
            changed.Approved = true;
            TransferObject t = Req();
            t.TermList = new List<Term> { changed };
            Assert.Equal("Success", _p.UpdateTerms(t).Result);
            Assert.Equal("qasr kabir", _f.Scalar("SELECT Gloss FROM AraEng WHERE ID = @p0", palace));
            Assert.Equal(true, _f.Scalar("SELECT Approved FROM AraEng WHERE ID = @p0", palace));
            // Deleting through a term list needs only the table name and the ID. DeleteTerm takes
            // the language codes and the ID as text.
            t.TermList = new List<Term> { new Term { Tablename = "EngAra", GlobalID = palace } };
            Assert.Equal("Success", _p.DeleteTerms(t).Result);
            Assert.Equal("Success", _p.DeleteTerm("ARA", "ENG", Id("SELECT ID FROM AraEng WHERE Term = 'stone'").ToString()));
            Assert.Equal("hill", _f.Scalar("SELECT Term FROM AraEng"));
        }

        [Fact]
        public void GetTermTables_ApplySecurityAndApproval() {
            // palace is approved with security 1, stone is unapproved with security 1, and secret
            // is approved with security 2. The request is level 1.
            _f.Sql("INSERT INTO AraEng (Term, Gloss, SrcLang, Tarlang, Approved, Security) VALUES ('palace', 'qasr', 'ENG', 'ARA', 1, 1), ('stone', 'hajar', 'ENG', 'ARA', 0, 1), ('secret', 'sirr', 'ENG', 'ARA', 1, 2)");
            TransferObject t = Req(level: 1);
            t.Query = "SELECT * FROM AraEng WHERE Term LIKE '%'";
            // secret is above level 1, so two rows remain.
            Assert.Equal(2, Utilities.Deserialize<DataTable>(_p.GetTermTableSingle(t, false).Result).Rows.Count);
            t.Query = "SELECT * FROM AraEng WHERE Term LIKE '%'";
            List<TerminologyItem> items = Utilities.Deserialize<TerminologyListWrapper>(_p.GetTermTableSingle(t, true).Result).Items;
            Assert.Equal(new[] { "palace", "stone" }, items.Select(x => x.Term).OrderBy(x => x));
            Assert.Equal("ARA", items[0].Tarlang);

            // With approval required, unapproved stone is dropped as well, leaving palace. Naming
            // secret in the WHERE clause does not bring it back.
            _p.SetDynamicSettings(new DynamicServerSettings { RequireApproval = true });
            t.Query = "SELECT * FROM AraEng WHERE Term LIKE '%'";
            Assert.Equal("palace", Utilities.Deserialize<DataTable>(_p.GetTermTableAll(t, false).Result).Rows.Cast<DataRow>().Single()["Term"]);
            t.Query = "SELECT * FROM AraEng WHERE Term = 'secret' OR Term LIKE '%'";
            Assert.Equal("palace", Utilities.Deserialize<TerminologyListWrapper>(_p.GetTermTableAll(t, true).Result).Items.Single().Term);

            t.Query = "DELETE FROM AraEng";
            // A DELETE statement is refused with BadQuery and the text "Invalid query".
            TransferObject refused = _p.GetTermTableSingle(t, false);
            Assert.Equal(ResponseCode.BadQuery, refused.Response);
            Assert.Equal("Invalid query", refused.Result);
        }
        #endregion

        #region Black and white lists
        private static BlackWhiteTerm Bw(string table, string source, string target, string notes = null) {
            return new BlackWhiteTerm { Tablename = table, Source = source, Target = target, Notes = notes, SrcLang = "ENG", TarLang = "ARA", Security = 1 };
        }

        [Fact]
        public void InsertAndUpdateBWTerms_StoreTheTerms() {
            TransferObject t = Req();
            // " bad " is stored trimmed, since the lookup below finds it with Source = 'bad'.
            t.BwList = new List<BlackWhiteTerm> { Bw("BlackList", " bad ", "sayyi") };
            Assert.Equal("Success", _p.InsertBWTerms(t).Result);
            BlackWhiteTerm changed = Bw("BlackList", "worse", "aswa", "noted");
            changed.ID = Id("SELECT ID FROM BlackList WHERE Source = 'bad'");
            t.BwList = new List<BlackWhiteTerm> { changed };
            Assert.Equal("Success", _p.UpdateBWTerms(t).Result);
            Assert.Equal("noted", _f.Scalar("SELECT Notes FROM BlackList WHERE Source = 'worse'"));
            // A Client left unset is stored as an empty string.
            Assert.Equal("", _f.Scalar("SELECT Client FROM BlackList"));
        }

        [Fact]
        public void ImportBWTerms_UpdatesAKnownPairAndInsertsANewOne() {
            _f.Sql("INSERT INTO WhiteList (Source, Target, SrcLang, TarLang) VALUES ('good', 'jayyid', 'ENG', 'ARA')");
            TransferObject t = Req();
            // good/jayyid already exists, so the import updates its notes. fine/hasan is new,
            // giving two rows.
            t.BwList = new List<BlackWhiteTerm> { Bw("WhiteList", "good", "jayyid", "checked"), Bw("WhiteList", "fine", "hasan") };
            Assert.Equal("Success", _p.ImportBWTerms(t));
            Assert.Equal(2, Id("SELECT COUNT(*) FROM WhiteList"));
            Assert.Equal("checked", _f.Scalar("SELECT Notes FROM WhiteList WHERE Source = 'good'"));
        }

        [Fact]
        public void GetTermBlackWhiteListTable_AndDeletes() {
            _f.Sql("INSERT INTO BlackList (Source, Target, SrcLang, TarLang, Security) VALUES ('bad', 'sayyi', 'ENG', 'ARA', 2), ('ugly', 'qabih', 'ENG', 'ARA', 1), ('evil', 'sharr', 'ENG', 'ARA', 1)");
            TransferObject t = Req();
            t.Query = "SELECT * FROM BlackList ORDER BY ID";
            // Rows come back in ID order with their Security value. Result holds the same rows as
            // a serialized DataTable.
            TransferObject result = _p.GetTermBlackWhiteListTable(t);
            Assert.Equal(new[] { "bad", "ugly", "evil" }, result.BwList.Select(x => x.Source));
            Assert.Equal(2, result.BwList[0].Security);
            Assert.Equal(3, Utilities.Deserialize<DataTable>(result.Result).Rows.Count);
            // One row is deleted through the list and one by table and ID text, leaving "evil".
            t.BwList = new List<BlackWhiteTerm> { new BlackWhiteTerm { Tablename = "BlackList", ID = result.BwList[0].ID } };
            Assert.Equal("Success", _p.DeleteBWTerms(t).Result);
            Assert.Equal("Success", _p.DeleteBWTerm("BlackList", result.BwList[1].ID.ToString()));
            Assert.Equal("evil", _f.Scalar("SELECT Source FROM BlackList"));
        }
        #endregion

        #region Style rules
        [Fact]
        public void Rules_InsertUpdateSearchAndDelete() {
            TransferObject t = Req();
            // RuleContent is RTF. SearchContent holds the rule name and the plain text lowercased,
            // starting "dates write dates as iso".
            t.StyleRules = new List<StyleRule> { new StyleRule { RuleName = "Dates", RuleContent = @"{\rtf1\ansi Write dates as ISO, e.g. 2024-01-31.\par}", Category = "Style" } };
            Assert.Equal("Success", _p.InsertUpdate_Rules(t).Result);
            int id = Id("SELECT ID FROM Rules");
            Assert.Contains("dates write dates as iso", (string)_f.Scalar("SELECT SearchContent FROM Rules"));
            // Passing the existing ID updates the rule instead of inserting one, so the count
            // stays at one.
            t.StyleRules = new List<StyleRule> { new StyleRule { ID = id, RuleName = "Numbers", RuleContent = @"{\rtf1\ansi Spell out one to nine.\par}", Category = "Style" } };
            Assert.Equal("Success", _p.InsertUpdate_Rules(t).Result);
            Assert.Equal(1, Id("SELECT COUNT(*) FROM Rules"));

            TransferObject search = Req();
            search.Query = "Spell out";
            // For SearchRules, Query carries the text and Result carries the category. Another
            // category finds nothing.
            search.Result = "Style";
            Assert.Equal("Numbers", _p.SearchRules(search).StyleRules.Single().RuleName);
            search.Result = "Grammar";
            Assert.Empty(_p.SearchRules(search).StyleRules);

            TransferObject delete = Req();
            // Delete_Rule reads the rule ID from TmQuery.AutoPopPercent.
            delete.TmQuery = new TMQuery { AutoPopPercent = id };
            Assert.Equal("true", _p.Delete_Rule(delete).Result);
            Assert.Empty(_p.SearchRules(Req()).StyleRules);
        }
        #endregion

        #region Users and administration
        [Fact]
        public void GetAndSetAdminUsers_AddUpdateAndDelete() {
            AddUser("anna", "secret", 2, true);
            AddUser("otto", "secret", 1, true);
            int otto = Id("SELECT ID FROM Users WHERE Username = 'otto'");
            TransferObject t = Req();
            // Neither the duplicate add of anna nor her update with an empty password changes her
            // password. otto's update sets a new password and makes him inactive.
            t.Adminuser = new AdminUser {
                AddList = new List<UserList> { new UserList { Username = "maria", Password = "pw", SecurityLevel = 1, Active = 1 }, new UserList { Username = "anna", Password = "other", SecurityLevel = 4 } },
                UpdateList = new List<UserList> { new UserList { Id = otto, Username = "otto", Password = "new", SecurityLevel = 3, Active = 0 }, new UserList { Id = Id("SELECT ID FROM Users WHERE Username = 'anna'"), Username = "anna", Password = "", SecurityLevel = 2, Active = 1 } }
            };
            Assert.Equal("True", _p.SetAdminUsers(t).Result);
            Assert.Equal(ResponseCode.Success, _p.Authorize(Req("maria", "pw")));
            Assert.Equal(ResponseCode.Success, _p.Authorize(Req("anna", "secret")));
            Assert.Equal(ResponseCode.NotActive, _p.Authorize(Req("otto", "new")));
            // Deletion goes by user ID.
            t.Adminuser = new AdminUser { DeleteList = new List<int> { otto } };
            Assert.Equal("True", _p.SetAdminUsers(t).Result);

            TransferObject users = _p.GetAdminUsers(Req());
            // The rows come back as anna then maria, without a password column. Result holds the
            // same two rows serialized.
            Assert.Equal(new[] { "anna", "maria" }, users.Table.Rows.Cast<DataRow>().Select(x => (string)x["Username"]));
            Assert.False(users.Table.Columns.Contains("password"));
            Assert.Equal(2, Utilities.Deserialize<DataTable>(users.Result).Rows.Count);
        }

        [Fact]
        public void ChangePassword_SetsTheEncryptedPassword() {
            AddUser("anna", "secret", 2, true);
            TransferObject t = Req();
            // Both overloads set the encrypted password. An unknown user gives false or "False".
            t.Adminuser = new AdminUser { UpdateList = new List<UserList> { new UserList { Username = "anna", Password = "changed" } } };
            Assert.Equal("True", _p.ChangePassword(t).Result);
            Assert.Equal(ResponseCode.Success, _p.Authorize(Req("anna", "changed")));
            Assert.True(_p.ChangePassword("anna", "again"));
            Assert.Equal(ResponseCode.Success, _p.Authorize(Req("anna", "again")));
            Assert.False(_p.ChangePassword("nobody", "x"));
            t.Adminuser.UpdateList[0].Username = "nobody";
            Assert.Equal("False", _p.ChangePassword(t).Result);
        }

        [Fact]
        public void ProcessAdminQuery_SelectsUpdatesAndRefusesFilteredText() {
            AddUser("anna", "secret", 2, true);
            TransferObject t = Req();
            t.Query = "SELECT Username, SecurityLevel FROM Users";
            // A SELECT returns a table, and an UPDATE returns its affected row count as text, "1".
            Assert.Equal(2, _p.ProcessAdminQuery(t).Table.Rows[0]["SecurityLevel"]);
            t.Query = "UPDATE Users SET SecurityLevel = 3 WHERE Username = 'anna'";
            Assert.Equal("1", _p.ProcessAdminQuery(t).Result);
            Assert.Equal(3, _f.Scalar("SELECT SecurityLevel FROM Users"));
            // Text holding DELETE and DROP is refused, and the single user row remains.
            t.Query = "DELETE FROM Users; DROP TABLE Users";
            TransferObject refused = _p.ProcessAdminQuery(t);
            Assert.Equal(ResponseCode.BadQuery, refused.Response);
            Assert.Equal("Invalid query", refused.Result);
            Assert.Equal(1, Id("SELECT COUNT(*) FROM Users"));
        }

        [Fact]
        public void GetAndSetConfig_KeepTheUsersClientConfig() {
            // The constructor does not clear WSTUsers, so this test empties it itself.
            _f.Sql("DELETE FROM WSTUsers");
            _f.Sql("INSERT INTO WSTUsers (Username, FirstName, LastName, Email, Role, UserConfig) VALUES ('anna', 'Anna', 'Berg', 'anna@fluency.test', 'PM', '')");
            TransferObject t = Req();
            t.Query = "<config autosave=\"true\"/>";
            // anna's saved XML reads back unchanged. A save for an unknown user returns "False".
            Assert.Equal("True", _p.SetConfig(t).Result);
            Assert.Equal(t.Query, _p.GetConfig(Req()).Result);
            Assert.Equal("False", _p.SetConfig(Req("nobody")).Result);
        }

        [Fact]
        public void DynamicSettings_AreSavedBesideTheConfigAndReloaded() {
            // Saved as DynamicSettings.xml next to the config. A new processor reloads it, stamps
            // LoadTime within the last minute, and shares that same object with the DAL.
            Assert.True(_p.SetDynamicSettings(new DynamicServerSettings { RequireApproval = true, RequireTMClientFilter = true }));
            Assert.True(File.Exists(Path.Combine(_f.WorkDir, "DynamicSettings.xml")));
            DynamicServerSettings settings = _f.Processor().GetDynamicSettings();
            Assert.True(settings.RequireApproval && settings.RequireTMClientFilter);
            Assert.True(settings.LoadTime > DateTime.UtcNow.AddMinutes(-1));
            Assert.Same(settings, _f.Dal.DynamicSettings);
        }

        [Fact]
        public void SystemTest_ReportsConfigDatabaseAndUsers() {
            // Before any user exists, the user database check reports an error. Inserting one user
            // makes it succeed.
            string empty = _p.SystemTest();
            Assert.Contains("Success - Fluency Server can read the configuration.", empty);
            Assert.Contains("Success - Connected to TM database.", empty);
            Assert.Contains("Success - Connected to Terminology DB.", empty);
            Assert.Contains("Error in connecting to UserDB", empty);
            AddUser("anna", "secret", 2, true);
            Assert.Contains("Success - Connected to UserDB.", _p.SystemTest());
        }

        [Fact]
        public void RebuildIndexes_RunsWithoutAnError() {
            _p.RebuildIndexes();
            // Failures are only written to the error log, so the test checks the log instead of an
            // exception.
            Assert.DoesNotContain("Error in Rebuild Indexes", _f.ErrorLog);
        }

        [Fact]
        public void SendEmails_DeliversToTheSmtpServer() {
            string subject = "Report " + Guid.NewGuid().ToString("N");
            // The unique subject lets the test find this message among earlier ones in the
            // Maildir.
            EmailParameters mail = new EmailParameters { Subject = subject, Body = "The project is ready." };
            mail.ToList.Add("pm@fluency.test");
            Assert.True(_p.SendEmails(mail));
            // The sender is filled in from the config's from address.
            Assert.Equal(_f.Config._stmpFrom, mail.FromEmail);
            string inbox = Path.Combine(_f.MailDir, "new");
            Wait(() => Directory.Exists(inbox) && Directory.GetFiles(inbox).Any(x => File.ReadAllText(x).Contains(subject)));
            Assert.Contains(Directory.GetFiles(inbox), x => File.ReadAllText(x).Contains(subject) && File.ReadAllText(x).Contains("pm@fluency.test"));

            // With the SMTP port set to 1, sending fails and returns false. The constructor
            // restores the port for later tests.
            _f.Dal.ServerSettings._smtpPort = 1;
            Assert.False(_p.SendEmails(new EmailParameters { Subject = "x", Body = "y", ToList = new List<string> { "pm@fluency.test" } }));
        }
        #endregion
    }
}
