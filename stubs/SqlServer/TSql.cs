// Stand-in for Microsoft SQL Server: the SQLite side. Translates the T-SQL the product sends (TOP, CONTAINS,
// N'' literals, [names], DELETE without FROM, IDENTITY and (MAX) in CREATE TABLE, information_schema.tables,
// the DBCC DBREINDEX cursor loop as REINDEX, ...) to SQLite, compares text case-insensitively (collation CI,
// LIKE) and maps SQLite values back to SQL Server types.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

sealed class Stmt {
    public string Sql, Error, ForEach;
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

    /// <summary>
    /// Lists only SQLite tables, with just table_name and table_type, while SQL Server's view also
    /// lists views and has catalog and schema columns.
    /// </summary>
    const string InformationSchemaTables = "(SELECT name AS table_name, 'BASE TABLE' COLLATE CI AS table_type FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%')";

    static readonly HashSet<string> TextTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "NVARCHAR", "UNIQUEIDENTIFIER" };

    /// <summary>
    /// Splits only at semicolons, so two statements written without one between them reach SQLite
    /// as a single statement, whereas T-SQL does not require the separator.
    /// </summary>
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
        // A cursor over a query whose loop runs DBCC DBREINDEX on each fetched name: REINDEX each name.
        int cursor = t.FindIndex(k => k.Is("CURSOR"));
        if (cursor > 0 && W(t, cursor + 1, "FOR") && t.Exists(k => k.Is("DBREINDEX"))) {
            int open = t.FindIndex(cursor, k => k.Is("OPEN"));
            return new Stmt { Sql = One(t.GetRange(cursor + 2, (open < 0 ? t.Count : open) - cursor - 2)).Sql, ForEach = "REINDEX {0}" };
        }
        if (t[0].K != 'w')
            return new Stmt { ErrorNumber = 156, Error = "Incorrect syntax near '" + t[0].T + "'." };
        string verb = t[0].T.ToUpperInvariant();
        if (verb == "DELETE" && !W(t, 1, "FROM"))
            t.Insert(1, new Tok('w', "FROM"));
        string limit = null;
        int top = W(t, 1, "DISTINCT") ? 2 : 1;
        if (verb == "SELECT" && W(t, top, "TOP")) {
            limit = t[top + 1].T;
            t.RemoveRange(top, 2);
        }
        if (verb == "CREATE")
            Ddl(t);
        var sb = new StringBuilder();
        for (int i = 0; i < t.Count; i++) {
            if (t[i].Is("information_schema") && P(t, i + 1, ".") && W(t, i + 2, "tables")) {
                sb.Append(InformationSchemaTables).Append(' ');
                i += 2;
                continue;
            }
            sb.Append(t[i].Is("CONTAINS") && P(t, i + 1, "(") ? "ft_contains" : Emit(t[i])).Append(' ');
        }
        if (limit != null)
            sb.Append("LIMIT ").Append(limit);
        byte cmd = verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        return new Stmt { Sql = sb.ToString(), Cmd = cmd };
    }

    static string Emit(Tok k) => k.K switch {
        'i' => Ident(k.T),
        'v' => k.T.ToLowerInvariant(),
        _ => k.T
    };

    public static string Ident(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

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
                // IDENTITY's seed and increment are dropped and the column becomes an SQLite
                // INTEGER PRIMARY KEY AUTOINCREMENT, so numbering follows SQLite rather than the
                // declared seed and step as in SQL Server.
                int e = P(t, i + 1, "(") ? Close(t, i + 1) + 1 : i + 1;
                t.RemoveRange(i, e - i);
                t.InsertRange(i, new[] { new Tok('w', "PRIMARY"), new Tok('w', "KEY"), new Tok('w', "AUTOINCREMENT") });
                for (int j = i - 1; j > 0 && !t[j].P("(") && !t[j].P(","); j--)
                    if (t[j].K == 'w' && t[j].T.EndsWith("INT", StringComparison.OrdinalIgnoreCase))
                        t[j] = new Tok('w', "INTEGER");
                identity = true;
                i += 2;
            } else if (identity && u == "PRIMARY" && W(t, i + 1, "KEY")) {
                t.RemoveRange(i--, 2);
            } else if (u == "ROWGUIDCOL") {
                t.RemoveAt(i--);
            } else if (u == "MAX" && P(t, i - 1, "(")) {
                t[i] = new Tok('n', "2147483647");
            } else if (u == "DEFAULT" && i + 2 < t.Count && t[i + 1].K == 'w' && P(t, i + 2, "(")) {
                t.Insert(Close(t, i + 2) + 1, new Tok('p', ")"));
                t.Insert(i + 1, new Tok('p', "("));
            } else if (TextTypes.Contains(u) && i >= 2 && (t[i - 1].K == 'w' || t[i - 1].K == 'i') && (P(t, i - 2, "(") || P(t, i - 2, ","))) {
                int e = P(t, i + 1, "(") ? Close(t, i + 1) + 1 : i + 1;
                t.InsertRange(e, new[] { new Tok('w', "COLLATE"), new Tok('w', "CI") });
            }
        }
    }

    // Full-text search: CONTAINS(col, '"w1 w2"'), with prefix terms when the phrase holds '*' ('"w1* w2*"'),
    // case-insensitive word matching.
    public static bool FtContains(string text, string condition) {
        // The whole condition is one phrase: AND, OR or NEAR are matched as plain words, where SQL
        // Server full-text search reads them as operators, and no full-text index is needed here.
        List<string> phrase = Words(condition), words = Words(text);
        if (phrase.Count == 0)
            throw new TSqlException(7645, "Null or empty full-text predicate.");
        bool prefix = condition.Contains('*');
        for (int s = 0; s + phrase.Count <= words.Count; s++) {
            int j = 0;
            while (j < phrase.Count && (prefix ? words[s + j].StartsWith(phrase[j], StringComparison.Ordinal) : words[s + j] == phrase[j]))
                j++;
            if (j == phrase.Count)
                return true;
        }
        return false;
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

    public static bool Like(string pattern, string value) =>
        LikeCache.GetOrAdd(pattern, _ => {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++) {
                char c = pattern[i];
                if (c == '%')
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
        _con.CreateFunction("like", (object p, object v) => p == null || v == null ? null : (object)(TSql.Like(Text(p), Text(v)) ? 1L : 0L));
        _con.CreateFunction("ft_contains", (object v, object c) => v == null ? 0L : TSql.FtContains(Text(v), Text(c)) ? 1L : 0L);
        _con.CreateFunction("getutcdate", () => Format(DateTime.UtcNow), false);
        _con.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        using (var pragma = _con.CreateCommand()) {
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            pragma.ExecuteNonQuery();
        }
        if (!isNew || schema == null)
            return;
        try {
            foreach (Stmt st in TSql.Translate(File.ReadAllText(schema)))
                Run(st.Sql, new Dictionary<string, object>(), (n, d, r, a) => { });
        } catch (Exception ex) {
            _con.Close();
            SqliteConnection.ClearAllPools();
            File.Delete(file);
            throw new Exception("schema " + schema + " failed: " + MapError(ex).Message, ex);
        }
    }

    static string Format(DateTime d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);

    static string Text(object v) => v as string ?? System.Convert.ToString(v, CultureInfo.InvariantCulture);

    public static void Run(string sql, Dictionary<string, object> ps, Action<string[], string[], List<object[]>, long> result) {
        // One lock over the single shared connection runs the statements of all client connections
        // one at a time, whereas SQL Server runs sessions concurrently.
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
        DateTime dt => Format(dt),
        Guid g => g.ToString().ToUpperInvariant(),
        _ => v
    };

    public static ColType TypeOf(string decl, List<object[]> rows, int col) {
        string d = (decl ?? "").ToUpperInvariant();
        ColType t;
        // DECIMAL, NUMERIC and MONEY go out as float, TINYINT and SMALLINT as int, and every type
        // whose name holds DATE as datetime, whereas SQL Server keeps the declared type.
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

    /// <summary>
    /// Errors not raised as TSqlException, such as SQLite constraint or missing-table errors, all
    /// get number 50000 with SQLite's message, while SQL Server gives each its own number.
    /// </summary>
    public static (int Number, string Message) MapError(Exception ex) => ex is TSqlException t ? (t.Number, t.Message) : (50000, ex.Message);
}
