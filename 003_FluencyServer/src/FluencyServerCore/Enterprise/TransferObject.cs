/*
 * TransferObject is the message for one server request. It carries the caller's credentials
 * (QuerySecurity), the operation (QueryType), the outcome (ResponseCode plus Result text) and the
 * payload that operation uses: a TM query and TM list, term lists, a black/white list, style
 * rules, a DataTable or admin-user changes. The copy constructor builds a reply from a request. It
 * keeps the credentials, operation and query parameters and gives the reply fresh, empty payload
 * lists. Dispose releases the payload lists and the table.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Fluency.Enterprise {
    /// <summary>
    /// Members take the values 0 to 5 in order. Success is 0, which is default(ResponseCode), so a
    /// new TransferObject reports Success until Response is set.
    /// </summary>
    public enum ResponseCode {
        Success,
        Fail,
        Denied,
        Full,
        NotActive,
        BadQuery
    }

    /// <summary>
    /// Values are numbered from 0 by position, so inserting a member shifts the number of every
    /// later member; the default RequestType is UpdateProject.
    /// </summary>
    public enum QueryType {
        UpdateProject,
        VendorInternalNotifyPending,
        VendorInternalNotifyOverdue,
        Register,
        GetUsageStats,
        ChangePassword,
        GetConfig,
        SetConfig,
        GetDynamicSettings,
        SetDynamicSettings,
        TranslateUsingTMs,
        SearchTMStandard,
        SearchTMConcordance,
        ImportTM,
        SaveTUs,
        DeleteTU,
        DeleteTUs,
        GetTU,
        GetTMTable,
        GetTMTableJava,
        ImportTerms,
        InsertTerms,
        UpdateTerms,
        DeleteTerms,
        GetTermTableSingle,
        GetTermTableSingleJava,
        GetTermTableAll,
        GetTermTableAllJava,
        GetTermBlackWhiteListTable,
        ImportBWTerms,
        InsertBWTerms,
        UpdateBWTerms,
        DeleteBWTerms,
        SearchRules,
        InsertUpdate_Rules,
        Delete_Rule,
        GetDocumentFilters,
        GetAdminUsers,
        SetAdminUsers,
        ProcessAdminQuery,
        SystemTest,
        RebuildIndexes,
        RecordFlowProgress
    }

    public class QuerySecurity {
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public bool SelfRegister { get; set; }
    }

    public class UserList {
        public int Id { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public int SecurityLevel { get; set; }
        public int Active { get; set; }
    }

    /// <summary>
    /// AddList and UpdateList carry whole UserList records, while DeleteList carries only int
    /// values; all three start empty.
    /// </summary>
    public class AdminUser {
        public bool IsServerTools { get; set; }
        public List<UserList> AddList { get; set; } = new List<UserList>();
        public List<UserList> UpdateList { get; set; } = new List<UserList>();
        public List<int> DeleteList { get; set; } = new List<int>();
    }

    /// <summary>
    /// These lists have no initializer and stay null until assigned.
    /// </summary>
    public class DocFilters {
        public List<string> client { get; set; }
        public List<string> domain { get; set; }
        public List<string> locale { get; set; }
        public List<string> project { get; set; }
    }

    public class StyleRule {
        public int ID { get; set; }
        public string RuleName { get; set; } = "";
        public string RuleContent { get; set; } = "";
        public string Category { get; set; } = "";
    }

    public class TransferObject : IDisposable {
        public QuerySecurity Security { get; set; } = new QuerySecurity();
        public QueryType RequestType { get; set; }
        public ResponseCode Response { get; set; }
        public string Result { get; set; } = "";
        public string Query { get; set; } = "";
        public string TableName { get; set; } = "";
        public int ClientSecurityLevel { get; set; }
        public int FlowItemID { get; set; }
        public TMQuery TmQuery { get; set; }
        public List<TM> TmList { get; set; }
        public List<Term> TermList { get; set; }
        public List<BlackWhiteTerm> BwList { get; set; }
        public List<StyleRule> StyleRules { get; set; }
        public DataTable Table { get; set; }
        public AdminUser Adminuser { get; set; }

        public TransferObject() {
        }

        /// <summary>
        /// Security is a class instance and is copied by reference, so the reply and the request
        /// share one QuerySecurity object. Response, Result, Table and Adminuser are not carried
        /// over.
        /// </summary>
        public TransferObject(TransferObject source) {
            Security = source.Security;
            RequestType = source.RequestType;
            ClientSecurityLevel = source.ClientSecurityLevel;
            TableName = source.TableName;
            Query = source.Query;
            TmQuery = source.TmQuery;
            FlowItemID = source.FlowItemID;
            // The reply starts with new, empty payload lists instead of sharing the request's
            // lists.
            TmList = new List<TM>();
            TermList = new List<Term>();
            BwList = new List<BlackWhiteTerm>();
            StyleRules = new List<StyleRule>();
        }

        /// <summary>
        /// Clamps any value into the range 1..2. For example, 0 or a negative value gives 1, 5
        /// gives 2, and 2 stays 2.
        /// </summary>
        public static int NormalizeSecurity(int security) {
            if (security < 1)
                return 1;
            if (security > 2)
                return 2;
            return security;
        }

        /// <summary>
        /// Only Table is disposed; the lists are just set to null, so code that reads them after
        /// Dispose sees null. Table is nulled after disposal, so a second call does nothing more.
        /// </summary>
        public void Dispose() {
            TmList = null;
            TermList = null;
            BwList = null;
            StyleRules = null;
            if (Table != null) {
                Table.Dispose();
                Table = null;
            }
        }
    }
}
