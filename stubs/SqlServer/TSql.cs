// Stand-in for Microsoft SQL Server: the SQLite side. Translates the T-SQL the product sends (TOP, CONTAINS,
// FREETEXT, N'' literals, [names], DELETE without FROM, IDENTITY and (MAX) in CREATE TABLE, ...) to SQLite,
// compares text case-insensitively (collation CI, LIKE) and maps SQLite values back to SQL Server types.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

sealed class Stmt {
    public string Sql, Error;
    public int ErrorNumber;
    public bool NoOp;
    public byte Cmd;
}

sealed class TSqlException : Exception {
    public readonly int Number;
    public TSqlException(int number, string message) : base(message) { Number = number; }
}

static class TSql {
    record Tok(char K, string T) {
        public bool Is(string w) => K == 'w' && T.Equals(w, StringComparison.OrdinalIgnoreCase);
        public bool P(string p) => K == 'p' && T == p;
    }

    static readonly HashSet<string> Unsupported = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "DECLARE", "DBCC", "EXEC", "EXECUTE", "OPEN", "FETCH", "CLOSE", "DEALLOCATE", "WHILE", "BEGIN", "IF", "PRINT", "GOTO", "RAISERROR", "THROW", "COMMIT", "ROLLBACK"
    };
    static readonly HashSet<string> TextTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "NVARCHAR", "VARCHAR", "NCHAR", "CHAR", "NTEXT", "TEXT", "UNIQUEIDENTIFIER", "SYSNAME"
    };
    static readonly Dictionary<string, string> Functions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        ["CONTAINS"] = "ft_contains", ["FREETEXT"] = "ft_freetext", ["ISNULL"] = "ifnull", ["LEN"] = "length", ["SCOPE_IDENTITY"] = "last_insert_rowid"
    };

    public static List<Stmt> Translate(string batch) {
        var result = new List<Stmt>();
        var cur = new List<Tok>();
        foreach (Tok t in Lex(batch).Append(new Tok('p', ";"))) {
            if (!t.P(";"))
                cur.Add(t);
            else if (cur.Count > 0) {
                result.Add(One(cur));
                cur = new List<Tok>();
            }
        }
        return result;
    }

    static List<Tok> Lex(string s) {
        var list = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n) {
            char c = s[i];
            if (char.IsWhiteSpace(c)) {
                i++;
            } else if (c == '-' && i + 1 < n && s[i + 1] == '-') {
                while (i < n && s[i] != '\n')
                    i++;
            } else if (c == '/' && i + 1 < n && s[i + 1] == '*') {
                int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = e < 0 ? n : e + 2;
            } else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'')) {
                int st = c == '\'' ? i : i + 1, j = st + 1;
                while (j < n && !(s[j] == '\'' && (j + 1 >= n || s[j + 1] != '\'')))
                    j += s[j] == '\'' ? 2 : 1;
                if (j >= n)
                    throw new TSqlException(105, "Unclosed quotation mark after the character string '" + s.Substring(st + 1) + "'.");
                list.Add(new Tok('s', s.Substring(st, j + 1 - st)));
                i = j + 1;
            } else if (c == '[' || c == '"') {
                char close = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                int j = i + 1;
                for (; j < n; j++) {
                    if (s[j] == close) {
                        if (j + 1 < n && s[j + 1] == close) {
                            sb.Append(close);
                            j++;
                        } else
                            break;
                    } else
                        sb.Append(s[j]);
                }
                list.Add(new Tok('i', sb.ToString()));
                i = j + 1;
            } else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))) {
                int j = i;
                while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '.' || ((s[j] == '+' || s[j] == '-') && (s[j - 1] == 'e' || s[j - 1] == 'E'))))
                    j++;
                list.Add(new Tok('n', s.Substring(i, j - i)));
                i = j;
            } else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#') {
                int j = i + 1;
                while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '@' || s[j] == '#' || s[j] == '$'))
                    j++;
                list.Add(new Tok(c == '@' ? 'v' : 'w', s.Substring(i, j - i)));
                i = j;
            } else {
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                if (two is "<=" or ">=" or "<>" or "!=" or "||") {
                    list.Add(new Tok('p', two));
                    i += 2;
                } else {
                    list.Add(new Tok('p', c.ToString()));
                    i++;
                }
            }
        }
        return list;
    }

    static bool W(List<Tok> t, int i, string w) => i >= 0 && i < t.Count && t[i].Is(w);
    static bool P(List<Tok> t, int i, string p) => i >= 0 && i < t.Count && t[i].P(p);

    static int Close(List<Tok> t, int open) {
        for (int d = 0, i = open; i < t.Count; i++) {
            if (t[i].P("("))
                d++;
            else if (t[i].P(")") && --d == 0)
                return i;
        }
        return t.Count - 1;
    }

    static Stmt One(List<Tok> t) {
        if (W(t, 0, "USE")) {
            t.RemoveRange(0, Math.Min(2, t.Count));
            if (t.Count == 0)
                return new Stmt { NoOp = true };
        }
        string verb = t[0].K == 'w' ? t[0].T.ToUpperInvariant() : "";
        if (verb == "SET" && !(t.Count > 1 && t[1].K == 'v'))
            return new Stmt { NoOp = true };
        if (Unsupported.Contains(verb) || verb == "SET" || t[0].K != 'w')
            return new Stmt { ErrorNumber = 156, Error = "Incorrect syntax near '" + t[0].T + "': this statement is not supported by the SQL Server stand-in." };
        if (verb == "TRUNCATE") {
            t.RemoveRange(0, W(t, 1, "TABLE") ? 2 : 1);
            t.InsertRange(0, new[] { new Tok('w', "DELETE"), new Tok('w', "FROM") });
            verb = "DELETE";
        }
        if (verb == "DELETE" && !W(t, 1, "FROM"))
            t.Insert(1, new Tok('w', "FROM"));
        string limit = null, returning = null;
        if (verb == "SELECT") {
            int i = W(t, 1, "DISTINCT") || W(t, 1, "ALL") ? 2 : 1;
            if (W(t, i, "TOP")) {
                bool paren = P(t, i + 1, "(");
                limit = t[i + (paren ? 2 : 1)].T;
                t.RemoveRange(i, paren ? 4 : 2);
                if (W(t, i, "PERCENT"))
                    t.RemoveAt(i);
            }
            for (int a = i, d = 0, start = i; a < t.Count && !(d == 0 && t[a].Is("FROM")); a++) {
                if (t[a].P("("))
                    d++;
                else if (t[a].P(")"))
                    d--;
                if (d != 0 || !(a + 1 >= t.Count || t[a + 1].P(",") || t[a + 1].Is("FROM")))
                    continue;
                bool name = (t[a].K == 'w' && !t[a].Is("NULL")) || t[a].K == 'i';
                string alias = null;
                if (name && (a == start || (a == start + 2 && P(t, a - 1, "."))))
                    alias = t[a].T;
                else if (!t[a].P("*") && !(name && a > start && (t[a - 1].Is("AS") || t[a - 1].K != 'p' || t[a - 1].P(")"))))
                    alias = "";
                if (alias != null) {
                    t.InsertRange(a + 1, new[] { new Tok('w', "AS"), new Tok('i', alias) });
                    a += 2;
                }
                start = a + 2;
            }
        }
        if (verb == "INSERT") {
            int o = t.FindIndex(x => x.Is("OUTPUT"));
            if (o > 0) {
                int e = o + 1;
                while (e < t.Count && !t[e].Is("VALUES") && !t[e].Is("SELECT") && !t[e].Is("DEFAULT"))
                    e++;
                returning = string.Join(" ", t.Skip(o + 1).Take(e - o - 1).Where(x => !x.Is("INSERTED") && !x.P(".")).Select(Emit));
                t.RemoveRange(o, e - o);
            }
        }
        if (verb == "CREATE" || verb == "ALTER")
            Ddl(t);
        var sb = new StringBuilder();
        for (int i = 0; i < t.Count; i++) {
            Tok k = t[i];
            if (k.K == 'w' && P(t, i + 1, "(") && Functions.TryGetValue(k.T, out string f))
                k = new Tok('w', f);
            else if (t[i].K == 'w' && P(t, i - 1, "(") && (W(t, i - 2, "DATEADD") || W(t, i - 2, "DATEDIFF")))
                k = new Tok('s', "'" + k.T + "'");
            else if ((k.K == 'w' || k.K == 'i') && k.T.Equals("dbo", StringComparison.OrdinalIgnoreCase) && P(t, i + 1, ".")) {
                i++;
                continue;
            } else if (k.Is("WITH") && P(t, i + 1, "(") && W(t, i + 2, "NOLOCK") && P(t, i + 3, ")")) {
                i += 3;
                continue;
            } else if (k.K == 'v' && (k.T.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase) || k.T.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)))
                k = new Tok('w', k.T.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase) ? "last_insert_rowid()" : "changes()");
            sb.Append(Emit(k)).Append(' ');
        }
        if (limit != null)
            sb.Append("LIMIT ").Append(limit);
        if (returning != null)
            sb.Append(" RETURNING ").Append(returning);
        byte cmd = verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        return new Stmt { Sql = sb.ToString(), Cmd = cmd };
    }

    static string Emit(Tok k) => k.K switch {
        'i' => "\"" + k.T.Replace("\"", "\"\"") + "\"",
        'v' => k.T.ToLowerInvariant(),
        _ => k.T
    };

    static void Ddl(List<Tok> t) {
        bool identity = false;
        int depth = 0;
        for (int i = 0; i < t.Count; i++) {
            Tok k = t[i];
            if (k.P("("))
                depth++;
            else if (k.P(")"))
                depth--;
            else if (k.P(",") && depth == 1)
                identity = false;
            if (k.K != 'w')
                continue;
            string u = k.T.ToUpperInvariant();
            if (u == "IDENTITY") {
                int e = P(t, i + 1, "(") ? Close(t, i + 1) + 1 : i + 1;
                t.RemoveRange(i, e - i);
                t.InsertRange(i, new[] { new Tok('w', "PRIMARY"), new Tok('w', "KEY"), new Tok('w', "AUTOINCREMENT") });
                for (int j = i - 1; j > 0 && !t[j].P("(") && !t[j].P(","); j--)
                    if (t[j].K == 'w' && t[j].T.EndsWith("INT", StringComparison.OrdinalIgnoreCase))
                        t[j] = new Tok('w', "INTEGER");
                identity = true;
                i += 2;
            } else if (identity && u == "PRIMARY" && W(t, i + 1, "KEY")) {
                int from = W(t, i - 2, "CONSTRAINT") ? i - 2 : i;
                t.RemoveRange(from, i + 2 - from);
                i = from - 1;
            } else if (u is "CLUSTERED" or "NONCLUSTERED" or "ROWGUIDCOL") {
                t.RemoveAt(i--);
            } else if (u == "MAX" && P(t, i - 1, "(")) {
                t[i] = new Tok('n', "2147483647");
            } else if ((u == "ON" || u == "TEXTIMAGE_ON") && depth == 0 && P(t, i - 1, ")")) {
                t.RemoveRange(i--, Math.Min(2, t.Count - i));
            } else if (u == "DEFAULT" && i + 2 < t.Count && t[i + 1].K == 'w' && P(t, i + 2, "(")) {
                t.Insert(Close(t, i + 2) + 1, new Tok('p', ")"));
                t.Insert(i + 1, new Tok('p', "("));
            } else if (TextTypes.Contains(u) && i >= 2 && (t[i - 1].K == 'w' || t[i - 1].K == 'i')
                       && (P(t, i - 2, "(") || P(t, i - 2, ",") || W(t, i - 2, "ADD") || W(t, i - 2, "COLUMN"))) {
                int e = P(t, i + 1, "(") ? Close(t, i + 1) + 1 : i + 1;
                t.InsertRange(e, new[] { new Tok('w', "COLLATE"), new Tok('w', "CI") });
            }
        }
    }

    // Full-text search: CONTAINS(col, '"w1 w2" AND w3*') and FREETEXT(col, 'words'), case-insensitive word matching.
    static readonly ConcurrentDictionary<string, List<(string Op, List<string> Words, bool Prefix)>> Conditions = new();

    public static bool FtContains(string text, string condition) {
        var terms = Conditions.GetOrAdd(condition, ParseCondition);
        if (terms.Count == 0)
            throw new TSqlException(7645, "Null or empty full-text predicate.");
        List<string> words = Words(text);
        bool result = false;
        foreach (var (op, phrase, prefix) in terms) {
            bool m = Phrase(words, phrase, prefix);
            result = op == "OR" ? result || m : op == "AND NOT" ? result && !m : op == "AND" ? result && m : m;
        }
        return result;
    }

    public static bool FreeText(string text, string condition) {
        var words = new HashSet<string>(Words(text));
        return Words(condition).Any(words.Contains);
    }

    static bool Phrase(List<string> words, List<string> phrase, bool prefix) {
        if (phrase.Count == 0)
            return false;
        for (int s = 0; s + phrase.Count <= words.Count; s++) {
            int j = 0;
            while (j < phrase.Count && (prefix ? words[s + j].StartsWith(phrase[j], StringComparison.Ordinal) : words[s + j] == phrase[j]))
                j++;
            if (j == phrase.Count)
                return true;
        }
        return false;
    }

    static List<(string, List<string>, bool)> ParseCondition(string c) {
        var terms = new List<(string, List<string>, bool)>();
        string op = "";
        int i = 0;
        while (i < c.Length) {
            if (char.IsWhiteSpace(c[i]) || c[i] == '(' || c[i] == ')') {
                i++;
                continue;
            }
            string text;
            if (c[i] == '"') {
                int e = c.IndexOf('"', i + 1);
                if (e < 0)
                    e = c.Length;
                text = c.Substring(i + 1, e - i - 1);
                i = e + 1;
            } else {
                int e = i;
                while (e < c.Length && !char.IsWhiteSpace(c[e]) && c[e] != '"' && c[e] != '(' && c[e] != ')')
                    e++;
                text = c.Substring(i, e - i);
                i = e;
                string u = text.ToUpperInvariant();
                if (u is "AND" or "&" or "OR" or "|" or "NOT" or "&!") {
                    op = u is "OR" or "|" ? "OR" : u is "NOT" or "&!" ? "AND NOT" : op == "AND NOT" ? op : "AND";
                    continue;
                }
            }
            terms.Add((terms.Count == 0 ? "" : op == "" ? "AND" : op, Words(text), text.Contains('*')));
            op = "";
        }
        return terms;
    }

    static bool Single(char c) =>
        (c >= 0x0E00 && c <= 0x0EFF) || (c >= 0x1000 && c <= 0x109F) || (c >= 0x1780 && c <= 0x17FF) || (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF66 && c <= 0xFF9F);

    static List<string> Words(string s) {
        var list = new List<string>();
        var sb = new StringBuilder();
        foreach (char c in s) {
            UnicodeCategory cat = char.GetUnicodeCategory(c);
            bool word = char.IsLetterOrDigit(c) || c == '_' || cat == UnicodeCategory.NonSpacingMark || cat == UnicodeCategory.SpacingCombiningMark;
            if (word && !Single(c)) {
                sb.Append(char.ToLowerInvariant(c));
                continue;
            }
            if (sb.Length > 0) {
                list.Add(sb.ToString());
                sb.Clear();
            }
            if (word)
                list.Add(char.ToLowerInvariant(c).ToString());
        }
        if (sb.Length > 0)
            list.Add(sb.ToString());
        return list;
    }

    // T-SQL LIKE: % _ [set] [^set], case-insensitive.
    static readonly ConcurrentDictionary<string, Regex> LikeCache = new();

    public static bool Like(string pattern, string value, string escape) =>
        LikeCache.GetOrAdd(escape + "\0" + pattern, _ => {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++) {
                char c = pattern[i];
                if (escape != null && escape.Length > 0 && c == escape[0] && i + 1 < pattern.Length)
                    sb.Append(Regex.Escape(pattern[++i].ToString()));
                else if (c == '%')
                    sb.Append(".*");
                else if (c == '_')
                    sb.Append('.');
                else if (c == '[' && pattern.IndexOf(']', i + 1) > i + 1) {
                    int e = pattern.IndexOf(']', i + 1);
                    string set = pattern.Substring(i + 1, e - i - 1);
                    bool neg = set.StartsWith('^');
                    sb.Append(neg ? "[^" : "[").Append(Regex.Escape(neg ? set.Substring(1) : set).Replace("\\-", "-").Replace("]", "\\]")).Append(']');
                    i = e;
                } else
                    sb.Append(Regex.Escape(c.ToString()));
            }
            return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }).IsMatch(value);
}

