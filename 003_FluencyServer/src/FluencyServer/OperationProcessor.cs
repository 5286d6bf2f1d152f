/*
 * Carries out the server's request handlers against SQL Server. They cover seat registration and
 * user authorization, per-user config, TM search, import and editing, term and black/white list
 * tables, style rules, user administration and maintenance tools. Most public handlers copy the
 * incoming TransferObject, fill its Result and Response, and pass the outcome to LogSecurityAudit.
 * The TM searches query the normalized text whole, then in sliding windows of words built by
 * GetSrvrTMQuery, scoring each row with IsReasonableMatch. Connection strings, limits and approval
 * rules come from the shared DAL, whose dynamic settings the constructor reloads when missing or
 * over five minutes old.
 */
using Fluency;
using Fluency.Enterprise;
using Fluency.Taghandlers;
using FluencyFlow.Core;
using FluencyFlow.DAL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Words = WelneDex.Words;

namespace FluencyServer {
    public class OperationProcessor {
        private const string NONE_FOUND = "None Found";
        /// <summary>
        /// Shared with other processors: every connection string, the limits in Lic, the dynamic
        /// approval and client-filter settings, the audit level and the error log are read from or
        /// written to it.
        /// </summary>
        private DAL _systemDAL;

        /// <summary>
        /// Retry budget for deadlock and timeout errors, shared by InsertTU and UpdateTU. It is
        /// only ever incremented in this class, so the limit of 15 counts across all calls on this
        /// instance, not per row.
        /// </summary>
        private int _minorFails;
        /// <summary>
        /// Retry budget for identity-range errors in InsertTU, limited to 10 and likewise only
        /// incremented, so each retry spends a five-minute wait against the same instance-wide
        /// total.
        /// </summary>
        private int _majorFails;
        private string _currDirectory = DAL.CurrDirectory;
        /// <summary>
        /// Distinct rows read by the current search. SearchTMStandard and SearchTMForFlow replace
        /// it with a new list at their start, and CheckTMResultExists compares against it; as a
        /// field it is visible to every call on this instance.
        /// </summary>
        private List<TM> _searchResults = new List<TM>();
        #region Core
        /// <summary>
        /// Settings loaded four minutes ago are reused, and settings loaded six minutes ago are
        /// reloaded. Any exception inside the check or the load is swallowed, so construction does
        /// not fail on a settings problem and the processor works with whatever the DAL then holds.
        /// </summary>
        public OperationProcessor(DAL systemDAL) {
            _systemDAL = systemDAL;
            try {
                if (_systemDAL.DynamicSettings == null || _systemDAL.DynamicSettings.LoadTime.AddMinutes(5) < DateTime.UtcNow) {
                    LoadDynamicSettings();
                }
            } catch { }
        }

        /// <summary>
        /// Reads through the static DynamicServerSettings.GetDynamicSettings and stores the result
        /// on the shared DAL via SetDynamicSettings, where every method here reads it back from
        /// DynamicSettings.
        /// </summary>
        private void LoadDynamicSettings() {
            var serverSettings = DynamicServerSettings.GetDynamicSettings();
            _systemDAL.SetDynamicSettings(serverSettings);
        }

        /// <summary>
        /// Reloads unconditionally before returning, so the caller gets freshly read values; unlike
        /// in the constructor, an exception from the load reaches the caller.
        /// </summary>
        public DynamicServerSettings GetDynamicSettings() {
            LoadDynamicSettings();
            return _systemDAL.DynamicSettings;
        }

        /// <summary>
        /// Saves first and reloads second so the DAL ends up holding the persisted values. An
        /// exception in either step gives false, and when the save fails the reload never runs.
        /// </summary>
        public bool SetDynamicSettings(DynamicServerSettings settings) {
            try {
                DynamicServerSettings.SaveDynamicSettings(settings);
                LoadDynamicSettings();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the constant 4 for every token, null included; the argument is never read.
        /// </summary>
        public int AuthorizeToken(string token) {
            return 4;
        }

        /// <summary>
        /// Decides whether a client may take a seat by counting ControlLogs rows stamped in the
        /// last five minutes and comparing them with the license. allTotal (every row) is compared
        /// with Lic.Seats, and total (rows with SelfReg = 0) with Lic.Floating. Success requires
        /// LogLogin to refresh or add this client's row; Full and Denied mean a limit refused it,
        /// and Fail means the database threw.
        /// </summary>
        public Fluency.Enterprise.ResponseCode Register(QuerySecurity security) {
            // COUNT without GROUP BY always yields one row, so both starting values of 500 are
            // overwritten whenever the queries run.
            int total = 500;
            int allTotal = 500;
            // Local time, matching LogLogin, which stamps rows with DateTime.Now. A row stamped at
            // or before this moment is no longer counted as live.
            DateTime current = DateTime.Now.AddMinutes(-5);
            try {
                // Both counts run one after another on the same connection, each reader closed
                // before the next command starts.
                using (SqlConnection con = FluencyDBConMulti()) {
                    con.Open();
                    using (SqlCommand cmd = con.CreateCommand()) {
                        cmd.CommandText = "Select Count(DateTime) as Total FROM ControlLogs WHERE DateTime > @comp AND SelfReg = 0";
                        cmd.Parameters.AddWithValue("@comp", current);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            if (reader.Read())
                                total = Convert.ToInt32(reader["Total"].ToString());
                        }
                    }
                    using (SqlCommand cmd = con.CreateCommand()) {
                        cmd.CommandText = "Select Count(DateTime) as Total from ControlLogs where DateTime > @comp";
                        cmd.Parameters.AddWithValue("@comp", current);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            if (reader.Read())
                                allTotal = Convert.ToInt32(reader["Total"].ToString());
                        }
                    }
                    // Passed to LogLogin as maxed. When a limit is reached exactly, a client that
                    // already has a row for its MAC address can still be refreshed, but no new row
                    // is added; the flag only restricts LogLogin.
                    bool selfRegEmail = false;
                    // Self-registering clients are checked against Seats only. Example with Seats
                    // 10: allTotal 9 admits a new or returning client, and allTotal 10 sets maxed
                    // so only a client already holding a row is refreshed while the rest get Full.
                    // allTotal 11 is Full without touching the log, because the short-circuit
                    // skips LogLogin.
                    if (security.SelfRegister) {
                        if (allTotal == _systemDAL.Lic.Seats)
                            selfRegEmail = true;
                        if (allTotal <= _systemDAL.Lic.Seats && LogLogin(security, selfRegEmail))
                            return ResponseCode.Success;
                        return ResponseCode.Full;
                    } else {
                        // Other clients must fit both limits. Example with Seats 10 and Floating
                        // 5: allTotal 8 with total 5 sets maxed through the floating count, so an
                        // existing row is refreshed (Success) but a newcomer gets Denied. Total 6
                        // is Denied outright, and allTotal 11 is Full.
                        if (allTotal == _systemDAL.Lic.Seats || total == _systemDAL.Lic.Floating)
                            selfRegEmail = true;
                        if (allTotal <= _systemDAL.Lic.Seats)//Have available seat
                        {
                            if (total <= _systemDAL.Lic.Floating && LogLogin(security, selfRegEmail))
                                return ResponseCode.Success;
                            return ResponseCode.Denied;
                        } else//Full
                            return ResponseCode.Full;
                    }
                }
            } catch (Exception ex) {
                // Any database error that escapes, including a connection failure inside LogLogin,
                // ends here as Fail rather than Full or Denied.
                _systemDAL.SaveErrorLog("Error in authorize " + ex.ToString());
                return ResponseCode.Fail;
            }

        }

        /// <summary>
        /// The checks run in this order, and the first failure decides the code. The stored
        /// security level must be at least 1 (else Fail), the stored value must equal
        /// Fluencyx32.Encrypt of the trimmed supplied password (else Fail), and Active must be set
        /// (else NotActive). The result is written into tObj as well as returned; on Success,
        /// ClientSecurityLevel carries the stored level that later handlers compare with each row's
        /// Security column.
        /// </summary>
        public ResponseCode Authorize(TransferObject tObj) {
            string savedUserPassword = "";
            int securityLevel = 0;
            bool active = false;
            try {
                // A login with no row leaves the defaults, so the level check below returns Fail;
                // a lookup error is only logged and ends the same way.
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("SELECT Password, SecurityLevel, Active FROM Users WHERE Username = @username", con)) {
                    cmd.Parameters.AddWithValue("@username", tObj.Security.Login);
                    con.Open();
                    using (SqlDataReader rdr = cmd.ExecuteReader()) {
                        if (rdr.Read()) {
                            savedUserPassword = rdr["Password"].ToString();
                            // A level that cannot be converted counts as 0, which the level check
                            // refuses.
                            try {
                                if (rdr["SecurityLevel"] != DBNull.Value)
                                    securityLevel = Convert.ToInt32(rdr["SecurityLevel"].ToString());
                            } catch {
                                securityLevel = 0;
                            }
                            // A null or unparsable Active value stays false, so such a user
                            // reaches NotActive once the password matches.
                            try {
                                if (rdr["Active"] != DBNull.Value)
                                    active = Convert.ToBoolean(rdr["Active"].ToString());
                            } catch { }
                        }

                    }
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog(ex.ToString());
            }

            // The level is copied to the response even on this path, so a stored level of 0 or
            // below is what the client receives.
            if (securityLevel < 1) {
                tObj.Response = Fluency.Enterprise.ResponseCode.Fail;
                tObj.ClientSecurityLevel = securityLevel;
                return tObj.Response;
            }

            // Only the supplied password is encrypted before the comparison. Spaces typed around
            // the password are ignored, and any padding on the stored value is dropped.
            if (savedUserPassword.Trim() != EncryptPassword(tObj.Security.Password.Trim())) {
                tObj.Response = Fluency.Enterprise.ResponseCode.Fail;
                tObj.ClientSecurityLevel = 0;
                return tObj.Response;
            }

            // Reached only with a valid level and a matching password, so NotActive tells the
            // client that its credentials were right.
            if (!active) {
                tObj.Response = Fluency.Enterprise.ResponseCode.NotActive;
                tObj.ClientSecurityLevel = 0;
                return tObj.Response;
            }

            tObj.Response = Fluency.Enterprise.ResponseCode.Success;
            tObj.ClientSecurityLevel = securityLevel;
            return tObj.Response;
        }

        /// <summary>
        /// Refreshes or creates this client's ControlLogs row, the record that Register and
        /// GetUsageStats count. The update counts as success only when it touches exactly one row;
        /// with two rows for the same MAC address it returns 2 and the code goes on to the insert
        /// path. When maxed is true no row is added, so only a client that already has a row
        /// succeeds.
        /// </summary>
        private bool LogLogin(QuerySecurity security, bool maxed) {
            int selfReg = 0;
            // One timestamp serves both statements, in local time to match the five-minute window
            // that Register computes.
            DateTime currTime = DateTime.Now;
            if (security.SelfRegister)
                selfReg = 1;
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = new SqlCommand("UPDATE ControlLogs SET[DateTime] = @comp, SelfReg = @selfreg WHERE MACAddress = @macaddress", con)) {
                cmd.Parameters.AddWithValue("@comp", currTime);
                cmd.Parameters.AddWithValue("@selfreg", selfReg);
                cmd.Parameters.AddWithValue("@macaddress", security.MacAddress);
                con.Open();
                try {
                    if (cmd.ExecuteNonQuery() == 1)
                        return true;
                } catch (Exception ex) {
                    _systemDAL.SaveErrorLog("Error in Loglogin " + ex.ToString());
                }
            }
            // At a full limit, a client without a row gets false, which Register turns into Denied
            // or Full.
            if (maxed)
                return false;
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = new SqlCommand("INSERT INTO ControlLogs (MACAddress, [DateTime], SelfReg) VALUES(@macaddress, @comp,@selfreg)", con)) {
                cmd.Parameters.AddWithValue("@comp", currTime);
                cmd.Parameters.AddWithValue("@selfreg", selfReg);
                cmd.Parameters.AddWithValue("@macaddress", security.MacAddress);
                con.Open();
                try {
                    cmd.ExecuteNonQuery();
                } catch { }
            }
            return true;

        }

        /// <summary>
        /// Reports the same two five-minute counts that Register uses, together with the limits, as
        /// tag-delimited text in Result. Example: Seats 20, Floating 8 and seven live rows, five of
        /// them with SelfReg = 0, give
        /// &lt;seats&gt;20&lt;/seats&gt;&lt;curseats&gt;7&lt;/curseats&gt;&lt;floating&gt;8&lt;/floating&gt;&lt;curfloating&gt;5&lt;/curfloating&gt;.
        /// The dbip value from ServerSettings._serverInstance follows.
        /// </summary>
        public TransferObject GetUsageStats(TransferObject sourceObject) {
            TransferObject tObj = new TransferObject(sourceObject);//Mirror
            // Counts start at 0 here. On a database error both become -1 and Response is BadQuery,
            // but Result is still built, so the limits are returned.
            int total = 0;
            int allTotal = 0;
            DateTime current = DateTime.Now.AddMinutes(-5);
            try {
                using (SqlConnection con = FluencyDBConMulti()) {
                    con.Open();
                    using (SqlCommand cmd = con.CreateCommand()) {
                        cmd.CommandText = "Select Count(DateTime) as Total from ControlLogs where DateTime > @comp and SelfReg = 0;";
                        cmd.Parameters.AddWithValue("@comp", current);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            if (reader.Read()) {
                                total = Convert.ToInt32(reader["Total"].ToString());
                            }
                        }
                    }
                    using (SqlCommand cmd = con.CreateCommand()) {
                        cmd.CommandText = "Select Count(DateTime) as Total from ControlLogs where DateTime > @comp";
                        cmd.Parameters.AddWithValue("@comp", current);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            if (reader.Read()) {
                                allTotal = Convert.ToInt32(reader["Total"].ToString());
                            }
                        }
                    }
                    con.Close();
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Get Usage Stats " + ex.ToString());
                allTotal = -1;
                total = -1;
                tObj.Response = ResponseCode.BadQuery;
            }
            tObj.Result = "<seats>" + _systemDAL.Lic.Seats + "</seats><curseats>" + allTotal + "</curseats><floating>" + _systemDAL.Lic.Floating + "</floating><curfloating>" + total + "</curfloating><dbip>" + _systemDAL.ServerSettings._serverInstance + "</dbip>";
            return tObj;
        }
        #endregion
        #region Security
        /// <summary>
        /// Sets the password for every entry in Adminuser.UpdateList on one connection, storing
        /// Fluencyx32.Encrypt output. Result is "True" when each update touched a row and "False"
        /// when any username matched none. Each statement commits on its own, so an exception
        /// partway leaves earlier entries changed, with Result set to the exception text and
        /// Response to BadQuery.
        /// </summary>
        public TransferObject ChangePassword(TransferObject tObj) {
            TransferObject outTObj = new TransferObject(tObj);//Mirror
            bool success = true;
            try {
                using (SqlConnection con = FluencyDBConMulti()) {
                    con.Open();
                    foreach (UserList item in tObj.Adminuser.UpdateList) {
                        using (SqlCommand cmd = con.CreateCommand()) {
                            cmd.CommandText = "Update [Users] Set Password = @password where Username = @username";
                            cmd.Parameters.AddWithValue("@password", EncryptPassword(item.Password));
                            cmd.Parameters.AddWithValue("@username", item.Username);
                            if (cmd.ExecuteNonQuery() < 1)
                                success = false;
                        }
                    }
                    outTObj.Result = success.ToString();
                }
            } catch (Exception ex) {
                outTObj.Result = ex.ToString();
                outTObj.Response = ResponseCode.BadQuery;
                _systemDAL.SaveErrorLog(ex.ToString());
            }
            // The audit runs on both paths and records the Result text, which may be an exception
            // dump.
            LogSecurityAudit(tObj, outTObj.Result);
            return outTObj;
        }

        /// <summary>
        /// Single-user form: false when no row has that username. Opening the connection is outside
        /// the try, so a connection failure reaches the caller; errors from the update itself are
        /// only logged.
        /// </summary>
        public bool ChangePassword(string username, string password) {
            bool success = true;
            using (SqlConnection con = FluencyDBCon()) {
                con.Open();
                try {
                    using (SqlCommand cmd = new SqlCommand("Update [Users] Set Password = @password where Username = @username", con)) {
                        cmd.Parameters.AddWithValue("@password", EncryptPassword(password));
                        cmd.Parameters.AddWithValue("@username", username);
                        if (cmd.ExecuteNonQuery() < 1)
                            success = false;
                    }
                } catch (Exception ex) {
                    _systemDAL.SaveErrorLog(ex.ToString());
                }
            }
            return success;
        }

        /// <summary>
        /// Every stored and compared password passes through here: Authorize, both ChangePassword
        /// overloads, and the user insert and update all rely on the same Fluencyx32.Encrypt
        /// output, so values written by one must match what Authorize computes.
        /// </summary>
        private string EncryptPassword(string pass) {
            return Fluencyx32.Encrypt(pass);
        }

        private string DecryptPassword(string pass) {
            return Fluencyx32.Decrypt(pass);
        }

        /// <summary>
        /// Writes one SecurityAudit row when _auditLevel is above zero, with ItemID fixed at -1 and
        /// a UTC timestamp. Contents holds the passed text only at Full level; lower levels store
        /// an empty string. Any failure, including a null MacAddress or Login failing at Trim,
        /// switches _auditLevel to Off on the shared settings, so later calls reading those
        /// settings stop auditing.
        /// </summary>
        public void LogSecurityAudit(TransferObject tObj, string contents) {
            if (_systemDAL.ServerSettings._auditLevel > 0) {
                try {
                    using (SqlConnection con = FluencyDBCon())
                    using (SqlCommand cmd = new SqlCommand("INSERT INTO SecurityAudit (MacAddress, Username, DateTime, Operation, ItemID, Contents) Values(@macaddress, @username, @datetime, @operation, -1, @contents)", con)) {
                        cmd.Parameters.AddWithValue("@macaddress", tObj.Security.MacAddress.Trim());
                        cmd.Parameters.AddWithValue("@username", tObj.Security.Login.Trim());
                        cmd.Parameters.AddWithValue("@datetime", DateTime.UtcNow);
                        cmd.Parameters.AddWithValue("@operation", tObj.RequestType);
                        if (_systemDAL.ServerSettings._auditLevel == ServerConfig.AuditLevel.Full)
                            cmd.Parameters.AddWithValue("@contents", contents);
                        else
                            cmd.Parameters.AddWithValue("@contents", "");
                        con.Open();
                        cmd.ExecuteNonQuery();
                    }
                } catch (Exception ex) {
                    _systemDAL.SaveErrorLog("Error writing to security log: " + ex.ToString());
                    _systemDAL.ServerSettings._auditLevel = ServerConfig.AuditLevel.Off;
                }
            }
        }
        #endregion
        #region Config
        /// <summary>
        /// Returns the calling user's UserConfig text, looked up by login through
        /// DALOps.WSTUserGetForUserName; when no user matches, this method does not touch Result.
        /// </summary>
        public TransferObject GetConfig(TransferObject tObj) {
            TransferObject outObj = new TransferObject(tObj);//Mirror
            try {
                WSTUser3 urs = DALOps.WSTUserGetForUserName(tObj.Security.Login, false);
                if (urs != null)
                    outObj.Result = urs.UserConfig;
            } catch (Exception ex) {
                outObj.Result = ex.Message;
                outObj.Response = ResponseCode.BadQuery;
                _systemDAL.SaveErrorLog(ex.ToString());
            }
            return outObj;
        }

        /// <summary>
        /// Saves the request's Query string as the user's UserConfig. Result is "True" after the
        /// update, "False" when no user has that login, or the exception message with BadQuery.
        /// </summary>
        public TransferObject SetConfig(TransferObject tObj) {
            TransferObject outObj = new TransferObject(tObj);//Mirror
            outObj.Result = "True";
            try {
                WSTUser3 urs = DALOps.WSTUserGetForUserName(tObj.Security.Login, false);
                if (urs != null) {
                    urs.UserConfig = tObj.Query;
                    DALOps.WSTUserUpdate(urs);
                } else {
                    outObj.Result = "False";
                }
            } catch (Exception ex) {
                outObj.Result = ex.Message;
                outObj.Response = ResponseCode.BadQuery;
                _systemDAL.SaveErrorLog(ex.ToString());
            }
            return outObj;
        }
        #endregion
        #region TM
        /// <summary>
        /// Pre-translates the segments of TmList in place: each segment whose Target is null or
        /// empty is searched on its own connection in parallel, and an accepted stored pair
        /// replaces its Source and Target. Response is Success only when every segment search
        /// returned true. One failing segment turns the whole reply into BadQuery with
        /// "SERVER_SIDE_ERROR", although segments that succeeded are still filled.
        /// </summary>
        public TransferObject TranslateUsingTMs(TransferObject sourceObj) {
            string src = "Source";
            string tar = "Target";
            string srcLocale = "SrcLocale";
            string tarLocale = "TarLocale";
            bool allGood = true;
            // When TM.ServerTablenameNeedsInvert is true for the Dict, the column names read for
            // source, target and their locales are exchanged, so the segment's Source is compared
            // with the Target column and the answer is taken from Source.
            if (TM.ServerTablenameNeedsInvert(sourceObj.TmQuery.Dict)) {
                src = "Target";
                tar = "Source";
                srcLocale = "TarLocale";
                tarLocale = "SrcLocale";
            }
            // An empty TmList runs no query and is reported as Success.
            if (sourceObj.TmList.Count > 0) {
                ParallelOptions po = new ParallelOptions();
                // Half the cores: CoreCount 8 gives 4. CoreCount 1 gives 0, which the
                // ParallelOptions setter rejects with ArgumentOutOfRangeException; the catch then
                // leaves the default of -1, meaning no limit.
                try { po.MaxDegreeOfParallelism = _systemDAL.CoreCount / 2; } catch { }
                // Each worker opens and disposes its own connection, so no connection is shared
                // across threads. Inside the workers allGood is only ever set to false, so
                // concurrent writes cannot undo a failure.
                Parallel.ForEach(sourceObj.TmList, po, (segment) => {
                    using (SqlConnection con = FluencyDBConMulti()) {
                        con.Open();
                        // The login is lowercased here and compared lowercased again, so the
                        // exception for a user's own unapproved rows ignores case.
                        if (!TranslateUsingTMsSegment(sourceObj.TmQuery, sourceObj.Security.Login.ToLower(), con, segment, sourceObj.ClientSecurityLevel, src, tar, srcLocale, tarLocale))
                            allGood = false;
                    }
                });
            }
            if (!allGood) {
                sourceObj.Response = ResponseCode.BadQuery;
                sourceObj.Result = "SERVER_SIDE_ERROR";
            } else {
                sourceObj.Response = ResponseCode.Success;
                sourceObj.Result = "Success";
            }

            // At Full audit level the whole segment list, with its filled targets, is serialized
            // into the audit row; otherwise only the Result word is stored.
            if (_systemDAL.ServerSettings._auditLevel == ServerConfig.AuditLevel.Full) {
                string serializedTMs = WelneDex.Utilities.Serialize<List<TM>>(sourceObj.TmList);
                LogSecurityAudit(sourceObj, serializedTMs);
            } else
                LogSecurityAudit(sourceObj, sourceObj.Result);
            return sourceObj;
        }

        /// <summary>
        /// Searches one segment. The normalized source is queried whole first, then in windows of
        /// wordCount words starting at word 0 and stepping by wordCount, stopping early once a row
        /// scores above 0.9. Window size is a quarter of the words with a minimum of 2, or, with
        /// overrideSearch, a tenth with a minimum of 1; fewer than 6 words always gives 1. Example
        /// with 12 words: wordCount 3, queries for the whole text, then windows from words 0, 3, 6
        /// and 9, then stop since 12 exceeds 12 − 3.
        /// </summary>
        private bool TranslateUsingTMsSegment(TMQuery queryParams, string login, SqlConnection con, TM segment, int securityLevel, string src, string tar, string srcLocale, string tarLocale, bool overrideSearch = false) {
            string source = WelneDex.Utilities.DBTextNormalizer(segment.Source, true);
            int totalWords = WelneDex.Words.WordCountSpecific(queryParams.Dict, source, WelneDex.Words.WordCountMethod.SpaceOrDBLength);
            int incrementalCounter = totalWords;
            int wordCount = incrementalCounter;
            bool match = false;
            bool isFirstIncrement = true;
            double percent = 0;
            string query = "";
            TMResult matchedTU = new TMResult();
            using (SqlCommand cmd = con.CreateCommand()) {
                // Segments that already have a target are left alone and count as success; a
                // segment with no countable words counts as a failure.
                if (segment.Target == null || segment.Target == "") {
                    if (totalWords <= 0)
                        return false;
                    if (!overrideSearch)
                        wordCount = ((int)((float)totalWords * 0.25)) > 2 ? ((int)((float)totalWords * 0.25)) : 2;
                    else
                        wordCount = ((int)((float)totalWords * 0.1)) > 1 ? ((int)((float)totalWords * 0.1)) : 1;
                    if (totalWords < 6)
                        wordCount = 1;
                    if (wordCount > totalWords)
                        wordCount = totalWords;
                    // Starting one window before zero lets the first pass of the isFirstIncrement
                    // step land on word 0 after the whole-text query.
                    int startLoc = 0 - wordCount;
                    try {
                        while (!match) {
                            // incrementalCounter equals totalWords on the first pass, which
                            // GetSrvrTMQuery treats as a whole-text match; afterwards it is the
                            // window size.
                            query = GetSrvrTMQuery(queryParams, source, startLoc, incrementalCounter, securityLevel);
                            if (!string.IsNullOrWhiteSpace(query)) {
                                cmd.CommandText = query;
                                using (SqlDataReader reader = cmd.ExecuteReader()) {
                                    matchedTU = new TMResult();
                                    while (reader.Read()) {
                                        if (source != "" && _systemDAL.DynamicSettings != null) {
                                            // A row is usable when approval is not required, when
                                            // it is approved, or when the requester wrote it
                                            // (usernames compared without case). With no dynamic
                                            // settings loaded, no row is used.
                                            if (!_systemDAL.DynamicSettings.RequireApproval || (_systemDAL.DynamicSettings.RequireApproval && reader["Approved"] != DBNull.Value && bool.Parse(reader["Approved"].ToString()) || _systemDAL.DynamicSettings.RequireApproval && reader["Username"] != DBNull.Value && reader["Username"].ToString().ToLower() == login.ToLower())) {
                                                // AutoPopPercent is the caller's threshold, which
                                                // IsReasonableMatch lowers by 5 points: 80 accepts
                                                // rows whose overlap reaches 0.75 and whose lengths
                                                // pass its ratio check. The score is written into
                                                // percent.
                                                if (IsReasonableMatch(source, reader[src].ToString().Trim(), queryParams.AutoPopPercent, queryParams.Dict, ref percent)) {
                                                    // A score above 0.9 ends the window loop after this
                                                    // query, while the remaining rows of this query are
                                                    // still read unless the next check stops them.
                                                    if (percent > .9)
                                                        match = true;
                                                    if (percent > matchedTU.MatchPercent) {
                                                        matchedTU.Source = WelneDex.XMLUtilities.SanitizeXML(reader[src].ToString());
                                                        matchedTU.Target = WelneDex.XMLUtilities.SanitizeXML(reader[tar].ToString());
                                                        matchedTU.SrcLocale = reader[srcLocale].ToString();
                                                        matchedTU.TarLocale = reader[tarLocale].ToString();
                                                        matchedTU.MatchPercent = percent;
                                                    }
                                                    // Above 0.99, the remaining rows of this result set
                                                    // are skipped.
                                                    if (percent > .99)
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // The first pass only switches from whole text to windows. It sets the
                            // window size, moves startLoc to 0 and continues, or stops if no full
                            // window fits.
                            if (isFirstIncrement) {
                                isFirstIncrement = false;
                                incrementalCounter = wordCount;
                                startLoc += wordCount;
                                if (startLoc < 0)
                                    startLoc = 0;
                                if (!(startLoc <= totalWords - wordCount))
                                    break;
                                else
                                    continue;
                            }
                            // Later passes step a whole window, and a trailing partial window is
                            // never queried. With 10 words and wordCount 2 the windows start at 0,
                            // 2, 4, 6 and 8; with 11 words and wordCount 2, word 10 is covered
                            // only by the whole-text query.
                            startLoc += wordCount;
                            if (startLoc < 0)
                                startLoc = 0;
                            if (startLoc > totalWords - wordCount)
                                break;
                        }
                        // When matchedTU holds a score above 0, the segment takes the stored
                        // source as well as the target, both passed through SanitizeXML. It also
                        // takes the query's table and languages and the row's locales.
                        if (matchedTU.MatchPercent > 0) {
                            segment.Source = matchedTU.Source;
                            segment.Target = matchedTU.Target;
                            segment.TableName = queryParams.Dict;
                            segment.SrcLang = queryParams.SrcLang;
                            segment.TarLang = queryParams.TarLang;
                            segment.SrcLocale = matchedTU.SrcLocale;
                            segment.TarLocale = matchedTU.TarLocale;
                        }
                        return true;
                    } catch (Exception ex) {
                        // On a database error the worker waits five seconds and retries once with
                        // overrideSearch, which uses smaller windows; a second error returns
                        // false. Example with 20 words: the first attempt uses windows of 5, the
                        // retry windows of 2.
                        _systemDAL.SaveErrorLog(ex.ToString() + "\nQuery: " + query);
                        System.Threading.Thread.Sleep(5000);
                        if (!overrideSearch)
                            return TranslateUsingTMsSegment(queryParams, login, con, segment, securityLevel, src, tar, srcLocale, tarLocale, true);
                        return false;
                    }
                } else
                    return true;
            }
        }

        /// <summary>
        /// Collects candidate rows with the same whole-then-windows scan, and the bar rises as the
        /// list fills. A row needs a score above 0.15 while fewer than 10 are kept, above 0.5 below
        /// 20, 0.7 below 30, 0.8 below 45 and 0.9 below 65; at 65 nothing more is added. Example:
        /// with 25 rows already kept, a row needs a score above 0.7. If the list is still empty and
        /// the windows were wider than 2 words, the search runs once more with overrideSearch.
        /// </summary>
        public TransferObject SearchTMStandard(TransferObject sourceObj, bool overrideSearch) {
            TransferObject outTObj = new TransferObject(sourceObj);
            TMQuery queryParams = VerifyTMQuery(sourceObj.TmQuery);
            TM item = new TM();
            // Reset per search, so CheckTMResultExists compares only rows read by this call.
            _searchResults = new List<TM>();
            List<TM> duplicateList = new List<TM>();
            string source = WelneDex.Utilities.DBTextNormalizer(queryParams.SourceText, true);
            // Words are counted for the language implied by Dict; the window sizes below follow
            // the same quarter, tenth and under-6 rules as the segment search.
            int totalWords = WelneDex.Words.WordCountSpecific(queryParams.Dict, source, WelneDex.Words.WordCountMethod.SpaceOrDBLength);
            int incrementalCounter = totalWords;
            int wordCount = incrementalCounter;
            bool match = false;
            bool isFirstIncrement = true;
            double percent = 0;
            string query = "";
            string src = "Source";
            string tar = "Target";
            string srcLang = "SrcLang";
            string tarLang = "TarLang";
            string tarLocale = "TarLocale";
            string srcLocale = "SrcLocale";
            int totalItemsFound = 0;
            DateTime startTime = DateTime.UtcNow;
            // Empty text or zero words skips every query and goes straight to the audit with no
            // rows added.
            if (!String.IsNullOrWhiteSpace(source) && totalWords > 0) {
                if (!overrideSearch)
                    wordCount = ((int)((float)totalWords * 0.25)) > 2 ? ((int)((float)totalWords * 0.25)) : 2;
                else
                    wordCount = ((int)((float)totalWords * 0.1)) > 1 ? ((int)((float)totalWords * 0.1)) : 1;
                if (totalWords < 6)
                    wordCount = 1;
                if (wordCount > totalWords)
                    wordCount = totalWords;
                int startLoc = 0 - wordCount;
                if (TM.ServerTablenameNeedsInvert(queryParams.Dict)) {
                    src = "Target";
                    tar = "Source";
                    srcLang = "TarLang";
                    tarLang = "SrcLang";
                    srcLocale = "TarLocale";
                    tarLocale = "SrcLocale";
                }
                try {
                    using (SqlConnection con = FluencyDBConMulti()) {
                        con.Open();
                        // totalWords does not change inside the loop, which ends only through the
                        // break statements below.
                        while (totalWords != 0) {
                            query = GetSrvrTMQuery(queryParams, source, startLoc, incrementalCounter, sourceObj.ClientSecurityLevel);
                            if (!string.IsNullOrWhiteSpace(query)) {
                                using (SqlCommand cmd = new SqlCommand(query, con))
                                using (SqlDataReader reader = cmd.ExecuteReader()) {
                                    while (reader.Read()) {
                                        totalItemsFound++;
                                        // The row is read with the possibly exchanged column
                                        // names, so the item's Source comes from the same side
                                        // that the query searched.
                                        item = new TM(reader, queryParams.Dict, srcLang, tarLang, srcLocale, tarLocale, src, tar, true);
                                        if (_systemDAL.DynamicSettings != null) {
                                            // Same approval rule as the segment search: when
                                            // approval is required, unapproved rows are kept only
                                            // for their own author.
                                            if (!_systemDAL.DynamicSettings.RequireApproval || (_systemDAL.DynamicSettings.RequireApproval && item.Approved == true || _systemDAL.DynamicSettings.RequireApproval && sourceObj.Security.Login.ToLower() == item.Username.ToLower())) {
                                                // Repeats are filtered before scoring. The fixed 20
                                                // becomes a 0.15 minimum inside IsReasonableMatch,
                                                // and the tiered test then decides by the current
                                                // list size.
                                                if (!CheckTMResultExists(item, duplicateList))
                                                    if (IsReasonableMatch(queryParams.SourceText, item.Source, 20, queryParams.Dict, ref percent))
                                                        if ((outTObj.TmList.Count < 10 && percent > .15) || (outTObj.TmList.Count < 20 && percent > .5) || (outTObj.TmList.Count < 30 && percent > .7) || (outTObj.TmList.Count < 45 && percent > .8) || (outTObj.TmList.Count < 65 && percent > .9)) {
                                                            match = true;
                                                            outTObj.TmList.Add(item);
                                                        }

                                            }
                                        }
                                    }
                                    reader.Close();
                                }
                            }
                            // incrementalCounter equals totalWords only right after the whole-text
                            // query. This stops the scan early when that query already produced a
                            // kept row and more than one distinct row was read.
                            if (match && incrementalCounter == totalWords && _searchResults.Count > 1)
                                break;
                            if (isFirstIncrement) {
                                isFirstIncrement = false;
                                incrementalCounter = wordCount;
                                startLoc += wordCount;
                                if (startLoc < 0)
                                    startLoc = 0;
                                if (!(startLoc <= totalWords - wordCount))
                                    break;
                                else
                                    continue;
                            }
                            startLoc += wordCount;
                            if (startLoc < 0)
                                startLoc = 0;
                            if (startLoc > totalWords - wordCount)
                                break;
                        }
                    }
                } catch (Exception ex) {
                    _systemDAL.SaveErrorLog("System error in TM Search: " + ex.ToString() + "\nQuery: " + query);
                    outTObj.Response = ResponseCode.BadQuery;
                    outTObj.Result = ex.ToString();
                }
                // Unapproved rows that repeat an earlier row's source, client, domain and locales
                // are handed to ProcessThreads.ProcessTUDeletion on a separate thread, so the
                // reply does not wait for that work.
                if (duplicateList.Count > 0) {
                    TransferObject dupObj = new TransferObject();
                    dupObj.TmList = duplicateList;
                    System.Threading.Thread dupThread = new System.Threading.Thread(delegate (Object method) { ProcessThreads.ProcessTUDeletion(dupObj); });
                    dupThread.Start();
                    System.Threading.Thread.Sleep(50);
                }
                // incrementalCounter holds the window size here, so the retry happens only when
                // windows were 3 words or more. For example, 12 words (windows of 3) retries with
                // windows of 1, while 5 words (windows of 1) does not. This also follows a
                // database error when nothing was kept; the retried call writes its own audit and
                // its reply is returned as is.
                if (outTObj.TmList.Count == 0 && !overrideSearch && incrementalCounter > 2) {
                    return SearchTMStandard(sourceObj, true);
                }
            }
            // At Full level the kept rows are serialized into the audit; otherwise Contents is
            // empty.
            if (_systemDAL.ServerSettings._auditLevel == ServerConfig.AuditLevel.Full) {
                string serializedTMs = WelneDex.Utilities.Serialize<List<TM>>(outTObj.TmList);
                LogSecurityAudit(sourceObj, serializedTMs);
            } else
                LogSecurityAudit(sourceObj, "");
            return outTObj;
        }

        /// <summary>
        /// Returns true when the item repeats a row already read in this search, and otherwise
        /// records it in _searchResults and returns false. A repeat has the same GlobalID, or, for
        /// an unapproved item, the same exact source, the same client and domain ignoring case, and
        /// the same locales; only this second kind also goes into duplicateList. An exception, for
        /// example from a null Client, leaves the item unrecorded and reports it as new.
        /// </summary>
        private bool CheckTMResultExists(TM item, List<TM> duplicateList) {
            bool exists = false;
            try {
                for (int i = 0; i < _searchResults.Count; i++) {
                    if (_searchResults[i].GlobalID == item.GlobalID) {
                        exists = true;
                        break;
                    } else if (!item.Approved && _searchResults[i].Source == item.Source && _searchResults[i].Client.ToLower() == item.Client.ToLower() && _searchResults[i].Domain.ToLower() == item.Domain.ToLower() && _searchResults[i].SrcLocale == item.SrcLocale && _searchResults[i].TarLocale == item.TarLocale) {
                        exists = true;
                        duplicateList.Add(item);
                        break;
                    }
                }
                if (!exists)
                    _searchResults.Add(item);
            } catch { }
            return exists;
        }

        /// <summary>
        /// Returns the score of the first row that IsReasonableMatch accepts at a 0.90 minimum, or
        /// 0 when none passes or a database error occurs. When approval is required, only approved
        /// rows are scored. Windows are half the words with a minimum of 1, so 10 words queries the
        /// whole text, then windows from words 0 and 5.
        /// </summary>
        public double SearchTMForFlow(string text, string srcLang, string tarLang, string client, int securityLevel) {
            if (string.IsNullOrEmpty(text.Trim()))
                return 0;
            TM item = new TM();
            _searchResults = new List<TM>();
            bool match = false;
            bool isFirstIncrement = true;
            int totalWords = WelneDex.Words.WordCountSpecific(srcLang, text, WelneDex.Words.WordCountMethod.SpaceOrDBLength);
            int incrementalCounter = totalWords;
            int wordCount = incrementalCounter;
            double percent = 0;
            string query = "";
            string src = "Source";
            string tar = "Target";
            string srcLang2 = "SrcLang";
            string tarLang2 = "TarLang";
            string tarLocale = "TarLocale";
            string srcLocale = "SrcLocale";
            bool approved = false;
            // There is no under-6 rule here: 3 words gives 3 × 0.5 = 1.5, truncated to 1, so
            // windows of one word.
            wordCount = ((int)((float)totalWords * 0.5)) > 1 ? ((int)((float)totalWords * 0.5)) : 1;
            if (wordCount > totalWords)
                wordCount = totalWords;
            int startLoc = 0 - wordCount;
            // The table key is srcLang + tarLang, used both to test for exchanged columns and as
            // the query's Dict.
            if (TM.ServerTablenameNeedsInvert(srcLang + tarLang)) {
                src = "Target";
                tar = "Source";
                srcLang2 = "TarLang";
                tarLang2 = "SrcLang";
                srcLocale = "TarLocale";
                tarLocale = "SrcLocale";
            }
            TMQuery qItem = new TMQuery();
            qItem.Dict = srcLang + tarLang;
            qItem.SourceText = text;
            qItem.SrcLang = srcLang;
            qItem.TarLang = tarLang;
            // The client argument becomes the default client filter, which GetSrvrTMQuery applies
            // only when the dynamic settings require a client filter; no other filters are set.
            qItem.DefaultClientFilter = client.Trim();
            qItem.QueryFilters = null;
            try {
                using (SqlConnection con = FluencyDBConMulti()) {
                    con.Open();
                    while (totalWords != 0 && _searchResults.Count < 500) {
                        // The text passes through TextUtilities.TIN with 3000 before the query is
                        // built, while the scoring below uses the untouched text.
                        query = GetSrvrTMQuery(qItem, WelneDex.TextUtilities.TIN(text, 3000), startLoc, incrementalCounter, securityLevel);
                        if (!string.IsNullOrWhiteSpace(query)) {
                            using (SqlCommand cmd = new SqlCommand(query, con))
                            using (SqlDataReader reader = cmd.ExecuteReader()) {
                                while (reader.Read() && _searchResults.Count < 500) {
                                    item = new TM();
                                    item.GlobalID = Convert.ToInt32(reader["ID"].ToString());
                                    item.TableName = srcLang + tarLang;
                                    item.SrcLang = srcLang;
                                    item.TarLang = tarLang;
                                    if (reader["srclocale"] != null && reader["tarlocale"] != null) {
                                        // Locales are returned as the upper-cased language and
                                        // locale joined by a hyphen, read from the possibly
                                        // exchanged columns.
                                        item.SrcLocale = reader[srcLang2].ToString().ToUpper() + "-" + reader[srcLocale].ToString().ToUpper();
                                        item.TarLocale = reader[tarLang2].ToString().ToUpper() + "-" + reader[tarLocale].ToString().ToUpper();
                                    } else {
                                        item.SrcLocale = reader[srcLang2].ToString().ToUpper();
                                        item.TarLocale = reader[tarLang2].ToString().ToUpper();
                                    }
                                    item.Source = reader[src].ToString();
                                    item.Target = reader[tar].ToString();
                                    if (reader["Client"] != DBNull.Value)
                                        item.Client = reader["Client"].ToString();

                                    if (reader["CreationID"] != DBNull.Value)
                                        item.CreationID = reader["CreationID"].ToString();
                                    item.Username = reader["UserName"].ToString();
                                    bool.TryParse(reader["Approved"].ToString(), out approved);
                                    item.Approved = approved;
                                    if (_systemDAL.DynamicSettings != null) {
                                        // Unlike the other searches, there is no exception for the
                                        // requester's own rows: with approval required, only
                                        // approved rows count.
                                        if (!_systemDAL.DynamicSettings.RequireApproval || (_systemDAL.DynamicSettings.RequireApproval && item.Approved)) {
                                            // 95 becomes a 0.90 minimum in IsReasonableMatch. The
                                            // first row passing it returns immediately, so later
                                            // rows are never compared even if they would score
                                            // higher.
                                            if (IsReasonableMatch(text, item.Source, 95, qItem.Dict, ref percent))
                                                return percent;
                                        }
                                    }
                                }
                                reader.Close();
                            }
                        }
                        if (match && incrementalCounter == totalWords && _searchResults.Count > 1)
                            break;
                        if (isFirstIncrement) {
                            isFirstIncrement = false;
                            incrementalCounter = wordCount;
                            startLoc += wordCount;
                            if (startLoc < 0)
                                startLoc = 0;
                            if (!(startLoc <= totalWords - wordCount))
                                break;
                            else
                                continue;
                        }
                        startLoc += wordCount;
                        if (startLoc < 0)
                            startLoc = 0;
                        if (startLoc > totalWords - wordCount)
                            break;
                    }
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("System error in TMSearchQuick: " + ex.ToString() + "\nText: " + text + "\nQuery: " + query);
            }
            return 0;
        }

        /// <summary>
        /// Runs a prefix concordance search over one TM table and returns up to ResultLimit rows,
        /// newest first, skipping rows whose target text is already covered. The searched column
        /// depends on both the table's orientation and the changeStrings flag read from the
        /// request.
        /// </summary>
        public TransferObject SearchTMConcordance(TransferObject sourceObj) {
            TransferObject outTObj = new TransferObject(sourceObj);
            string foundSrc = "";
            TMQuery queryParams = VerifyTMQuery(sourceObj.TmQuery);
            string query = "";
            // dbName is the server form of Dict, and the table queried is dbName + "TM".
            string dbName = WelneDex.LanguageResource.GetServerSupported(queryParams.Dict, false);

            string src = "Source";
            string tar = "Target";
            string strSrc = "SourceStr";
            string strTar = "TargetStr";
            string srcLang = "SrcLang";
            string tarLang = "TarLang";
            string srcLocale = "SrcLocale";
            string tarLocale = "TarLocale";
            string source = WelneDex.Utilities.DBTextNormalizer(queryParams.SourceText, true);
            bool changeStrings = true;
            // bool.TryParse sets its output to false whenever parsing fails. changeStrings
            // therefore ends true only when Query, or TableName when Query is blank, reads "true";
            // the initial true never survives.
            if (!String.IsNullOrWhiteSpace(sourceObj.Query))
                bool.TryParse(sourceObj.Query, out changeStrings);
            else
                bool.TryParse(sourceObj.TableName, out changeStrings);

            if (TM.ServerTablenameNeedsInvert(queryParams.Dict)) {
                strSrc = "TargetStr";
                strTar = "SourceStr";
                src = "Target";
                tar = "Source";
                srcLang = "TarLang";
                tarLang = "SrcLang";
                tarLocale = "srclocale";
                srcLocale = "tarlocale";
            }
            // changeStrings moves the search to the opposite side of whatever orientation was
            // chosen above. On a table read normally, "true" searches TargetStr and returns Source
            // as the answer; on an exchanged table it goes back to SourceStr.
            if (changeStrings) {
                if (strSrc.ToLower() == "sourcestr") {
                    src = "Target";
                    tar = "Source";
                    strSrc = "TargetStr";
                    strTar = "SourceStr";
                    srcLang = "TarLang";
                    tarLang = "SrcLang";
                    tarLocale = "srclocale";
                    srcLocale = "tarlocale";
                } else {
                    src = "Source";
                    tar = "Target";
                    strSrc = "SourceStr";
                    strTar = "TargetStr";
                    srcLang = "SrcLang";
                    tarLang = "TarLang";
                    tarLocale = "tarlocale";
                    srcLocale = "srclocale";
                }
            }

            // The text is cut to 1000 characters before quotes are doubled, so the final literal
            // can be longer than that.
            if (source.Length > 1000)
                source = source.Substring(0, 1000);
            source = AppDoubler(source);
            // Every space becomes "* " and a trailing * is added, turning each word into a prefix
            // term inside one quoted CONTAINS phrase: stone palace becomes N'"stone* palace*"'.
            // Only the first 500 rows are fetched, before the ResultLimit cut.
            if (_systemDAL.DynamicSettings != null && _systemDAL.DynamicSettings.RequireApproval)//Simple concordance can't handle unapproved
                query = "SELECT TOP 500 * FROM " + dbName + "TM WHERE Contains((" + strSrc + "), N'\"" + source.Replace(" ", "* ") + "*\"') and Approved = 1";
            else
                query = "SELECT TOP 500 * FROM " + dbName + "TM WHERE Contains((" + strSrc + "), N'\"" + source.Replace(" ", "* ") + "*\"')";

            // For server table names containing "cuscus", the language columns are also matched
            // against the query's SrcLang and TarLang.
            if (dbName.ToLower().Contains("cuscus"))
                query = query + " AND srclang = '" + queryParams.SrcLang + "' AND Tarlang = '" + queryParams.TarLang + "'";

            #region ClientFilters
            if (queryParams.QueryFilters.project != null && queryParams.QueryFilters.project != "")
                query = query + " AND Project IN (" + TMFilters.GetCleanFilterItem(queryParams.QueryFilters.project) + ")";
            if (queryParams.QueryFilters.domain != null && queryParams.QueryFilters.domain != "")
                query = query + " AND Domain IN (" + TMFilters.GetCleanFilterItem(queryParams.QueryFilters.domain) + ")";
            // When the dynamic settings require a client filter, the optional client list is
            // ignored and only DefaultClientFilter applies, as an exact match; otherwise the list
            // is used when given.
            if (!_systemDAL.DynamicSettings.RequireTMClientFilter && !String.IsNullOrWhiteSpace(queryParams.QueryFilters.client))
                query = query + " AND Client IN (" + TMFilters.GetCleanFilterItem(queryParams.QueryFilters.client) + ")";
            else if (_systemDAL.DynamicSettings.RequireTMClientFilter && !String.IsNullOrWhiteSpace(queryParams.DefaultClientFilter))
                query = query + " AND Client = '" + WelneDex.TextUtilities.TIN(AppDoubler(queryParams.DefaultClientFilter), 200) + "'";
            #endregion ClientFilters

            // Rows above the caller's security level are excluded, and the newest IDs come first,
            // which is also the order in which the repeat check below sees them.
            query = query + " AND Security <= " + sourceObj.ClientSecurityLevel + " ORDER BY ID DESC";
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand(query, con)) {
                    con.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read() && outTObj.TmList.Count < queryParams.ResultLimit) {
                            try {
                                // foundSrc collects every kept target, separated by spaces, and a
                                // row is skipped when its target occurs anywhere in that text.
                                // Example: after "stone palace" is kept, a later row whose target
                                // is "stone" or "palace" is skipped too. An error on a single row
                                // is swallowed and that row is dropped.
                                if (!foundSrc.Contains(reader[strTar].ToString())) {
                                    outTObj.TmList.Add(new TM(reader, queryParams.Dict, srcLang, tarLang, srcLocale, tarLocale, src, tar, queryParams.GetProperties));
                                    foundSrc = foundSrc + reader[strTar].ToString() + " ";
                                }
                            } catch { }
                        }
                    }
                }
                if (_systemDAL.ServerSettings._auditLevel == ServerConfig.AuditLevel.Full) {
                    LogSecurityAudit(sourceObj, outTObj.Result);
                } else
                    LogSecurityAudit(sourceObj, "");
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Error in Concordance: " + ex.ToString());
                outTObj.Response = ResponseCode.BadQuery;
                outTObj.Result = ex.ToString();
            }
            return outTObj;
        }

        /// <summary>
        /// Parses the Query text one line at a time through TM.ReadTUFromString and saves the items
        /// in batches of 100 via SaveTUs. Lines that throw or yield null are skipped silently.
        /// Example: 250 good lines are saved as 100, 100, then 50 after the loop.
        /// </summary>
        public void ImportTM(TransferObject inObj) {
            using (TransferObject outObj = new TransferObject()) {
                outObj.TmList = new List<TM>();
                try {
                    if (inObj.Query != "") {
                        using (StringReader reader = new StringReader(inObj.Query)) {
                            string line;
                            while ((line = reader.ReadLine()) != null) {
                                try {
                                    TM item = TM.ReadTUFromString(line);
                                    if (item != null) {
                                        outObj.TmList.Add(item);
                                        // Clearing the list after each save keeps at most 100
                                        // parsed items held at once.
                                        if (outObj.TmList.Count > 99) {
                                            SaveTUs(outObj);
                                            outObj.TmList.Clear();
                                        }
                                    }
                                } catch { }
                            }
                            if (outObj.TmList.Count > 0) {
                                SaveTUs(outObj);
                                outObj.TmList.Clear();
                            }
                        }
                    }
                } catch (Exception ex) {
                    _systemDAL.SaveErrorLog("Error in saving TMs: " + ex.ToString());
                }
                WelneDex.Utilities.MemoryCleanup();
            }
        }

        /// <summary>
        /// Saves each item that has a non-blank Source and Target, choosing skip, insert or update
        /// from the GlobalID that CheckTU leaves on it: -2 skip, -1 insert, anything else update of
        /// that ID. Returns false if the connection fails or any insert or update reports no row. A
        /// per-item exception is logged without changing the result.
        /// </summary>
        public bool SaveTUs(TransferObject tObject) {
            bool success = true;
            try {
                using (SqlConnection con = FluencyDBConMulti()) {
                    con.Open();
                    foreach (TM item in tObject.TmList) {
                        TM tempItem = item;
                        if (!String.IsNullOrWhiteSpace(tempItem.Source) && !String.IsNullOrWhiteSpace(tempItem.Target)) {
                            try {
                                tempItem = TM.InvertServerTU(tempItem);
                                // Requests flagged IsServerTools that carry a positive GlobalID
                                // skip the check and update that ID directly; all others are
                                // checked against stored rows first.
                                if (tObject.Adminuser == null || !tObject.Adminuser.IsServerTools || tempItem.GlobalID < 1) {
                                    try {
                                        // If the check throws, for example on a null Domain or
                                        // Client, the item is inserted as new.
                                        CheckTU(con, tempItem, tObject.ClientSecurityLevel);
                                    } catch { tempItem.GlobalID = -1; }
                                }
                                switch (tempItem.GlobalID) {
                                    case -2://Dont insert, it already exists in appoved TM
                                        break;
                                    case -1://Insert
                                        if (!InsertTU(item))
                                            success = false;
                                        break;
                                    default://Update by global ID
                                        if (!UpdateTU(item))
                                            success = false;
                                        break;
                                }
                            } catch (Exception ex) {
                                _systemDAL.SaveErrorLog("Error in saving TMs: " + ex.ToString());
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Global error in saving TMs: " + ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Sets item.GlobalID to steer SaveTUs. A positive ID is kept as is unless approval is
        /// required, and 0 becomes -1. The lookup finds rows whose normalized text contains the
        /// item's normalized text as a phrase, with the same locales, client and domain. It then
        /// requires the texts to be equal once tags are stripped; the first equal row decides, and
        /// with none the ID stays as it was.
        /// </summary>
        private void CheckTU(SqlConnection con, TM item, int securityLevel) {
            if (item.GlobalID > 0) {
                if (_systemDAL.DynamicSettings == null || !_systemDAL.DynamicSettings.RequireApproval)
                    return;
            }
            if (item.GlobalID == 0)
                item.GlobalID = -1;
            string query = "";
            string originalText = "";
            string tempText;
            string checkRow = "";
            // item.Inverted picks which side of the item is compared, and the matching str column
            // is searched.
            if (item.Inverted) {
                checkRow = "Target";
                query = "SELECT ID, Username, Approved, Domain, " + checkRow + " FROM " + item.TableName + "TM WHERE Contains((Targetstr), N'\"" + AppDoubler(WelneDex.Utilities.DBTextNormalizer(item.Target, true)) + "\"') ";
                originalText = item.Target;
            } else {
                checkRow = "Source";
                query = "SELECT ID, Username, Approved, Domain, " + checkRow + " FROM " + item.TableName + "TM WHERE Contains((Sourcestr), N'\"" + AppDoubler(WelneDex.Utilities.DBTextNormalizer(item.Source, true)) + "\"') ";
                originalText = item.Source;
            }
            // Null locales become empty strings, but Client and Domain are used directly, so a
            // null in either throws before the query runs.
            query = query + "AND Srclocale = '" + AppDoubler(item.SrcLocale ?? "") + "' AND Tarlocale = '" + AppDoubler(item.TarLocale ?? "") + "' AND Client = N'" + AppDoubler(item.Client) + "' AND Domain = N'" + AppDoubler(item.Domain.Trim()) + "'";
            using (SqlCommand cmd = new SqlCommand(query, con)) {
                using (DataTable tmTable = new DataTable("TMTable")) {
                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd)) {
                        adapter.Fill(tmTable);
                    }
                    // Worked cases with approval required. A new item (ID -1) equal to unapproved
                    // row 57 gets 57, and SaveTUs updates that row. Equal to an approved row in
                    // the same domain, it gets -2 and is not saved; an approved row in another
                    // domain gives -1, a fresh insert.
                    if (tmTable != null && tmTable.Rows.Count > 0) {
                        for (int j = 0; j < tmTable.Rows.Count; j++) {
                            tempText = tmTable.Rows[j][checkRow].ToString();
                            if (RemoveTMTags(tempText) == RemoveTMTags(originalText)) {
                                if (_systemDAL.DynamicSettings != null && _systemDAL.DynamicSettings.RequireApproval) {
                                    if (tmTable.Rows[j]["Approved"].ToString() == "True") {
                                        if (item.Domain.Trim().ToLower() == tmTable.Rows[j]["Domain"].ToString().ToLower())
                                            item.GlobalID = -2;//Already exists in database, do not insert
                                        else
                                            item.GlobalID = -1;
                                        return;
                                    } else {
                                        item.GlobalID = Convert.ToInt32(tmTable.Rows[j]["ID"].ToString());//Continue and update
                                        return;
                                    }
                                } else {
                                    item.GlobalID = Convert.ToInt32(tmTable.Rows[j]["ID"].ToString());  //No approval, so always update
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts one row into the item's table and returns true when a row was written. The
        /// creation date passes through Utilities.SQLDate and falls back to the current UTC time
        /// when its year is outside 1900 to 2079.
        /// </summary>
        private bool InsertTU(TM item) {
            DateTime created = WelneDex.Utilities.SQLDate(item.CreationDate);
            if (created.Year < 1900 || created.Year > 2079)
                created = DateTime.UtcNow;
            int rowsAffected = 0;
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = new SqlCommand("INSERT INTO " + item.TableName + "TM (Source, Target, sourcestr, targetstr, srclang, tarlang, UserName, SrcLocale, TarLocale, Domain, Project, Notes, Client, CreationDate, ChangeDate, CreationID, PropertyType, Approved, Security, NextFirst, PrevLast) Values(@source, @target, @srcstr, @tarstr, @srclang, @tarlang, @username, @srclocale, @tarlocale, @domain, @project, @note, @client, @creationdate, @changedate, @creationid, @propertytype, @approved, @securitylevel, @next, @last)", con)) {
                cmd.Parameters.AddWithValue("@source", item.Source);
                cmd.Parameters.AddWithValue("@target", item.Target);
                cmd.Parameters.AddWithValue("@srcstr", WelneDex.Utilities.DBTextNormalizer(item.Source, true));
                cmd.Parameters.AddWithValue("@tarstr", WelneDex.Utilities.DBTextNormalizer(item.Target, true));
                cmd.Parameters.AddWithValue("@srclang", WelneDex.LanguageResource.GetLongCodeFromShortCode(item.SrcLang));
                cmd.Parameters.AddWithValue("@tarlang", WelneDex.LanguageResource.GetLongCodeFromShortCode(item.TarLang));
                cmd.Parameters.AddWithValue("@username", WelneDex.TextUtilities.TIN(item.Username, 40));
                cmd.Parameters.AddWithValue("@srclocale", WelneDex.TextUtilities.TIN(item.SrcLocale, 40));
                cmd.Parameters.AddWithValue("@tarlocale", WelneDex.TextUtilities.TIN(item.TarLocale, 40));
                cmd.Parameters.AddWithValue("@domain", WelneDex.TextUtilities.TIN(item.Domain, 200));
                cmd.Parameters.AddWithValue("@project", WelneDex.TextUtilities.TIN(item.Project, 200));
                cmd.Parameters.AddWithValue("@note", item.Note);
                cmd.Parameters.AddWithValue("@client", WelneDex.TextUtilities.TIN(item.Client, 200));
                cmd.Parameters.AddWithValue("@creationdate", created);
                cmd.Parameters.AddWithValue("@changedate", DateTime.UtcNow);
                // A blank CreationID falls back to the username, passed through TIN with 50 like a
                // given ID.
                if (String.IsNullOrWhiteSpace(item.CreationID))
                    cmd.Parameters.AddWithValue("@creationid", WelneDex.TextUtilities.TIN(item.Username, 50));
                else
                    cmd.Parameters.AddWithValue("@creationid", WelneDex.TextUtilities.TIN(item.CreationID, 50));
                cmd.Parameters.AddWithValue("@propertytype", item.PropertyType);
                // Inserted rows start unapproved regardless of item.Approved.
                cmd.Parameters.AddWithValue("@approved", 0);
                cmd.Parameters.AddWithValue("@securitylevel", TransferObject.NormalizeSecurity(item.Security));
                cmd.Parameters.AddWithValue("@next", item.NextFirst);
                cmd.Parameters.AddWithValue("@last", item.PrevLast);
                try {
                    con.Open();
                    rowsAffected = cmd.ExecuteNonQuery();
                } catch (Exception ex) {
                    // The failed connection is closed before any nested attempt, which opens its
                    // own.
                    if (con.State == ConnectionState.Open)
                        con.Close();
                    // Deadlock and timeout errors are recognised by their message text and retried
                    // after 30 seconds, recursively, while _minorFails is below 15. Because the
                    // sleep comes before the budget check, a fresh instance facing a lasting
                    // timeout sleeps 16 times, eight minutes in all, before giving up. After that,
                    // every later failure on that instance waits 30 seconds and then gives up.
                    if (ex.ToString().ToLower().Contains("was deadlocked on lock resources") || ex.ToString().ToLower().Contains("timeout expired")) {
                        _systemDAL.SaveErrorLog("Error on TU INSERT. Database server unable to keep up. Will try again in 30 seconds...");
                        _systemDAL.SaveErrorLog(GetDBLockReport());
                        System.Threading.Thread.Sleep(30000);
                        if (_minorFails < 15) {
                            _minorFails++;
                            if (InsertTU(item))
                                rowsAffected = 1;
                        } else {
                            _systemDAL.SaveErrorLog("Unable to INSERT translation unit, database server was not responding.");
                        }
                    } else if (ex.ToString().Contains("identity range check constraint in database")) {
                        _systemDAL.SaveErrorLog("Identity range pool exhausted in replicated database. Please increase Fluency table identity pool ranges, or run Distribution Agent more frequently.");
                        if (_majorFails < 10) {
                            _majorFails++;
                            System.Threading.Thread.Sleep(300000);//Give 5 minutes for the Distribution Agent to beat us.
                            if (InsertTU(item))
                                rowsAffected = 1;
                        } else {
                            _systemDAL.SaveErrorLog("Unable to INSERT translation unit, database server was out of identies for the table " + item.TableName);
                        }
                    } else
                        _systemDAL.SaveErrorLog(ex.ToString());
                }
            }
            if (rowsAffected > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Updates the row with ID = GlobalID from every field of the item, including its Approved
        /// flag, and returns true when a row changed; a GlobalID matching no row returns false.
        /// Deadlocks and timeouts are retried as in InsertTU, drawing on the same _minorFails
        /// budget.
        /// </summary>
        private bool UpdateTU(TM item) {
            // Security is held to 1 or 2 on the item itself, so the caller's object keeps the
            // clamped value: 0 becomes 1 and 5 becomes 2.
            if (item.Security < 1)
                item.Security = 1;
            if (item.Security > 2)
                item.Security = 2;
            int rowsAffected = 0;
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = new SqlCommand("UPDATE " + item.TableName + "TM SET username = @username, source = @source, target = @target, sourcestr = @srcstr, targetstr = @tarstr, srclang = @srclang, tarlang = @tarlang, srclocale = @srclocale, tarlocale = @tarlocale, domain = @domain, Client = @client, project = @project, notes = @note, ChangeDate = '" + DateTime.UtcNow + "', Approved = @approved, Security = @securitylevel, NextFirst = @next, PrevLast = @last where ID = @id", con)) {
                cmd.Parameters.AddWithValue("@username", WelneDex.TextUtilities.TIN(item.Username, 40));
                cmd.Parameters.AddWithValue("@source", item.Source);
                cmd.Parameters.AddWithValue("@target", item.Target);
                cmd.Parameters.AddWithValue("@srcstr", WelneDex.Utilities.DBTextNormalizer(item.Source, true));
                cmd.Parameters.AddWithValue("@tarstr", WelneDex.Utilities.DBTextNormalizer(item.Target, true));
                cmd.Parameters.AddWithValue("@srclang", WelneDex.LanguageResource.GetLongCodeFromShortCode(item.SrcLang));
                cmd.Parameters.AddWithValue("@tarlang", WelneDex.LanguageResource.GetLongCodeFromShortCode(item.TarLang));
                cmd.Parameters.AddWithValue("@srclocale", WelneDex.TextUtilities.TIN(item.SrcLocale, 40));
                cmd.Parameters.AddWithValue("@tarlocale", WelneDex.TextUtilities.TIN(item.TarLocale, 40));
                cmd.Parameters.AddWithValue("@domain", WelneDex.TextUtilities.TIN(item.Domain, 200));
                cmd.Parameters.AddWithValue("@project", WelneDex.TextUtilities.TIN(item.Project, 200));
                cmd.Parameters.AddWithValue("@note", item.Note);
                cmd.Parameters.AddWithValue("@client", WelneDex.TextUtilities.TIN(item.Client, 200));
                cmd.Parameters.AddWithValue("@securitylevel", TransferObject.NormalizeSecurity(item.Security));
                cmd.Parameters.AddWithValue("@approved", item.Approved);
                cmd.Parameters.AddWithValue("@next", item.NextFirst);
                cmd.Parameters.AddWithValue("@last", item.PrevLast);
                cmd.Parameters.AddWithValue("@id", item.GlobalID);
                try {
                    con.Open();
                    rowsAffected = cmd.ExecuteNonQuery();
                } catch (Exception ex) {
                    if (con.State == ConnectionState.Open)
                        con.Close();
                    if (ex.ToString().ToLower().Contains("was deadlocked on lock resources") || ex.ToString().ToLower().Contains("timeout expired")) {
                        _systemDAL.SaveErrorLog("Error on TU UPDATE. Database server unable to keep up. Will try again in 30 seconds...");
                        _systemDAL.SaveErrorLog(GetDBLockReport());
                        System.Threading.Thread.Sleep(30000);
                        if (_minorFails < 15) {
                            _minorFails++;
                            if (UpdateTU(item))
                                rowsAffected = 1;
                        } else {
                            _systemDAL.SaveErrorLog("Unable to UPDATE translation unit, database server was not responding.");
                        }
                    } else
                        _systemDAL.SaveErrorLog(ex.ToString());
                }
            }
            if (rowsAffected > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Deletes one row by the numeric ID in Query from the table named by TableName, passed
        /// through TM.InvertServerTableIfNeeded with "TM" appended. Parsing the ID is outside the
        /// try, so a non-numeric Query throws to the caller. Result is "true" whenever the
        /// statement runs, whether or not a row had that ID, and only that path writes an audit
        /// row.
        /// </summary>
        public TransferObject DeleteTU(TransferObject sourceObj) {
            TransferObject outTObj = new TransferObject(sourceObj);
            int id = int.Parse(sourceObj.Query);
            string updatedDbName = TM.InvertServerTableIfNeeded(sourceObj.TableName);
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("DELETE " + updatedDbName + "TM WHERE ID = @id", con)) {
                    con.Open();
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                    LogSecurityAudit(sourceObj, "true");
                    outTObj.Result = "true";
                }
            } catch (Exception) {
                outTObj.Response = ResponseCode.BadQuery;
                outTObj.Result = "false";
            }
            return outTObj;
        }

        /// <summary>
        /// Deletes each item by GlobalID from its server table. Items with a negative ID are
        /// skipped without counting as failures, while ID 0 is attempted. Returns false if any
        /// delete removed nothing or threw; on an error the lock report, not the exception, goes to
        /// the log, and the audit records "True" or "False".
        /// </summary>
        public bool DeleteTUs(TransferObject tObject) {
            bool success = true;
            foreach (TM item in tObject.TmList) {
                try {
                    if (item.GlobalID > -1) {
                        using (SqlConnection con = FluencyDBCon())
                        using (SqlCommand cmd = new SqlCommand("DELETE FROM " + WelneDex.LanguageResource.GetServerSupported(item.TableName, false) + "TM WHERE ID = @id", con)) {
                            cmd.Parameters.AddWithValue("@id", item.GlobalID);
                            con.Open();
                            if (cmd.ExecuteNonQuery() < 1)
                                success = false;
                        }
                    }
                } catch (Exception) {
                    _systemDAL.SaveErrorLog("Error in DeleteTUs: " + GetDBLockReport());
                    success = false;
                }
            }
            LogSecurityAudit(tObject, success.ToString());
            return success;
        }

        /// <summary>
        /// Reads one row by the ID in Query and returns it serialized in Result, with columns
        /// exchanged when TM.ServerTablenameNeedsInvert is true. Result is not set when no row has
        /// that ID, and a non-numeric Query throws before the try.
        /// </summary>
        public TransferObject GetTU(TransferObject sourceObj) {
            TransferObject outTObj = new TransferObject(sourceObj);
            int id = int.Parse(sourceObj.Query);
            string src = "Source";
            string tar = "Target";
            string srcLang = "SrcLang";
            string tarLang = "TarLang";
            string tarLocale = "TarLocale";
            string srcLocale = "SrcLocale";
            if (TM.ServerTablenameNeedsInvert(sourceObj.TableName)) {
                src = "Target";
                tar = "Source";
                srcLang = "TarLang";
                tarLang = "SrcLang";
                tarLocale = "SrcLocale";
                srcLocale = "TarLocale";
            }
            string updatedDbName = TM.InvertServerTableIfNeeded(sourceObj.TableName);
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("SELECT * FROM " + updatedDbName + "TM WHERE ID = @id", con)) {
                    con.Open();
                    cmd.Parameters.AddWithValue("@id", id);
                    using (SqlDataReader reader = cmd.ExecuteReader()) {
                        if (reader.Read()) {
                            TM newItem = new TM(reader, sourceObj.TableName, srcLang, tarLang, srcLocale, tarLocale, src, tar, true);
                            outTObj.Result = WelneDex.Utilities.Serialize<TM>(newItem);
                        }
                        reader.Close();
                    }
                }
                LogSecurityAudit(sourceObj, outTObj.Result);
            } catch (Exception ex) {
                outTObj.Result = ex.ToString();
                outTObj.Response = ResponseCode.BadQuery;
            }
            return outTObj;
        }

        /// <summary>
        /// Runs a client-written SELECT on one TM table. Queries failing QueryFilter or
        /// CheckGetQuery skip the database and set no error code here; a RestrictTableQuery refusal
        /// throws and becomes BadQuery. The named table must equal TM.InvertServerTableIfNeeded of
        /// its first six characters with "TM" appended, compared without case.
        /// </summary>
        public TransferObject GetTMTable(TransferObject sourceObj, bool isJava) {
            TransferObject outObj = new TransferObject(sourceObj);
            if (QueryFilter(sourceObj.Query) && CheckGetQuery(sourceObj.Query)) {
                using (SqlConnection con = FluencyDBCon()) {
                    try {
                        // sourceObj.Query is overwritten with the restricted form, so the audit
                        // below records the query that actually ran, with the caller's condition
                        // bracketed and the security limit added.
                        sourceObj.Query = RestrictTableQuery(sourceObj.Query, table => TM.InvertServerTableIfNeeded(table.Substring(0, Math.Min(6, table.Length))) + "TM", "Security <= " + sourceObj.ClientSecurityLevel);
                        using (SqlCommand cmd = new SqlCommand(sourceObj.Query, con)) {
                            using (SqlDataAdapter adapter = new SqlDataAdapter()) {
                                using (DataTable tmTable = new DataTable("TMTable")) {
                                    adapter.SelectCommand = cmd;
                                    adapter.Fill(tmTable);
                                    // With isJava set, Result holds a TmListWrapper built by
                                    // TmTableToList; otherwise it holds the DataTable serialized
                                    // directly.
                                    if (isJava) {
                                        var tmEntries = TmTableToList(tmTable);
                                        outObj.Result = WelneDex.Utilities.Serialize<FluencyServerCore.JavaProxy.TmListWrapper>(new FluencyServerCore.JavaProxy.TmListWrapper {
                                            Items = tmEntries
                                        });
                                    }
                                    else {
                                        outObj.Result = WelneDex.Utilities.Serialize<DataTable>(tmTable);
                                    }
                                }
                            }
                        }
                        GC.Collect();
                    } catch (Exception ex) {
                        outObj.Response = ResponseCode.BadQuery;
                        outObj.Result = ex.ToString();
                    }
                }
            }
            // The audit runs even when the filters refused the query and nothing was read.
            LogSecurityAudit(sourceObj, sourceObj.Query);
            return outObj;
        }

        /// <summary>
        /// Rewrites the query's languages in place and returns the same object. For most tables
        /// both languages are derived from Dict; for Dicts containing "cucu" or "cuscus", the
        /// SrcLang and TarLang already on the query are kept and only converted to long codes.
        /// </summary>
        private TMQuery VerifyTMQuery(TMQuery query) {
            if (!query.Dict.ToLower().Contains("cucu") && !query.Dict.ToLower().Contains("cuscus")) {
                query.SrcLang = WelneDex.LanguageResource.GetLongCodeFromShortCode(WelneDex.LanguageResource.GetSourceCodeFromAbbreviated(query.Dict));
                query.TarLang = WelneDex.LanguageResource.GetLongCodeFromShortCode(WelneDex.LanguageResource.GetTargetCodeFromAbbreviated(query.Dict));
            } else {
                query.SrcLang = WelneDex.LanguageResource.GetLongCodeFromShortCode(query.SrcLang);
                query.TarLang = WelneDex.LanguageResource.GetLongCodeFromShortCode(query.TarLang);
            }
            return query;
        }

        /// <summary>
        /// Builds the full-text SQL for one search step. When totalWords equals the word count of
        /// sourceText, the step is a whole-text match: the phrase is the whole text and rows come
        /// newest first. Otherwise GetWordsFromText cuts a window of totalWords words starting at
        /// startLoc, falling back to the whole text when that yields nothing. Filters for locale,
        /// project, domain, client and security are appended to the CONTAINS condition.
        /// </summary>
        public string GetSrvrTMQuery(TMQuery queryParams, string sourceText, int startLoc, int totalWords, int security) {
            string dict = queryParams.Dict;
            string sourceLang = queryParams.SrcLang;
            string targLang = queryParams.TarLang;
            string searchPhrase = "";
            string srcColumn = "SourceStr";
            string srclangtarlangsql = "";
            // isDirectMatch is true when the caller asks for as many words as the text holds,
            // which is how the first step of every search requests the whole text.
            int maxWords = WelneDex.Words.WordCountSpecific(sourceLang, sourceText, WelneDex.Words.WordCountMethod.SpaceOrDBLength);
            bool isDirectMatch = totalWords == maxWords;

            // The search column follows the table's orientation, and the locale filter below
            // follows the search column.
            if (TM.ServerTablenameNeedsInvert(dict))
                srcColumn = "TargetStr";
            if (!isDirectMatch) {
                searchPhrase = WelneDex.Words.GetWordsFromText(sourceText, startLoc, totalWords, sourceLang);
                if (searchPhrase == "")
                    searchPhrase = sourceText;
            } else
                searchPhrase = sourceText;
            searchPhrase = WelneDex.TextUtilities.TIN(searchPhrase, 4000);
            dict = TM.CheckTablename(dict);
            dict = WelneDex.LanguageResource.GetServerSupported(dict, false);
            int localTopCount = 500;
            // Short phrases fetch fewer rows: under 5 characters when isLanguageHaveSpace is true
            // for the source language, or under 3 otherwise, gives TOP 30 instead of 500.
            if ((WelneDex.LanguageResource.isLanguageHaveSpace(sourceLang, false) && searchPhrase.Length < 5) || (!WelneDex.LanguageResource.isLanguageHaveSpace(sourceLang, false) && searchPhrase.Length < 3))
                localTopCount = 30;
            srclangtarlangsql = "SELECT TOP " + localTopCount + " * FROM " + dict + "TM WHERE Contains((" + srcColumn + "), N'\"" + AppDoubler(searchPhrase) + "\"')";
            // A single-word whole-text search with isLanguageHaveSpace true also demands equality
            // with the whole column, so a one-word query does not return longer entries that
            // merely contain the word.
            if (WelneDex.LanguageResource.isLanguageHaveSpace(sourceLang, false) && maxWords == 1 && isDirectMatch)
                srclangtarlangsql = srclangtarlangsql + " AND " + srcColumn + " = N'" + AppDoubler(sourceText) + "'";

            string localeColumn;
            // When the search column is TargetStr, the locale filter uses SrcLocale; otherwise it
            // uses TarLocale.
            if (srcColumn.ToLower() == "targetstr")
                localeColumn = "SrcLocale";
            else
                localeColumn = "TarLocale";

            if (dict.ToLower() == "cuscus")
                srclangtarlangsql = srclangtarlangsql + " AND Srclang = '" + WelneDex.LanguageResource.GetLongCodeFromShortCode(sourceLang) + "' AND TarLang = '" + WelneDex.LanguageResource.GetLongCodeFromShortCode(targLang) + "'";
            else if (queryParams.QueryFilters != null) {
                if (!string.IsNullOrEmpty(queryParams.QueryFilters.locale))
                    srclangtarlangsql = srclangtarlangsql + " AND " + localeColumn + " in (" + TMFilters.GetCleanFilterItem(queryParams.QueryFilters.locale) + ")";
                if (!string.IsNullOrEmpty(queryParams.QueryFilters.project))
                    srclangtarlangsql = srclangtarlangsql + " AND Project IN (" + TMFilters.GetCleanFilterItem(queryParams.QueryFilters.project) + ")";
                if (!string.IsNullOrEmpty(queryParams.QueryFilters.domain))
                    srclangtarlangsql = srclangtarlangsql + " AND Domain IN (" + TMFilters.GetCleanFilterItem(queryParams.QueryFilters.domain) + ")";
                if (!_systemDAL.DynamicSettings.RequireTMClientFilter && !string.IsNullOrEmpty(queryParams.QueryFilters.client))
                    srclangtarlangsql = srclangtarlangsql + " AND Client IN (" + TMFilters.GetCleanFilterItem(queryParams.QueryFilters.client) + ")";
            }
            // A required client filter applies to every table, "cuscus" included. A
            // DefaultClientFilter longer than 200 characters is matched by LIKE against
            // TextUtilities.TIN of it with 200, followed by %, and anything shorter by equality.
            if (_systemDAL.DynamicSettings.RequireTMClientFilter && !string.IsNullOrWhiteSpace(queryParams.DefaultClientFilter)) {
                if (queryParams.DefaultClientFilter.Length > 200)
                    srclangtarlangsql = srclangtarlangsql + " AND Client LIKE '" + WelneDex.TextUtilities.TIN(AppDoubler(queryParams.DefaultClientFilter), 200) + "%'";
                else
                    srclangtarlangsql = srclangtarlangsql + " AND Client = '" + AppDoubler(queryParams.DefaultClientFilter) + "'";
            }

            // Every query built here is limited to rows at or below the caller's security level.
            srclangtarlangsql = srclangtarlangsql + " AND Security <= " + security;

            if (isDirectMatch)//When perfectly match, get the latest item
                srclangtarlangsql += " ORDER BY ID DESC";
            return srclangtarlangsql;
        }

        /// <summary>
        /// Scores newSource against orgSource and writes the score into percent even when it
        /// returns false. The minimum is minMatch minus 5, as a fraction: 20 gives 0.15, 95 gives
        /// 0.90, and texts equal ignoring case score 1. When isLanguageHaveSpace is true for dict,
        /// the score is the share of newSource's space-split words found among orgSource's words;
        /// otherwise it is the share of newSource's characters found anywhere in orgSource. In both
        /// cases 0.001 is taken off, and a length-ratio check must also reach the minimum.
        /// </summary>
        private bool IsReasonableMatch(string orgSource, string newSource, int minMatch, string dict, ref double percent) {
            bool result = true;
            try {
                minMatch = minMatch - 5;
                double minRequiredMatch = (double)minMatch / 100;  //Step down to step in lower percentages, compensates fuzzy search removal
                int count = 0;
                if (orgSource.ToLower() == newSource.ToLower()) {
                    percent = 1;
                    return true;
                }
                orgSource = WelneDex.Utilities.DBTextNormalizer(orgSource, true);
                newSource = WelneDex.Utilities.DBTextNormalizer(newSource, true);
                if (WelneDex.LanguageResource.isLanguageHaveSpace(dict, false)) {
                    string[] orgData = orgSource.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] newData = newSource.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> tempList = new List<string>();
                    for (int i = 0; i < orgData.Length; i++) {
                        tempList.Add(orgData[i].Trim());
                    }
                    for (int i = 0; i < newData.Length; i++) {
                        if (tempList.Contains(newData[i]))
                            count++;
                    }
                    // Example: orgSource "the old stone palace" and newSource "the stone palace"
                    // give 3 of 3 words, scored 0.999. The length check (3 + 1) / 4 = 1 passes at
                    // any minimum, so the result is true.
                    double end = (double)count / (double)newData.Length;
                    end = end - .001; //For floating point rounding
                    percent = end;
                    if (end >= minRequiredMatch) {
                        //If second string more reduced than the first one, consider uncommon match (redundant)
                        if (orgData.Length > newData.Length) {
                            // The +1 allows one word of difference. With a 0.90 minimum, a 5-word
                            // candidate against a 10-word text scores 0.999, but (5 + 1) / 10 =
                            // 0.6 fails, so the result is false while percent still reads 0.999.
                            end = (double)(newData.Length + 1) / (double)orgData.Length;
                            if (end < minRequiredMatch)
                                result = false;
                        } else {
                            end = (double)(orgData.Length + 1) / (double)newData.Length;
                            if (end < minRequiredMatch)
                                result = false;
                        }
                    } else
                        result = false;
                } else {
                    // The character test counts repeats: newSource "aaa" against "a" scores 3/3,
                    // then the length check gives 1/3 and fails any minimum above that. An empty
                    // newSource gives 0/0, NaN, which fails every comparison, so the result is
                    // false and percent is NaN.
                    for (int i = 0; i < newSource.Length; i++) {
                        if (orgSource.Contains(newSource[i].ToString()))
                            count++;
                    }
                    double end = (double)count / (double)newSource.Length;
                    end = end - .001;
                    percent = end;
                    if (end >= minRequiredMatch) {
                        //If second string more reduced than the first one, consider uncommon match (redundant)
                        if (newSource.Length > orgSource.Length) {
                            // Here the ratio has no +1, and a failure returns at once.
                            end = (double)orgSource.Length / (double)newSource.Length;
                            if (end < minRequiredMatch)
                                return false;
                        } else {
                            end = (double)newSource.Length / (double)orgSource.Length;
                            if (end < minRequiredMatch)
                                return false;
                        }
                    } else
                        result = false;
                }
            } catch { }
            return result;
        }

        /// <summary>
        /// Used by CheckTU, so stored and incoming texts compare equal when they differ only in
        /// tags. Old-style tags are converted first, then every TagCodesWithSpaceAfter match is
        /// removed and the ends are trimmed.
        /// </summary>
        private string RemoveTMTags(string text) {
            text = TagManager.ConvertOldTagsToNew(text);
            text = WelneDex.TagRegex.TagCodesWithSpaceAfter.Replace(text, new MatchEvaluator((Match m) => {
                return "";
            }));
            return text.Trim();
        }

        /// <summary>
        /// Copies each row into a TmEntry by exact, case-sensitive column name, so a column named
        /// "username" instead of "Username" is left unset and unknown columns are ignored. DBNull
        /// becomes null first, which string and nullable fields accept. A null in ID, CreationDate,
        /// ChangeDate, Approved, Security or rowguid throws on unboxing, and GetTMTable then
        /// reports BadQuery.
        /// </summary>
        private List<FluencyServerCore.JavaProxy.TmEntry> TmTableToList(DataTable tmTable) {
            List<FluencyServerCore.JavaProxy.TmEntry> tmList = new List<FluencyServerCore.JavaProxy.TmEntry>(tmTable.Rows.Count);
            foreach (DataRow row in tmTable.Rows) {
                FluencyServerCore.JavaProxy.TmEntry item = new FluencyServerCore.JavaProxy.TmEntry();
                foreach (DataColumn cell in tmTable.Columns) {
                    object value = row[cell];
                    if (value == DBNull.Value)
                        value = null;
                    switch (cell.ColumnName) {
                        case "ID":
                            item.ID = (int)value;
                            break;
                        case "GlobalID":
                            item.GlobalID = (int?)value;
                            break;
                        case "Source":
                            item.Source = (string)value;
                            break;
                        case "SourceStr":
                            item.SourceStr = (string)value;
                            break;
                        case "Target":
                            item.Target = (string)value;
                            break;
                        case "TargetStr":
                            item.TargetStr = (string)value;
                            break;
                        case "SrcLocale":
                            item.SrcLocale = (string)value;
                            break;
                        case "TarLocale":
                            item.TarLocale = (string)value;
                            break;
                        case "Project":
                            item.Project = (string)value;
                            break;
                        case "Client":
                            item.Client = (string)value;
                            break;
                        case "Domain":
                            item.Domain = (string)value;
                            break;
                        case "Notes":
                            item.Notes = (string)value;
                            break;
                        case "PropertyType":
                            item.PropertyType = (string)value;
                            break;
                        case "CreationDate":
                            item.CreationDate = ((DateTime)value);
                            break;
                        case "ChangeDate":
                            item.ChangeDate = ((DateTime)value);
                            break;
                        case "CreationID":
                            item.CreationID = (string)value;
                            break;
                        case "Approved":
                            item.Approved = ((bool)value);
                            break;
                        case "Security":
                            item.Security = (int)value;
                            break;
                        case "Username":
                            item.Username = (string)value;
                            break;
                        case "NextFirst":
                            item.NextFirst = (string)value;
                            break;
                        case "PrevLast":
                            item.PrevLast = (string)value;
                            break;
                        case "SrcLang":
                            item.SrcLang = (string)value;
                            break;
                        case "TarLang":
                            item.TarLang = (string)value;
                            break;
                        case "rowguid":
                            item.rowguid = (Guid)value;
                            break;
                        default:
                            break;
                    }
                }
                tmList.Add(item);
            }
            return tmList;
        }
        #endregion

        #region Terms
        /// <summary>
        /// Upserts each term. It fills missing languages from Tablename, maps Tablename through
        /// GetServerSupported, and looks for a row with matching term, gloss and username (and
        /// languages for "cuscus"). It then updates the first match by its ID or inserts a new row.
        /// Term and gloss are matched with LIKE, so % or _ inside them act as wildcards; per-term
        /// errors are logged and the loop moves on.
        /// </summary>
        public string ImportTerms(TransferObject tObj) {
            bool error = false;
            using (SqlConnection con = FluencyDBConMulti()) {
                con.Open();
                foreach (Term unit in tObj.TermList) {
                    using (SqlCommand cmd = con.CreateCommand()) {
                        try {
                            if (unit.SrcLang == "" || unit.TarLang == "") {
                                unit.SrcLang = WelneDex.LanguageResource.GetSourceCodeFromAbbreviated(unit.Tablename);
                                unit.TarLang = WelneDex.LanguageResource.GetTargetCodeFromAbbreviated(unit.Tablename);
                            }
                            // The caller's Term objects are changed in place: their languages and
                            // Tablename keep the rewritten values after the call.
                            unit.Tablename = WelneDex.LanguageResource.GetServerSupported(unit.Tablename, true);
                            if (unit.Tablename.ToLower() == "cuscus") {
                                cmd.CommandText = "SELECT * FROM " + unit.Tablename + " WHERE Term LIKE @term AND Gloss LIKE @gloss AND Username = @username AND srclang = @srclang AND tarlang = @tarlang";
                                cmd.Parameters.AddWithValue("@srclang", unit.SrcLang);
                                cmd.Parameters.AddWithValue("@tarlang", unit.TarLang);
                            } else {
                                cmd.CommandText = "SELECT * FROM " + unit.Tablename + " Where Term LIKE @term AND Gloss LIKE @gloss AND Username = @username";
                            }
                            cmd.Parameters.AddWithValue("@term", unit.tErm);
                            cmd.Parameters.AddWithValue("@gloss", unit.Gloss);
                            cmd.Parameters.AddWithValue("@username", unit.Username);
                            using (SqlDataReader reader = cmd.ExecuteReader()) {
                                // UpdateTerm and InsertTerm open their own connections while this
                                // reader is still open, and only the first matching row's ID is
                                // used.
                                if (reader.HasRows) {
                                    reader.Read();
                                    unit.GlobalID = Convert.ToInt32(reader["ID"].ToString());
                                    UpdateTerm(unit);
                                } else {
                                    InsertTerm(unit);
                                }
                            }
                        } catch (Exception ex) {
                            _systemDAL.SaveErrorLog("Error in Import Terms: " + ex.ToString());
                        }
                    }
                }
            }
            if (!error)
                return "Success";
            return "Server error";
        }

        /// <summary>
        /// Inserts every term regardless of earlier failures. Result is "Success", or "Server
        /// Error" with BadQuery, and the audit records that word.
        /// </summary>
        public TransferObject InsertTerms(TransferObject sourceObj) {
            TransferObject outTObj = new TransferObject(sourceObj);
            try {
                bool error = false;
                foreach (Term item in sourceObj.TermList) {
                    if (!InsertTerm(item)) {
                        error = true;
                    }
                }
                if (error) {
                    outTObj.Result = "Server Error";
                    outTObj.Response = ResponseCode.BadQuery;
                } else {
                    outTObj.Result = "Success";
                }
                LogSecurityAudit(sourceObj, outTObj.Result);
            } catch (Exception ex) {
                outTObj.Result = ex.ToString();
                outTObj.Response = ResponseCode.BadQuery;
                _systemDAL.SaveErrorLog("Error in Import Terms: " + ex.ToString());
            }
            return outTObj;
        }

        /// <summary>
        /// Inserts one term as unapproved with normalized security, after the same language and
        /// table-name fill as ImportTerms, and returns false on any exception. An error whose text
        /// mentions srclocale is logged with a hint that the table lacks that column.
        /// </summary>
        public bool InsertTerm(Term term) {
            try {
                using (SqlConnection con = FluencyDBCon()) {
                    if (term.SrcLang == "" || term.TarLang == "") {
                        term.SrcLang = WelneDex.LanguageResource.GetSourceCodeFromAbbreviated(term.Tablename);
                        term.TarLang = WelneDex.LanguageResource.GetTargetCodeFromAbbreviated(term.Tablename);
                    }
                    term.Tablename = WelneDex.LanguageResource.GetServerSupported(term.Tablename, true);
                    using (SqlCommand cmd = new SqlCommand("INSERT INTO " + term.Tablename + " (Term, Gloss, Definition, UserName, SrcLocale, Locale, Domain, Project, PoS, TermType, Client, Source, Notes, SrcLang, TarLang, Approved, security) VALUES (@term,@gloss,@definition, @username, @srclocale, @locale, @domain, @project, @pos, @termtype, @client, @source, @notes,@srclang,@tarlang, 0, @securitylevel)", con)) {
                        cmd.Parameters.AddWithValue("@term", term.tErm);
                        cmd.Parameters.AddWithValue("@gloss", term.Gloss);
                        cmd.Parameters.AddWithValue("@definition", term.Definition);
                        cmd.Parameters.AddWithValue("@username", WelneDex.TextUtilities.TIN(term.Username, 100));
                        cmd.Parameters.AddWithValue("@srclocale", WelneDex.TextUtilities.TIN(term.SrcLocale, 100));
                        cmd.Parameters.AddWithValue("@locale", WelneDex.TextUtilities.TIN(term.Locale, 100));
                        cmd.Parameters.AddWithValue("@domain", WelneDex.TextUtilities.TIN(term.Domain, 100));
                        cmd.Parameters.AddWithValue("@project", WelneDex.TextUtilities.TIN(term.Project, 100));
                        cmd.Parameters.AddWithValue("@pos", WelneDex.TextUtilities.TIN(term.Pos, 100));
                        cmd.Parameters.AddWithValue("@termtype", WelneDex.TextUtilities.TIN(term.TermType, 50));
                        cmd.Parameters.AddWithValue("@client", WelneDex.TextUtilities.TIN(term.Client, 200));
                        cmd.Parameters.AddWithValue("@source", term.Source);
                        cmd.Parameters.AddWithValue("@notes", term.Notes);
                        cmd.Parameters.AddWithValue("@srclang", term.SrcLang);
                        cmd.Parameters.AddWithValue("@tarlang", term.TarLang);
                        cmd.Parameters.AddWithValue("@securitylevel", TransferObject.NormalizeSecurity(term.Security));
                        con.Open();
                        cmd.ExecuteNonQuery();
                        con.Close();
                    }
                }
                return true;
            } catch (Exception ex) {
                if (ex.ToString().ToLower().Contains("srclocale")) {
                    _systemDAL.SaveErrorLog("Error in Insert term, you need to update your database schema to include SrcLocale in the " + term.Tablename + " table: " + ex.ToString());
                } else {
                    _systemDAL.SaveErrorLog("Error in Insert term: " + ex.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Updates each term by GlobalID; Result is "Success" only when every UpdateTerm call
        /// returned true.
        /// </summary>
        public TransferObject UpdateTerms(TransferObject tObj) {
            TransferObject outTObj = new TransferObject(tObj);
            bool error = false;
            try {
                foreach (Term term in tObj.TermList) {
                    if (!UpdateTerm(term)) {
                        error = true;
                    }
                }
                if (error) {
                    outTObj.Result = "Server error";
                    outTObj.Response = ResponseCode.BadQuery;
                } else {
                    outTObj.Result = "Success";
                }
                LogSecurityAudit(tObj, outTObj.Result);
            } catch (Exception ex) {
                outTObj.Result = ex.ToString();
                outTObj.Response = ResponseCode.BadQuery;
            }
            return outTObj;
        }

        /// <summary>
        /// Updates all columns of the row with ID = GlobalID, Approved included. Returns true once
        /// the statement runs, even when no row had that ID, and false only on an exception, logged
        /// with the same srclocale hint as InsertTerm.
        /// </summary>
        public bool UpdateTerm(Term term) {
            try {
                using (SqlConnection con = FluencyDBCon()) {
                    if (term.SrcLang == "" || term.TarLang == "") {
                        term.SrcLang = WelneDex.LanguageResource.GetSourceCodeFromAbbreviated(term.Tablename);
                        term.TarLang = WelneDex.LanguageResource.GetTargetCodeFromAbbreviated(term.Tablename);
                    }
                    term.Tablename = WelneDex.LanguageResource.GetServerSupported(term.Tablename, true);
                    using (SqlCommand cmd = new SqlCommand("UPDATE " + term.Tablename + " SET Term = @term, Gloss = @gloss, Definition = @definition, UserName = @username, SrcLocale = @srclocale, Locale = @locale, Domain = @domain, Project = @project, PoS = @pos, TermType = @termtype, Client = @client, Source = @source, Notes = @notes, SrcLang = @srclang, TarLang = @tarlang, Approved = @approved, security = @security WHERE ID = @globalid", con)) {
                        cmd.Parameters.AddWithValue("@term", term.tErm);
                        cmd.Parameters.AddWithValue("@gloss", term.Gloss);
                        cmd.Parameters.AddWithValue("@definition", term.Definition);
                        cmd.Parameters.AddWithValue("@username", WelneDex.TextUtilities.TIN(term.Username, 100));
                        cmd.Parameters.AddWithValue("@srclocale", WelneDex.TextUtilities.TIN(term.SrcLocale, 100));
                        cmd.Parameters.AddWithValue("@locale", WelneDex.TextUtilities.TIN(term.Locale, 100));
                        cmd.Parameters.AddWithValue("@domain", WelneDex.TextUtilities.TIN(term.Domain, 100));
                        cmd.Parameters.AddWithValue("@project", WelneDex.TextUtilities.TIN(term.Project, 100));
                        cmd.Parameters.AddWithValue("@pos", WelneDex.TextUtilities.TIN(term.Pos, 100));
                        cmd.Parameters.AddWithValue("@termtype", WelneDex.TextUtilities.TIN(term.TermType, 50));
                        cmd.Parameters.AddWithValue("@client", WelneDex.TextUtilities.TIN(term.Client, 200));
                        cmd.Parameters.AddWithValue("@source", term.Source);
                        cmd.Parameters.AddWithValue("@notes", term.Notes);
                        cmd.Parameters.AddWithValue("@srclang", term.SrcLang);
                        cmd.Parameters.AddWithValue("@tarlang", term.TarLang);
                        cmd.Parameters.AddWithValue("@approved", term.Approved);
                        cmd.Parameters.AddWithValue("@security", TransferObject.NormalizeSecurity(term.Security));
                        cmd.Parameters.AddWithValue("@globalid", term.GlobalID);
                        con.Open();
                        cmd.ExecuteNonQuery();
                        con.Close();
                        return true;
                    }
                }
            } catch (Exception ex) {
                if (ex.ToString().ToLower().Contains("srclocale")) {
                    _systemDAL.SaveErrorLog("Error in Update term, you need to update your database schema to include SrcLocale in the " + term.Tablename + " table: " + ex.ToString());
                } else {
                    _systemDAL.SaveErrorLog("Error in Update term: " + ex.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes each term by GlobalID on one connection. The first exception stops the loop with
        /// earlier deletes kept, and Result then holds the exception text; only the success path is
        /// audited.
        /// </summary>
        public TransferObject DeleteTerms(TransferObject tObj) {
            TransferObject outTObj = new TransferObject(tObj);
            try {
                using (SqlConnection con = FluencyDBConMulti()) {
                    con.Open();
                    foreach (Term item in tObj.TermList) {
                        using (SqlCommand cmd = con.CreateCommand()) {
                            cmd.CommandText = "DELETE FROM " + WelneDex.LanguageResource.GetServerSupported(item.Tablename, true) + " WHERE ID = @id";
                            cmd.Parameters.AddWithValue("@id", item.GlobalID);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                outTObj.Result = "Success";
                LogSecurityAudit(tObj, outTObj.Result);
            }
            catch (Exception ex) {
                outTObj.Response = ResponseCode.BadQuery;
                outTObj.Result = ex.ToString();
                _systemDAL.SaveErrorLog("Delete Terms exception: " + ex.ToString());
            }
            return outTObj;
        }

        /// <summary>
        /// Deletes by ID from the server table for srcLang + tarLang, with the ID passed as a
        /// string parameter. Returns "Success" or "Server error".
        /// </summary>
        public string DeleteTerm(string srcLang, string tarLang, string id) {
            bool error = false;
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("DELETE FROM " + WelneDex.LanguageResource.GetServerSupported(srcLang + tarLang, true) + " WHERE ID = @id", con)) {
                    con.Open();
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Delete Term exception: " + ex.ToString());
                error = true;
            }
            if (!error)
                return "Success";
            return "Server error";
        }

        /// <summary>
        /// Runs a client-written SELECT on one term table. QueryFilter and CheckGetQuery must
        /// accept it, and RestrictTableQuery requires the named table to equal its
        /// GetServerSupported form and adds the security restriction. A refused query sets "Invalid
        /// query", and the audit always records sourceObj.Query, rewritten when the restriction was
        /// applied.
        /// </summary>
        public TransferObject GetTermTableSingle(TransferObject sourceObj, bool isJava) {
            TransferObject outTObj = new TransferObject(sourceObj);
            using (SqlConnection con = FluencyDBCon()) {
                if (QueryFilter(sourceObj.Query) && CheckGetQuery(sourceObj.Query)) {
                    using (SqlDataAdapter adapter = new SqlDataAdapter()) {
                        using (DataTable table = new DataTable("TerminologyTable")) {
                            try {
                                sourceObj.Query = RestrictTableQuery(sourceObj.Query, table => WelneDex.LanguageResource.GetServerSupported(table, true), "security <= " + sourceObj.ClientSecurityLevel);
                                using (SqlCommand cmd = new SqlCommand(sourceObj.Query, con)) {
                                    adapter.SelectCommand = cmd;
                                    adapter.Fill(table);
                                }
                                if (isJava) {
                                    var termEntries = TerminologyTableToList(table);
                                    outTObj.Result = WelneDex.Utilities.Serialize<FluencyServerCore.JavaProxy.TerminologyListWrapper>(new FluencyServerCore.JavaProxy.TerminologyListWrapper
                                    {
                                        Items = termEntries
                                    });
                                }
                                else {
                                    outTObj.Result = WelneDex.Utilities.Serialize<DataTable>(table);
                                }
                            } catch (Exception ex) {
                                outTObj.Response = ResponseCode.BadQuery;
                                outTObj.Result = ex.ToString();
                                _systemDAL.SaveErrorLog("Error in get Term Table single: " + ex.ToString());
                            }
                        }
                    }
                } else {
                    outTObj.Response = ResponseCode.BadQuery;
                    outTObj.Result = "Invalid query";
                }
            }
            LogSecurityAudit(sourceObj, sourceObj.Query);
            return outTObj;
        }

        /// <summary>
        /// Works like GetTermTableSingle, but when approval is required only approved rows are
        /// returned, and the audit is written only after a successful read.
        /// </summary>
        public TransferObject GetTermTableAll(TransferObject sourceObj, bool isJava) {
            TransferObject outObj = new TransferObject(sourceObj);
            if (QueryFilter(sourceObj.Query) && CheckGetQuery(sourceObj.Query)) {
                using (SqlConnection con = FluencyDBCon()) {
                    using (SqlDataAdapter adapter = new SqlDataAdapter()) {
                        using (DataTable table = new DataTable("TerminologyTable")) {
                            try {
                                string restriction = "Security <= " + sourceObj.ClientSecurityLevel;
                                if (_systemDAL.DynamicSettings != null && _systemDAL.DynamicSettings.RequireApproval)//Simple concordance can't handle unapproved
                                    restriction += " AND Approved = 1";
                                sourceObj.Query = RestrictTableQuery(sourceObj.Query, table => WelneDex.LanguageResource.GetServerSupported(table, true), restriction);
                                using (SqlCommand cmd = new SqlCommand(sourceObj.Query, con)) {
                                    adapter.SelectCommand = cmd;
                                    adapter.Fill(table);
                                }
                                if (isJava) {
                                    var termEntries = TerminologyTableToList(table);
                                    outObj.Result = WelneDex.Utilities.Serialize<FluencyServerCore.JavaProxy.TerminologyListWrapper>(new FluencyServerCore.JavaProxy.TerminologyListWrapper
                                    {
                                        Items = termEntries
                                    });
                                }
                                else {
                                    outObj.Result = WelneDex.Utilities.Serialize<DataTable>(table);
                                }
                                LogSecurityAudit(sourceObj, sourceObj.Query);
                            } catch (Exception ex) {
                                outObj.Response = ResponseCode.BadQuery;
                                outObj.Result = ex.ToString();
                                _systemDAL.SaveErrorLog("Error in get Term table all: " + ex.ToString() + "\nQuery: " + sourceObj.Query);
                            }
                        }
                    }
                }
            } else {
                outObj.Response = ResponseCode.BadQuery;
                outObj.Result = "Invalid query";
            }
            return outObj;
        }

        /// <summary>
        /// Copies rows into TerminologyItem objects by exact column name: "PoS" and "POS" both feed
        /// POS, and the target language column must be named "Tarlang". DBNull is not converted
        /// here. A null SrcLocale is skipped, but a null in any other mapped column throws on its
        /// cast, and the calling handler reports BadQuery.
        /// </summary>
        private List<FluencyServerCore.JavaProxy.TerminologyItem> TerminologyTableToList(DataTable termTable) {
            List<FluencyServerCore.JavaProxy.TerminologyItem> termList = new List<FluencyServerCore.JavaProxy.TerminologyItem>(termTable.Rows.Count);
            foreach (DataRow row in termTable.Rows) {
                FluencyServerCore.JavaProxy.TerminologyItem item = new FluencyServerCore.JavaProxy.TerminologyItem();
                foreach (DataColumn cell in termTable.Columns) {
                    object value = row[cell];
                    switch (cell.ColumnName) {
                        case "ID":
                            item.ID = (int)value;
                            break;
                        case "Term":
                            item.Term = (string)value;
                            break;
                        case "TermType":
                            item.TermType = (string)value;
                            break;
                        case "Gloss":
                            item.Gloss = (string)value;
                            break;
                        case "Definition":
                            item.Definition = (string)value;
                            break;
                        case "SrcLocale":
                            if (value == DBNull.Value)
                                break;
                            item.SrcLocale = (string)value;
                            break;
                        case "Locale":
                            item.Locale = (string)value;
                            break;
                        case "Domain":
                            item.Domain = (string)value;
                            break;
                        case "Client":
                            item.Client = (string)value;
                            break;
                        case "Notes":
                            item.Notes = (string)value;
                            break;
                        case "Source":
                            item.Source = (string)value;
                            break;
                        case "PoS":
                        case "POS":
                            item.POS = (string)value;
                            break;
                        case "UserName":
                            item.UserName = (string)value;
                            break;
                        case "Project":
                            item.Project = (string)value;
                            break;
                        case "SrcLang":
                            item.SrcLang = (string)value;
                            break;
                        case "Tarlang":
                            item.Tarlang = (string)value;
                            break;
                        case "Approved":
                            item.Approved = (bool)value;
                            break;
                        case "Security":
                            item.Security = (int)value;
                            break;
                        default:
                            break;
                    }
                }
                termList.Add(item);
            }
            return termList;
        }
        #endregion

        #region BWTerms
        /// <summary>
        /// Reads a client-written SELECT on the blacklist or whitelist table. BWTable serves as the
        /// table check, so any other table name throws and comes back as BadQuery. Rows go both
        /// into BwList and, serialized, into Result; at Full audit level the whole serialized table
        /// is logged, otherwise only the query.
        /// </summary>
        public TransferObject GetTermBlackWhiteListTable(TransferObject sourceObj) {
            TransferObject outTObj = new TransferObject(sourceObj);
            if (QueryFilter(sourceObj.Query) && CheckGetQuery(sourceObj.Query)) {
                using (SqlConnection con = FluencyDBCon()) {
                    using (SqlDataAdapter adapter = new SqlDataAdapter())
                    using (DataTable table = new DataTable("ListTable")) {
                        try {
                            sourceObj.Query = RestrictTableQuery(sourceObj.Query, BWTable, "Security <= " + sourceObj.ClientSecurityLevel);
                            using (SqlCommand cmd = new SqlCommand(sourceObj.Query, con)) {
                                adapter.SelectCommand = cmd;
                                adapter.Fill(table);
                            }
                            outTObj.BwList.AddRange(BlackWhiteTableToList(table));
                            outTObj.Result = WelneDex.Utilities.Serialize<DataTable>(table);
                            if (_systemDAL.ServerSettings._auditLevel == ServerConfig.AuditLevel.Full) {
                                LogSecurityAudit(sourceObj, outTObj.Result);
                            } else
                                LogSecurityAudit(sourceObj, sourceObj.Query);
                        } catch (Exception ex) {
                            _systemDAL.SaveErrorLog("Get Black White terms error: " + ex.ToString());
                            outTObj.Response = ResponseCode.BadQuery;
                            outTObj.Result = ex.ToString();
                        }
                    }
                }
            } else {
                outTObj.Response = ResponseCode.BadQuery;
                outTObj.Result = "Invalid query";
            }

            return outTObj;
        }

        /// <summary>
        /// Maps rows by exact column name. There is no DBNull handling, so a null in any mapped
        /// column throws on its cast.
        /// </summary>
        private List<BlackWhiteTerm> BlackWhiteTableToList(DataTable table) {
            List<BlackWhiteTerm> list = new List<BlackWhiteTerm>(table.Rows.Count);
            foreach (DataRow row in table.Rows) {
                BlackWhiteTerm item = new BlackWhiteTerm();
                foreach (DataColumn cell in table.Columns) {
                    object value = row[cell];
                    string columnName = cell.ColumnName;
                    switch (columnName) {
                        case "ID":
                            item.ID = (int)value;
                            break;
                        case "Source":
                            item.Source = (string)value;
                            break;
                        case "Target":
                            item.Target = (string)value;
                            break;
                        case "Notes":
                            item.Notes = (string)value;
                            break;
                        case "SrcLang":
                            item.SrcLang = (string)value;
                            break;
                        case "TarLang":
                            item.TarLang = (string)value;
                            break;
                        case "SrcLoc":
                            item.SrcLoc = (string)value;
                            break;
                        case "TarLoc":
                            item.TarLoc = (string)value;
                            break;
                        case "Client":
                            item.Client = (string)value;
                            break;
                        case "Domain":
                            item.Domain = (string)value;
                            break;
                        case "Project":
                            item.Project = (string)value;
                            break;
                        case "Security":
                            item.Security = (int)value;
                            break;
                        default:
                            break;
                    }
                }
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Upserts black/white list entries: a row with the same trimmed source and target and the
        /// same languages is updated by its ID, and otherwise a new row is inserted. A table name
        /// other than blacklist or whitelist throws inside the try, is logged, and makes the reply
        /// "Server error".
        /// </summary>
        public string ImportBWTerms(TransferObject tObj) {
            bool error = false;
            using (SqlConnection con = FluencyDBConMulti()) {
                con.Open();
                foreach (BlackWhiteTerm unit in tObj.BwList) {
                    // CheckForBWNulls fills the object it receives and returns it, so tempUnit and
                    // unit are one instance with nulls replaced by empty strings.
                    BlackWhiteTerm tempUnit = CheckForBWNulls(unit);
                    using (SqlCommand cmd = con.CreateCommand()) {
                        try {
                            cmd.CommandText = "SELECT * FROM " + BWTable(unit.Tablename) + " WHERE Source = @source and Target = @target and srclang = @srclang and tarlang = @tarlang";
                            cmd.Parameters.AddWithValue("@source", tempUnit.Source.Trim());
                            cmd.Parameters.AddWithValue("@target", tempUnit.Target.Trim());
                            cmd.Parameters.AddWithValue("@srclang", tempUnit.SrcLang);
                            cmd.Parameters.AddWithValue("@tarlang", tempUnit.TarLang);
                            using (SqlDataReader reader = cmd.ExecuteReader()) {
                                if (reader.HasRows) {
                                    reader.Read();
                                    unit.ID = Convert.ToInt32(reader["ID"].ToString());
                                    UpdateBWTerm(unit);
                                } else {
                                    InsertBWTerm(unit);
                                }
                            }
                        } catch (Exception ex) {
                            error = true;
                            _systemDAL.SaveErrorLog("Import Black White terms error: " + ex.ToString());
                        }
                    }
                }
            }
            if (!error)
                return "Success";
            return "Server error";

        }

        /// <summary>
        /// Inserts every entry and reports "Server error" with BadQuery if any insert failed; the
        /// audit records the word.
        /// </summary>
        public TransferObject InsertBWTerms(TransferObject tObj) {
            TransferObject outTObj = new TransferObject(tObj);
            bool error = false;
            foreach (BlackWhiteTerm item in tObj.BwList) {
                if (!InsertBWTerm(item))
                    error = true;
            }
            if (error) {
                outTObj.Result = "Server error";
                outTObj.Response = ResponseCode.BadQuery;
            } else {
                outTObj.Result = "Success";
            }
            LogSecurityAudit(tObj, outTObj.Result);
            return outTObj;
        }

        /// <summary>
        /// Source and target are trimmed and nulls replaced before the insert. An invalid table
        /// name makes BWTable throw inside the try, giving false.
        /// </summary>
        public bool InsertBWTerm(BlackWhiteTerm term) {
            term = CheckForBWNulls(term);
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("INSERT INTO " + BWTable(term.Tablename) + " (Source, Target, Notes, SrcLang, TarLang, SrcLoc, TarLoc, Client, Domain, Project, Security) Values(@source, @target, @notes, @srclang, @tarlang, @srcloc, @tarloc, @client, @domain, @project, @security)", con)) {
                    cmd.Parameters.AddWithValue("@source", term.Source.Trim());
                    cmd.Parameters.AddWithValue("@target", term.Target.Trim());
                    cmd.Parameters.AddWithValue("@notes", term.Notes);
                    cmd.Parameters.AddWithValue("@srclang", term.SrcLang);
                    cmd.Parameters.AddWithValue("@tarlang", term.TarLang);
                    cmd.Parameters.AddWithValue("@srcloc", term.SrcLoc);
                    cmd.Parameters.AddWithValue("@tarloc", term.TarLoc);
                    cmd.Parameters.AddWithValue("@client", term.Client);
                    cmd.Parameters.AddWithValue("@domain", term.Domain);
                    cmd.Parameters.AddWithValue("@project", term.Project);
                    cmd.Parameters.AddWithValue("@security", TransferObject.NormalizeSecurity(term.Security));
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                    return true;
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Insert BW terms error: " + ex.ToString());
                return false;
            }
        }

        public TransferObject UpdateBWTerms(TransferObject sourceObj) {
            TransferObject outTObj = new TransferObject(sourceObj);
            bool error = false;
            try {
                foreach (BlackWhiteTerm term in sourceObj.BwList) {
                    if (!UpdateBWTerm(term))
                        error = true;
                }
                if (error) {
                    outTObj.Result = "Server error";
                    outTObj.Response = ResponseCode.BadQuery;
                } else
                    outTObj.Result = "Success";
                LogSecurityAudit(sourceObj, outTObj.Result);
            } catch (Exception ex) {
                outTObj.Result = ex.ToString();
                outTObj.Response = ResponseCode.BadQuery;
            }
            return outTObj;
        }

        /// <summary>
        /// Updates the row with ID = term.ID and returns true once the statement runs, even when no
        /// row had that ID.
        /// </summary>
        public bool UpdateBWTerm(BlackWhiteTerm term) {
            term = CheckForBWNulls(term);
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("UPDATE " + BWTable(term.Tablename) + " Set Source = @source, Target = @target, Notes = @notes, SrcLang = @srclang, Tarlang = @tarlang, SrcLoc = @srcloc, TarLoc = @tarloc, client = @client, Domain = @domain, Project = @project, Security = @security where ID = @id", con)) {
                    cmd.Parameters.AddWithValue("@id", term.ID);
                    cmd.Parameters.AddWithValue("@source", term.Source.Trim());
                    cmd.Parameters.AddWithValue("@target", term.Target.Trim());
                    cmd.Parameters.AddWithValue("@notes", term.Notes);
                    cmd.Parameters.AddWithValue("@srclang", term.SrcLang);
                    cmd.Parameters.AddWithValue("@tarlang", term.TarLang);
                    cmd.Parameters.AddWithValue("@srcloc", term.SrcLoc);
                    cmd.Parameters.AddWithValue("@tarloc", term.TarLoc);
                    cmd.Parameters.AddWithValue("@client", term.Client);
                    cmd.Parameters.AddWithValue("@domain", term.Domain);
                    cmd.Parameters.AddWithValue("@project", term.Project);
                    cmd.Parameters.AddWithValue("@security", TransferObject.NormalizeSecurity(term.Security));
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                    return true;
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Update BW terms error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes each entry by ID on one connection; the first exception stops the loop with
        /// earlier deletes kept. No audit row is written here.
        /// </summary>
        public TransferObject DeleteBWTerms(TransferObject sourceObj) {
            TransferObject outTObj = new TransferObject(sourceObj);
            try {
                using (SqlConnection con = FluencyDBConMulti()) {
                    con.Open();
                    foreach (BlackWhiteTerm item in sourceObj.BwList) {
                        using (SqlCommand cmd = con.CreateCommand()) {
                            cmd.CommandText = "DELETE FROM " + BWTable(item.Tablename) + " WHERE ID = @id";
                            cmd.Parameters.AddWithValue("@id", item.ID);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                outTObj.Result = "Success";
            } catch (Exception ex) {
                outTObj.Result = ex.ToString();
                outTObj.Response = ResponseCode.BadQuery;
                _systemDAL.SaveErrorLog("Delete BW Terms exception: " + ex.ToString());
            }
            return outTObj;
        }

        /// <summary>
        /// Single-row delete with the table name checked by BWTable; a refused name is logged and
        /// returns "Server error".
        /// </summary>
        public string DeleteBWTerm(string table, string id) {
            bool error = false;
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("delete from " + BWTable(table) + " where ID = @id", con)) {
                    con.Open();
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Delete BW Term exception: " + ex.ToString());
                error = true;
            }
            if (!error)
                return "Success";
            return "Server error";
        }

        /// <summary>
        /// Replaces null text fields with empty strings on the object itself and returns that same
        /// object; ID and Security are left as they are.
        /// </summary>
        private BlackWhiteTerm CheckForBWNulls(BlackWhiteTerm term) {
            if (term.Client == null)
                term.Client = "";
            if (term.Domain == null)
                term.Domain = "";
            if (term.Notes == null)
                term.Notes = "";
            if (term.Project == null)
                term.Project = "";
            if (term.Source == null)
                term.Source = "";
            if (term.SrcLang == null)
                term.SrcLang = "";
            if (term.SrcLoc == null)
                term.SrcLoc = "";
            if (term.Target == null)
                term.Target = "";
            if (term.TarLang == null)
                term.TarLang = "";
            if (term.TarLoc == null)
                term.TarLoc = "";
            return term;
        }

        /// <summary>
        /// Accepts only blacklist or whitelist, ignoring case, and returns the name unchanged;
        /// anything else, null included, throws. Because it returns its input, it also serves as
        /// the knownTable check in RestrictTableQuery, which then passes for those two names only.
        /// </summary>
        private static string BWTable(string table) {
            if (table == null || (table.ToLower() != "blacklist" && table.ToLower() != "whitelist"))
                throw new ArgumentException("Not a black or white list table: " + table);
            return table;
        }
        #endregion
        #region StyleGuides
        /// <summary>
        /// Lists style rules. Query, when given, is normalized and matched with LIKE anywhere in
        /// SearchContent, and the request's Result field, when given, selects one Category. Both
        /// may combine, and when neither is given every rule is returned.
        /// </summary>
        public TransferObject SearchRules(TransferObject tObj) {
            TransferObject outTObj = new TransferObject(tObj);
            bool hasSearchText = false;
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = con.CreateCommand()) {
                    if (!string.IsNullOrEmpty(tObj.Query) || !string.IsNullOrEmpty(tObj.Result)) {
                        string sql = "SELECT * FROM Rules WHERE ";
                        if (!string.IsNullOrEmpty(tObj.Query)) {
                            sql += "SearchContent LIKE @search ";
                            cmd.Parameters.AddWithValue("@search", "%" + WelneDex.Utilities.DBTextNormalizer(tObj.Query.Trim(), true) + "%");
                            hasSearchText = true;
                        }
                        if (!string.IsNullOrEmpty(tObj.Result)) {
                            if (hasSearchText)
                                sql += "AND ";
                            sql += "Category = @category";
                            cmd.Parameters.AddWithValue("@category", tObj.Result.Trim());
                        }
                        cmd.CommandText = sql;
                    } else
                        cmd.CommandText = "SELECT * FROM Rules";
                    con.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            StyleRule item = new StyleRule();
                            item.ID = int.Parse(reader["ID"].ToString());
                            item.RuleContent = reader["RuleContent"].ToString();
                            item.RuleName = reader["RuleName"].ToString();
                            item.Category = reader["Category"].ToString();
                            outTObj.StyleRules.Add(item);
                        }
                    }
                }
                LogSecurityAudit(tObj, outTObj.Result);
            } catch (Exception ex) {
                outTObj.Response = ResponseCode.BadQuery;
                outTObj.Result = ex.ToString();
                _systemDAL.SaveErrorLog("Search Rule error: " + ex.ToString());
            }
            return outTObj;
        }

        /// <summary>
        /// Rules with a positive ID are updated and the rest inserted. Every rule is attempted, and
        /// a single failure turns the reply into "Server error".
        /// </summary>
        public TransferObject InsertUpdate_Rules(TransferObject sourceObj) {
            TransferObject outTObj = new TransferObject(sourceObj);
            bool error = false;
            foreach (StyleRule item in sourceObj.StyleRules) {
                if (item.ID > 0) {
                    if (!Update_Rule(item))
                        error = true;
                } else {
                    if (!Insert_Rule(item))
                        error = true;
                }
            }
            if (error) {
                outTObj.Result = "Server error";
                outTObj.Response = ResponseCode.BadQuery;
            } else {
                outTObj.Result = "Success";
            }
            LogSecurityAudit(sourceObj, outTObj.Result);
            return outTObj;
        }

        /// <summary>
        /// SearchContent is derived from the name and the RTF body, so the LIKE search in
        /// SearchRules runs over plain text rather than RTF markup.
        /// </summary>
        private bool Insert_Rule(StyleRule rule) {
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("INSERT INTO Rules (RuleName, RuleContent, SearchContent, Category) VALUES(@rulename, @rulecontent, @searchcontent, @category)", con)) {
                    cmd.Parameters.AddWithValue("@rulename", rule.RuleName);
                    cmd.Parameters.AddWithValue("@rulecontent", rule.RuleContent);
                    cmd.Parameters.AddWithValue("@searchcontent", GetRuleSearchContent(rule.RuleName, rule.RuleContent));
                    cmd.Parameters.AddWithValue("@category", rule.Category);
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                    return true;
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Insert Rule error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// SearchContent is recomputed on every update, so searches follow the new name and body.
        /// </summary>
        private bool Update_Rule(StyleRule rule) {
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("UPDATE Rules SET RuleName = @rulename, RuleContent = @rulecontent, SearchContent = @searchcontent, Category = @category WHERE ID = @id", con)) {
                    cmd.Parameters.AddWithValue("@rulename", rule.RuleName);
                    cmd.Parameters.AddWithValue("@rulecontent", rule.RuleContent);
                    cmd.Parameters.AddWithValue("@searchcontent", GetRuleSearchContent(rule.RuleName, rule.RuleContent));
                    cmd.Parameters.AddWithValue("@category", rule.Category);
                    cmd.Parameters.AddWithValue("@id", rule.ID);
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                    return true;
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Update Rule error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// A RichTextBox converts the RTF into plain text, and the rule name, a space and that text
        /// are normalized together. Text that is not valid RTF makes the Rtf setter throw
        /// ArgumentException, which the insert or update turns into false.
        /// </summary>
        private string GetRuleSearchContent(string content, string rtf) {
            using (System.Windows.Forms.RichTextBox tempBox = new System.Windows.Forms.RichTextBox()) {
                tempBox.Rtf = rtf;
                return WelneDex.Utilities.DBTextNormalizer(content + " " + tempBox.Text, true);
            }
        }

        /// <summary>
        /// The rule ID travels in TmQuery.AutoPopPercent. Result is "true" whether or not a rule
        /// had that ID.
        /// </summary>
        public TransferObject Delete_Rule(TransferObject sourceObj) {
            TransferObject outObj = new TransferObject(sourceObj);
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("DELETE Rules WHERE ID = @id", con)) {
                    cmd.Parameters.AddWithValue("@id", sourceObj.TmQuery.AutoPopPercent);
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                    outObj.Result = "true";
                    LogSecurityAudit(sourceObj, outObj.Result);
                }
            } catch (Exception ex) {
                outObj.Result = ex.ToString();
                outObj.Response = ResponseCode.BadQuery;
                _systemDAL.SaveErrorLog("Delete Rule error: " + ex.ToString());
            }
            return outObj;
        }
        #endregion
        #region UserAdmin
        /// <summary>
        /// Gathers distinct project, domain, client and locale values, lowercased, from rows at or
        /// below the caller's security level, and returns them serialized as DocFilters. For
        /// blacklist and whitelist, one query fills project, domain and client, with repeats
        /// removed in code. Any other table name is treated as a TM table and queried four times
        /// without that step, so a locale stored as both a source and a target locale appears
        /// twice.
        /// </summary>
        public TransferObject GetDocumentFilters(TransferObject sourceObj) {
            TransferObject outTObj = new TransferObject(sourceObj);
            DocFilters filterItem = new DocFilters();
            filterItem.client = new List<string>();
            filterItem.domain = new List<string>();
            filterItem.locale = new List<string>();
            filterItem.project = new List<string>();
            try {
                // The table name is put into the SQL only after it equals one of the two list
                // names.
                if (sourceObj.TableName.ToLower() == "blacklist" || sourceObj.TableName.ToLower() == "whitelist") {
                    using (SqlConnection con = FluencyDBCon())
                    using (SqlCommand cmd = new SqlCommand("SELECT DISTINCT domain, project, client FROM " + sourceObj.TableName + " WHERE security <= @security", con)) {
                        cmd.Parameters.AddWithValue("@security", sourceObj.ClientSecurityLevel);
                        con.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                if (reader["project"] != null && reader["project"].ToString().Trim() != "" && !filterItem.project.Contains(reader["project"].ToString().ToLower()))
                                    filterItem.project.Add(reader["project"].ToString().ToLower());
                                if (reader["domain"] != null && reader["domain"].ToString().Trim() != "" && !filterItem.domain.Contains(reader["domain"].ToString().ToLower()))
                                    filterItem.domain.Add(reader["domain"].ToString().ToLower());
                                if (reader["client"] != null && reader["client"].ToString().Trim() != "" && !filterItem.client.Contains(reader["client"].ToString().ToLower()))
                                    filterItem.client.Add(reader["client"].ToString().ToLower());
                            }
                            reader.Close();
                        }
                    }
                } else {
                    using (SqlConnection con = FluencyDBConMulti())
                    using (SqlCommand cmd = con.CreateCommand()) {
                        con.Open();
                        cmd.Parameters.AddWithValue("@security", sourceObj.ClientSecurityLevel);
                        cmd.CommandText = "SELECT DISTINCT srclocale, tarlocale FROM " + WelneDex.LanguageResource.GetServerSupported(sourceObj.TableName, false) + "TM WHERE security <= @security";
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                if (reader["srclocale"] != null && reader["srclocale"].ToString().Trim() != "")
                                    filterItem.locale.Add(reader["srclocale"].ToString().ToLower());
                                if (reader["tarlocale"] != null && reader["tarlocale"].ToString().Trim() != "")
                                    filterItem.locale.Add(reader["tarlocale"].ToString().ToLower());
                            }
                            reader.Close();
                        }
                        cmd.CommandText = "SELECT DISTINCT Domain FROM " + WelneDex.LanguageResource.GetServerSupported(sourceObj.TableName, false) + "TM WHERE security <= @security";
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                if (reader["domain"] != null && reader["domain"].ToString().Trim() != "")
                                    filterItem.domain.Add(reader["domain"].ToString().ToLower());
                            }
                            reader.Close();
                        }
                        cmd.CommandText = "SELECT DISTINCT Client FROM " + WelneDex.LanguageResource.GetServerSupported(sourceObj.TableName, false) + "TM WHERE security <= @security";
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                if (reader["client"] != null && reader["client"].ToString().Trim() != "")
                                    filterItem.client.Add(reader["client"].ToString().ToLower());
                            }
                        }
                        cmd.CommandText = "SELECT DISTINCT Project FROM " + WelneDex.LanguageResource.GetServerSupported(sourceObj.TableName, false) + "TM WHERE security <= @security";
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                if (reader["project"] != null && reader["project"].ToString().Trim() != "")
                                    filterItem.project.Add(reader["project"].ToString().ToLower());
                            }
                        }
                    }
                }
                outTObj.Result = WelneDex.Utilities.Serialize<DocFilters>(filterItem);
                LogSecurityAudit(sourceObj, outTObj.Result);
            } catch (Exception ex) {
                outTObj.Result = ex.ToString();
                outTObj.Response = ResponseCode.BadQuery;
                _systemDAL.SaveErrorLog("Doc Filter Error: " + ex.ToString());
            }
            return outTObj;
        }

        /// <summary>
        /// Returns ID, Username, securitylevel and Active for every user, ordered by username, both
        /// as Table and serialized in Result; the password column is not selected.
        /// </summary>
        public TransferObject GetAdminUsers(TransferObject sourceObj) {
            TransferObject outObj = new TransferObject(sourceObj);
            outObj.Table = new DataTable("UserData");

            using (SqlConnection con = FluencyDBCon()) {
                using (SqlDataAdapter adapter = new SqlDataAdapter()) {
                    try {
                        con.Open();
                        using (SqlCommand cmd = new SqlCommand("select ID, Username, securitylevel, Active from [Users] order by username", con)) {
                            adapter.SelectCommand = cmd;
                            adapter.Fill(outObj.Table);
                        }
                        outObj.Result = WelneDex.Utilities.Serialize<DataTable>(outObj.Table);
                        LogSecurityAudit(sourceObj, outObj.Result);
                        return outObj;
                    } catch (Exception ex) {
                        _systemDAL.SaveErrorLog(ex.ToString());
                        outObj.Response = ResponseCode.BadQuery;
                        outObj.Result = ex.ToString();
                        return outObj;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the inserts, updates and deletes in that order, each even if an earlier step
        /// failed, and reports "True" only when all three returned true.
        /// </summary>
        public TransferObject SetAdminUsers(TransferObject tObj) {
            TransferObject outObj = new TransferObject(tObj);
            bool success = true;
            if (!InsertAdminUsers(tObj))
                success = false;
            if (!UpdateAdminUsers(tObj))
                success = false;
            if (!DeleteAdminUsers(tObj))
                success = false;

            outObj.Result = success.ToString();
            LogSecurityAudit(tObj, outObj.Result);
            return outObj;
        }

        /// <summary>
        /// Adds each user from AddList whose username does not exist yet, with the
        /// Fluencyx32.Encrypt output as password and Active true when the list value is above 0.
        /// Existing usernames are skipped silently, and the connection is opened and closed around
        /// each insert.
        /// </summary>
        private bool InsertAdminUsers(TransferObject tObj) {
            bool success = true;
            using (SqlConnection con = FluencyDBCon()) {
                foreach (UserList item in tObj.Adminuser.AddList) {
                    using (SqlCommand cmd = con.CreateCommand()) {
                        bool active = false;
                        if (!CheckAdminUsers(item.Username)) {
                            if (item.Active > 0)
                                active = true;
                            else
                                active = false;
                            try {
                                con.Open();
                                cmd.CommandText = "Insert into [Users] (Username, Password, SecurityLevel, Active) Values(@username,@password,@securitylevel, @active)";
                                cmd.Parameters.AddWithValue("@username", item.Username);
                                cmd.Parameters.AddWithValue("@password", EncryptPassword(item.Password));
                                cmd.Parameters.AddWithValue("@securitylevel", item.SecurityLevel);
                                cmd.Parameters.AddWithValue("@active", active);
                                if (cmd.ExecuteNonQuery() < 1)
                                    success = false;
                            } catch (Exception ex) {
                                _systemDAL.SaveErrorLog("Error in InsertAdminUser: " + ex.ToString());
                            }
                            if (con.State == ConnectionState.Open)
                                con.Close();
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Returns true when any row has the username. A database error is logged and reported as
        /// not existing, so the insert is then attempted.
        /// </summary>
        private bool CheckAdminUsers(string username) {
            bool exists = false;
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = new SqlCommand("select username from [users] where username = @username", con)) {
                try {
                    cmd.Parameters.AddWithValue("@username", username);
                    con.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader()) {
                        if (reader.HasRows)
                            exists = true;
                    }
                } catch {
                    _systemDAL.SaveErrorLog("Error in Checking for admin users");
                }
            }
            return exists;
        }

        /// <summary>
        /// Updates each user by Id, including username, level and Active flag. NULLIF turns an
        /// empty password parameter into NULL, and COALESCE then keeps the stored password.
        /// </summary>
        private bool UpdateAdminUsers(TransferObject tObj) {
            bool success = true;
            using (SqlConnection con = FluencyDBCon()) {
                bool active = false;
                foreach (UserList item in tObj.Adminuser.UpdateList) {
                    using (SqlCommand cmd = con.CreateCommand()) {
                        if (item.Active > 0)
                            active = true;
                        else
                            active = false;
                        try {
                            con.Open();
                            cmd.CommandText = "Update [Users] Set Username = @username, Password = COALESCE(NULLIF(@password, ''), Password), SecurityLevel = @securitylevel, Active = @active where ID = @id";
                            cmd.Parameters.AddWithValue("@id", item.Id);
                            cmd.Parameters.AddWithValue("@username", item.Username);
                            cmd.Parameters.AddWithValue("@password", EncryptPassword(item.Password));
                            cmd.Parameters.AddWithValue("@securitylevel", item.SecurityLevel);
                            cmd.Parameters.AddWithValue("@active", active);
                            if (cmd.ExecuteNonQuery() < 1)
                                success = false;
                        } catch (Exception ex) {
                            _systemDAL.SaveErrorLog(ex.ToString());
                        }
                        if (con.State == ConnectionState.Open)
                            con.Close();
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Deletes users by the IDs in DeleteList and returns false if any ID matched no row.
        /// </summary>
        private bool DeleteAdminUsers(TransferObject tObj) {
            bool success = true;
            using (SqlConnection con = FluencyDBCon()) {
                foreach (int id in tObj.Adminuser.DeleteList) {
                    using (SqlCommand cmd = con.CreateCommand()) {
                        try {
                            con.Open();
                            cmd.CommandText = "DELETE from [Users] Where ID = @id";
                            cmd.Parameters.AddWithValue("@id", id);
                            if (cmd.ExecuteNonQuery() < 1)
                                success = false;
                        } catch (Exception ex) {
                            _systemDAL.SaveErrorLog(ex.ToString());
                        }
                        if (con.State == ConnectionState.Open)
                            con.Close();
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// The raw query is audited before anything runs. Queries that CheckGetQuery accepts are
        /// read into a table, and everything else goes to ExecuteAdminQuery. A SELECT that mentions
        /// update anywhere, such as a LastUpdate column, is therefore executed as a non-query.
        /// </summary>
        public TransferObject ProcessAdminQuery(TransferObject sourceObj) {
            LogSecurityAudit(sourceObj, sourceObj.Query);
            if (CheckGetQuery(sourceObj.Query))
                return GetAdminTable(sourceObj);
            else
                return ExecuteAdminQuery(sourceObj);
        }

        /// <summary>
        /// Fills Table directly and leaves Result as it was; Fill opens and closes the connection
        /// itself. No table or security restriction is applied to admin reads.
        /// </summary>
        private TransferObject GetAdminTable(TransferObject sourceObject) {
            TransferObject outTObj = new TransferObject(sourceObject);
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = con.CreateCommand()) {
                if (QueryFilter(sourceObject.Query) && CheckGetQuery(sourceObject.Query)) {
                    cmd.CommandText = sourceObject.Query;
                    using (SqlDataAdapter adapter = new SqlDataAdapter()) {
                        outTObj.Table = new DataTable("TMTable");
                        try {
                            adapter.SelectCommand = cmd;
                            adapter.Fill(outTObj.Table);
                            return outTObj;
                        } catch (Exception ex) {
                            outTObj.Result = ex.ToString();
                            outTObj.Response = ResponseCode.BadQuery;
                            return outTObj;
                        }
                    }
                } else {
                    outTObj.Result = "Invalid query";
                    outTObj.Response = ResponseCode.BadQuery;
                    return outTObj;
                }
            }
        }

        /// <summary>
        /// Runs any statement that QueryFilter accepts, refusing any containing "alter", with a
        /// 300-second timeout. Result is the affected-row count as text; a failing statement
        /// returns the exception text with BadQuery.
        /// </summary>
        private TransferObject ExecuteAdminQuery(TransferObject sourceObject) {
            TransferObject outTObj = new TransferObject(sourceObject);
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = con.CreateCommand()) {
                cmd.CommandTimeout = 300;
                if (QueryFilter(sourceObject.Query) && !sourceObject.Query.ToLower().Contains("alter")) {
                    cmd.CommandText = sourceObject.Query;
                    con.Open();
                    try {
                        outTObj.Result = cmd.ExecuteNonQuery().ToString();
                    } catch (Exception ex) {
                        outTObj.Response = ResponseCode.BadQuery;
                        outTObj.Result = ex.ToString();
                    }
                    con.Close();
                } else {
                    outTObj.Result = "Invalid query";
                    outTObj.Response = ResponseCode.BadQuery;
                }
                WelneDex.Utilities.MemoryCleanup();
            }
            return outTObj;
        }
        #endregion
        #region Tools
        /// <summary>
        /// Rebuilds the indexes of every base table in the configured database through a
        /// server-side cursor, with the DBCC DBREINDEX fill factor set to 90. Errors are only
        /// logged.
        /// </summary>
        public void RebuildIndexes() {
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("USE " + _systemDAL.ServerSettings._fluencyDBName + " DECLARE @TableName varchar(255) DECLARE TableCursor CURSOR FOR SELECT table_name FROM information_schema.tables WHERE table_type = 'base table' OPEN TableCursor FETCH NEXT FROM TableCursor INTO @TableName WHILE @@FETCH_STATUS = 0 BEGIN DBCC DBREINDEX(@TableName,' ',90) FETCH NEXT FROM TableCursor INTO @TableName END CLOSE TableCursor DEALLOCATE TableCursor", con)) {
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Error in Rebuild Indexes: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds an HTML status report with one line per check: configuration load, a full-text
        /// query on AraEngTM, a read of the AraEng table, and a read of the users table. The
        /// full-text line reports success when the query runs, whether or not a row matched; the
        /// users check reports an error when that table is empty.
        /// </summary>
        public string SystemTest() {
            string outStatus = "";
            if (_systemDAL.LoadServerConfig()) {
                outStatus = "Success - Fluency Server can read the configuration.</br>";
            } else
                outStatus = "Error in reading configuration file.</br>";
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = con.CreateCommand()) {
                    cmd.CommandText = "SELECT ID, Approved, Target FROM AraEngTM WHERE Contains((SourceStr), N'\"The ancient stone palace\"') ";
                    con.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader()) {
                        if (reader.Read()) {
                            int id = Convert.ToInt32(reader["ID"].ToString());
                        }
                    }
                }
                outStatus = outStatus + "Success - Connected to TM database.</br>";
                outStatus = outStatus + "Success - FTS appears to be working.</br>";
            } catch (Exception e) {
                outStatus = outStatus + e.ToString() + "</br>"; _systemDAL.SaveErrorLog(e.ToString());
            }
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = con.CreateCommand())
                using (SqlDataAdapter adapter = new SqlDataAdapter())
                using (DataTable table = new DataTable("TerminologyTable")) {
                    cmd.CommandText = "select * from AraEng";
                    adapter.SelectCommand = cmd;
                    adapter.Fill(table);

                }
                outStatus = outStatus + "Success - Connected to Terminology DB.</br>";
            } catch (Exception e) {
                outStatus = outStatus + e.ToString() + "</br>"; _systemDAL.SaveErrorLog(e.ToString());
            }
            try {
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand("Select * from [users]", con)) {
                    con.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader()) {
                        if (reader.Read()) {
                            outStatus = outStatus + "Success - Connected to UserDB.</br>";
                        } else
                            outStatus = outStatus + "Error in connecting to UserDB</br>";
                    }
                }
            } catch (Exception ex) {
                outStatus = outStatus + "Error in connecting to UserDB: " + ex.ToString() + "</br>";
            }
            return outStatus;
        }

        /// <summary>
        /// Copies the SMTP settings into the caller's parameters and sends once. Sent,
        /// AttachmentsNotFound and SuccessButNoConfirmation count as success, and any mailer error
        /// log is written to the error log whatever the outcome. With no SMTP server, or a port of
        /// 0 or less, nothing is sent and true is returned.
        /// </summary>
        public bool SendEmails(WelneDex.EmailParameters parameters) {
            if (!string.IsNullOrWhiteSpace(_systemDAL.ServerSettings._smtpServer) && _systemDAL.ServerSettings._smtpPort > 0) {
                parameters.SMTPServer = _systemDAL.ServerSettings._smtpServer;
                parameters.SMTPUsername = _systemDAL.ServerSettings._smtpUser;
                parameters.SMTPPassword = _systemDAL.ServerSettings._smtpPass;
                parameters.SMTPPort = _systemDAL.ServerSettings._smtpPort;
                parameters.SMTPSSL = _systemDAL.ServerSettings._smtpSSL;
                parameters.FromEmail = _systemDAL.ServerSettings._stmpFrom;
                using (WelneDex.EasyMail mailer = new WelneDex.EasyMail(parameters)) {
                    var sendResult = mailer.Send();
                    if (!string.IsNullOrWhiteSpace(mailer.ErrorLog))
                        _systemDAL.SaveErrorLog("Error in sending email: " + mailer.ErrorLog);
                    switch (sendResult) {
                        case WelneDex.EasyMail.SendResult.Sent:
                        case WelneDex.EasyMail.SendResult.AttachmentsNotFound:
                        case WelneDex.EasyMail.SendResult.SuccessButNoConfirmation:
                            return true;
                        case WelneDex.EasyMail.SendResult.UnableToSend:
                        case WelneDex.EasyMail.SendResult.AttachmentSizeExceeded:
                        default:
                            return false;
                    }
                }
            }
            return true;
        }
        #endregion
        #region DBUtilites
        /// <summary>
        /// Uses SQL Server authentication with the configured instance, database and credentials,
        /// and a 20-second connect timeout. Every call returns a new unopened connection that the
        /// caller disposes.
        /// </summary>
        private SqlConnection FluencyDBCon() {
            return new SqlConnection("server=" + _systemDAL.ServerSettings._serverInstance + ";Trusted_Connection=False;database=" + _systemDAL.ServerSettings._fluencyDBName + ";User Id=" + _systemDAL.ServerSettings._username + ";Password=" + _systemDAL.ServerSettings._password + ";connection timeout=20");
        }

        private string FluencyDBConString() {
            return "server=" + _systemDAL.ServerSettings._serverInstance + ";Trusted_Connection=False;database=" + _systemDAL.ServerSettings._fluencyDBName + ";User Id=" + _systemDAL.ServerSettings._username + ";Password=" + _systemDAL.ServerSettings._password + ";connection timeout=20";
        }

        /// <summary>
        /// Same settings plus MultipleActiveResultSets, which lets a connection keep a reader open
        /// while further commands run on it.
        /// </summary>
        private SqlConnection FluencyDBConMulti() {
            return new SqlConnection("server=" + _systemDAL.ServerSettings._serverInstance + ";Trusted_Connection=False;database=" + _systemDAL.ServerSettings._fluencyDBName + ";User Id=" + _systemDAL.ServerSettings._username + ";Password=" + _systemDAL.ServerSettings._password + ";connection timeout=20;MultipleActiveResultSets=true");
        }

        /// <summary>
        /// Doubles single quotes so text can sit inside the N'...' literals that the searches
        /// build: it's becomes it''s. A null argument throws.
        /// </summary>
        private string AppDoubler(string text) {
            return text.Replace("\'", "''");
        }

        /// <summary>
        /// Deletes ControlLogs rows older than one hour by local time. Rows between five minutes
        /// and one hour old stay in the table but no longer count as live seats.
        /// </summary>
        public void ClearControlLogs() {
            using (SqlConnection con = FluencyDBCon())
            using (SqlCommand cmd = new SqlCommand("DELETE ControlLogs WHERE [DateTime] < @comp", con)) {
                try {
                    cmd.Parameters.AddWithValue("@comp", DateTime.Now.AddHours(-1));
                    con.Open();
                    cmd.ExecuteNonQuery();
                } catch (Exception ex) { _systemDAL.SaveErrorLog("Error in flushing Control Logs " + ex.ToString()); }
            }
        }

        /// <summary>
        /// Negative item IDs and non-positive progress are ignored, and a failed update is only
        /// logged.
        /// </summary>
        public void RecordFlowProgress(int fileItemID, int progress) {
            if (fileItemID > -1 && progress > 0) {
                try {
                    DALOps.WSTFileItemUpdateProgess(fileItemID, progress);
                } catch (Exception ex) {
                    _systemDAL.SaveErrorLog("Unable to save Flow progress: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// A coarse keyword screen on the lowercased text. It needs select, update or delete
        /// anywhere (a column named updated is enough), and it refuses alter, drop, execute or
        /// create written between spaces, or any semicolon. Example: "select * from x" passes, and
        /// "insert into x values (1)" fails.
        /// </summary>
        private bool QueryFilter(string query) {
            query = query.ToLower();
            if (query.Contains("select") || query.Contains("update") || query.Contains("delete")) {
                if (query.Contains(" alter ") || query.Contains(" drop ") || query.Contains(" execute ") || query.Contains(";") || query.Contains(" create "))
                    return false;
                else
                    return true;
            } else
                return false;
        }

        /// <summary>
        /// True for text that begins with select, with no leading space, and contains none of
        /// delete, update or alter anywhere. A column such as LastUpdate therefore makes an
        /// otherwise plain SELECT fail this test.
        /// </summary>
        private bool CheckGetQuery(string query) {
            query = query.ToLower();
            if (query.StartsWith("select") && !query.Contains("delete") && !query.Contains("update") && !query.Contains("alter"))
                return true;
            else
                return false;
        }

        // A client's table query reads only the one known table that it names, and only the rows that the restriction
        // lets through: its condition is bracketed and the restriction added to it. Another table, a second query or
        // statement, a comment, or an unclosed quote or bracket is refused.
        private static string RestrictTableQuery(string query, Func<string, string> knownTable, string restriction) {
            // String literals are masked with underscores of the same length, so their contents
            // cannot look like keywords and every index in shape still points at the same place in
            // query.
            string shape = Regex.Replace(query, "'(?:[^']|'')*'", literal => new string('_', literal.Length));
            // Group 1 is everything up to and including the table name, group 2 is the table name
            // without brackets, group 3 is the optional WHERE condition, and group 4 is an
            // optional ORDER BY of plain columns with ASC or DESC. A trailing clause without a
            // WHERE before it, such as a JOIN, fails the match; after WHERE, everything up to an
            // ORDER BY counts as the condition.
            Match m = Regex.Match(shape, @"^(\s*select\s.+?\sfrom\s+\[?(\w+)\]?)(?:\s+where\s(.+?))?(\s+order\s+by\s+[\w\[\].]+(?:\s+(?:asc|desc))?(?:\s*,\s*[\w\[\].]+(?:\s+(?:asc|desc))?)*)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Tracks bracket depth over the masked text. The loop stops as soon as a ) comes
            // before its (, leaving depth at -1, so unbalanced and misordered brackets both fail
            // below; "a) or (b" is refused.
            int depth = 0;
            foreach (char c in shape)
                if ((depth += c == '(' ? 1 : c == ')' ? -1 : 0) < 0)
                    break;
            // After masking, the only allowed hits are the one select and the one from. A
            // subquery, a UNION, a second statement, a comment or an unclosed quote pushes the
            // count past 2. The table name must also come back unchanged from knownTable, ignoring
            // case.
            if (!m.Success || depth != 0 || Regex.Matches(shape, @"\b(select|from)\b|--|/\*|;|'", RegexOptions.IgnoreCase).Count != 2
                || !string.Equals(knownTable(m.Groups[2].Value), m.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid query");
            // The condition and the ORDER BY are cut from the original query at the masked
            // positions, so literals keep their real text. Example at level 2: select * from
            // AraEngTM where Source like 'a%' order by ID desc becomes select * from AraEngTM
            // WHERE (Source like 'a%') AND Security <= 2 order by ID desc.
            string condition = m.Groups[3].Success ? "(" + query.Substring(m.Groups[3].Index, m.Groups[3].Length) + ") AND " : "";
            // When there is no ORDER BY, group 4 has Index 0 and Length 0, which gives an empty
            // tail.
            return query.Substring(0, m.Groups[1].Length) + " WHERE " + condition + restriction + query.Substring(m.Groups[4].Index, m.Groups[4].Length);
        }

        /// <summary>
        /// Runs the SQL held in Templates/BlockingQueriesSQL.txt under DAL.CurrDirectory and
        /// formats the first row's Login, CPUTime, DISKIO, Victim and Culprit columns into one line
        /// for the error log. Returns an empty string when no row comes back or anything fails.
        /// </summary>
        private string GetDBLockReport() {
            try {
                string sql = WelneDex.Utilities.ReadTextFile(System.IO.Path.Combine(DAL.CurrDirectory, "Templates", "BlockingQueriesSQL.txt"), System.Text.Encoding.UTF8);
                using (SqlConnection con = FluencyDBCon())
                using (SqlCommand cmd = new SqlCommand(sql, con)) {
                    con.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader()) {
                        if (reader.Read()) {
                            return "Blocked query information - Login: " + reader["Login"] + ", CPU Time: " + reader["CPUTime"] + ", DiskIO: " + reader["DISKIO"] + ", Blocked query: " + reader["Victim"] + ", BLOCKING PROCESS: " + reader["Culprit"];
                        }
                    }
                }
            } catch (Exception e) { _systemDAL.SaveErrorLog("Unable to load Blocking Query script: " + e.ToString()); }
            return "";
        }
        #endregion
    }
}