static class Db {
    const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    static SqliteConnection _con;
    static readonly object Lock = new object();

    public static void Open(string file, string schema) {
        bool isNew = !File.Exists(file) || new FileInfo(file).Length == 0;
        _con = new SqliteConnection("Data Source=" + file);
        _con.Open();
        _con.CreateCollation("CI", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        _con.CreateFunction("like", (object p, object v) => p == null || v == null ? null : (object)(TSql.Like(Text(p), Text(v), null) ? 1L : 0L));
        _con.CreateFunction("like", (object p, object v, object e) => p == null || v == null ? null : (object)(TSql.Like(Text(p), Text(v), Text(e)) ? 1L : 0L));
        _con.CreateFunction("ft_contains", (object v, object c) => v == null ? 0L : TSql.FtContains(Text(v), Text(c)) ? 1L : 0L);
        _con.CreateFunction("ft_freetext", (object v, object c) => v == null ? 0L : TSql.FreeText(Text(v), Text(c)) ? 1L : 0L);
        _con.CreateFunction("getdate", () => Format(DateTime.Now), false);
        _con.CreateFunction("getutcdate", () => Format(DateTime.UtcNow), false);
        _con.CreateFunction("dateadd", (string part, long n, object d) => Date(d) is DateTime dt ? Format(Part(part) switch {
            "year" => dt.AddYears((int)n), "month" => dt.AddMonths((int)n), "day" => dt.AddDays(n), "hour" => dt.AddHours(n),
            "minute" => dt.AddMinutes(n), "second" => dt.AddSeconds(n), _ => throw new TSqlException(155, "'" + part + "' is not a recognized dateadd option.")
        }) : null);
        _con.CreateFunction("datediff", (string part, object a, object b) => Date(a) is DateTime x && Date(b) is DateTime y ? (object)(Part(part) switch {
            "year" => (long)(y.Year - x.Year), "month" => (long)((y.Year - x.Year) * 12 + y.Month - x.Month), "day" => (long)(y.Date - x.Date).TotalDays,
            "hour" => (long)Math.Floor((y - x).TotalHours), "minute" => (long)Math.Floor((y - x).TotalMinutes), "second" => (long)Math.Floor((y - x).TotalSeconds),
            _ => throw new TSqlException(155, "'" + part + "' is not a recognized datediff option.")
        }) : null);
        _con.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        using (var pragma = _con.CreateCommand()) {
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            pragma.ExecuteNonQuery();
        }
        if (!isNew || schema == null)
            return;
        try {
            foreach (string part in Regex.Split(File.ReadAllText(schema), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                foreach (Stmt st in TSql.Translate(part)) {
                    if (st.Error != null)
                        throw new TSqlException(st.ErrorNumber, st.Error);
                    if (!st.NoOp)
                        Run(st.Sql, new Dictionary<string, object>(), (n, d, r, a) => { });
                }
        } catch (Exception ex) {
            _con.Close();
            SqliteConnection.ClearAllPools();
            File.Delete(file);
            throw new Exception("schema " + schema + " failed: " + MapError(ex).Message, ex);
        }
    }

    static string Part(string p) => p.ToLowerInvariant() switch {
        "yy" or "yyyy" => "year", "mm" or "m" => "month", "dd" or "d" => "day", "hh" => "hour", "mi" or "n" => "minute", "ss" or "s" => "second", var x => x
    };
    static object Date(object v) => v == null ? null : Convert(v, ColType.Date);
    static string Format(DateTime d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);

    static string Text(object v) => v as string ?? System.Convert.ToString(v, CultureInfo.InvariantCulture);

    public static void Run(string sql, Dictionary<string, object> ps, Action<string[], string[], List<object[]>, long> result) {
        lock (Lock) {
            using var cmd = _con.CreateCommand();
            cmd.CommandText = sql;
            foreach (var p in ps)
                if (sql.Contains(p.Key, StringComparison.Ordinal))
                    cmd.Parameters.AddWithValue(p.Key, Store(p.Value));
            using var r = cmd.ExecuteReader();
            if (r.FieldCount == 0) {
                result(null, null, null, r.RecordsAffected);
                return;
            }
            var names = new string[r.FieldCount];
            var decls = new string[r.FieldCount];
            for (int i = 0; i < names.Length; i++) {
                names[i] = r.GetName(i);
                try {
                    decls[i] = r.GetDataTypeName(i);
                } catch {
                    decls[i] = "BLOB";
                }
            }
            var rows = new List<object[]>();
            while (r.Read()) {
                var row = new object[names.Length];
                r.GetValues(row);
                for (int i = 0; i < row.Length; i++)
                    if (row[i] is DBNull)
                        row[i] = null;
                rows.Add(row);
            }
            result(names, decls, rows, rows.Count);
        }
    }

    static object Store(object v) => v switch {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        byte or short or int => System.Convert.ToInt64(v),
        float f => (double)f,
        decimal d => (double)d,
        DateTime dt => Format(dt),
        Guid g => g.ToString().ToUpperInvariant(),
        _ => v
    };

    public static ColType TypeOf(string decl, List<object[]> rows, int col) {
        string d = (decl ?? "").ToUpperInvariant();
        ColType t;
        if (d is "INT" or "SMALLINT" or "TINYINT")
            t = ColType.Int;
        else if (d == "BIGINT")
            t = ColType.BigInt;
        else if (d == "BIT")
            t = ColType.Bit;
        else if (d.Contains("DATE"))
            t = ColType.Date;
        else if (d == "UNIQUEIDENTIFIER")
            t = ColType.Guid;
        else if (d is "FLOAT" or "REAL" or "DECIMAL" or "NUMERIC" or "MONEY" or "DOUBLE")
            t = ColType.Float;
        else if (d.Contains("BINARY") || d == "IMAGE")
            t = ColType.Bin;
        else if (d.Contains("CHAR") || d.Contains("TEXT"))
            t = ColType.Str;
        else {
            object first = rows.Select(r => r[col]).FirstOrDefault(v => v != null);
            t = first switch { long => ColType.Int, double => ColType.Float, byte[] => ColType.Bin, _ => ColType.Str };
        }
        if (t == ColType.Int && rows.Any(r => r[col] is long l && (l > int.MaxValue || l < int.MinValue)))
            t = ColType.BigInt;
        if (t == ColType.Str && rows.Any(r => r[col] is string s && s.Length > 4000))
            t = ColType.StrMax;
        if (t == ColType.Bin && rows.Any(r => r[col] is byte[] b && b.Length > 8000))
            t = ColType.BinMax;
        return t;
    }

    public static object Convert(object v, ColType t) {
        if (v == null)
            return null;
        switch (t) {
            case ColType.Int: case ColType.BigInt:
                return v is long ? v : v is double d ? (long)d : long.TryParse(Text(v), NumberStyles.Any, CultureInfo.InvariantCulture, out long l) ? l : null;
            case ColType.Bit:
                return v is long x ? x != 0 : v is double y ? y != 0 : Text(v).Trim() is "1" || Text(v).Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            case ColType.Float:
                return v is double ? v : double.TryParse(Text(v), NumberStyles.Any, CultureInfo.InvariantCulture, out double f) ? f : null;
            case ColType.Date:
                return DateTime.TryParse(Text(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) ? dt : null;
            case ColType.Guid:
                return v is byte[] b && b.Length == 16 ? new Guid(b) : Guid.TryParse(Text(v), out Guid g) ? g : null;
            case ColType.Str: case ColType.StrMax:
                return v is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Text(v);
            default:
                return v as byte[] ?? Encoding.Unicode.GetBytes(Text(v));
        }
    }

    public static (int Number, string Message) MapError(Exception ex) {
        if (ex is TSqlException t)
            return (t.Number, t.Message);
        string m = ex.Message;
        if (ex is SqliteException) {
            int a = m.IndexOf('\''), b = m.LastIndexOf('\'');
            if (a >= 0 && b > a)
                m = m.Substring(a + 1, b - a - 1);
        }
        Match x;
        if ((x = Regex.Match(m, "^no such table: (.*)$")).Success)
            return (208, "Invalid object name '" + x.Groups[1].Value + "'.");
        if ((x = Regex.Match(m, "^(?:no such column: |table \\S+ has no column named )(.*)$")).Success)
            return (207, "Invalid column name '" + x.Groups[1].Value + "'.");
        if ((x = Regex.Match(m, "^NOT NULL constraint failed: (\\w+)\\.(\\w+)")).Success)
            return (515, "Cannot insert the value NULL into column '" + x.Groups[2].Value + "', table '" + x.Groups[1].Value + "'; column does not allow nulls.");
        if ((x = Regex.Match(m, "Must add values for the following parameters: (\\S+)")).Success)
            return (137, "Must declare the scalar variable \"" + x.Groups[1].Value.TrimEnd(',') + "\".");
        if (m.StartsWith("UNIQUE constraint failed"))
            return (2627, "Violation of UNIQUE KEY constraint: " + m);
        if (m.Contains("syntax error"))
            return (102, "Incorrect syntax: " + m);
        return (50000, m);
    }
}
