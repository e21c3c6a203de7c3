/*
 * STAND-IN for Microsoft SQL Server: runs the T-SQL that DatabaseUpdater and its scripts send. Each
 * database is one SQLite file in the data folder (master always there); plain statements are
 * rewritten into SQLite, while control flow (DECLARE, SET, IF, BEGIN ... END, EXEC, RETURN), stored
 * procedures (kept as text, run with their arguments bound), the catalog (sysobjects, object_id,
 * INFORMATION_SCHEMA, sys.databases, sys.server_principals, sp_helptext, sp_helpindex,
 * sp_helprotect), security statements, and BACKUP / RESTORE (files of backup sets) are done here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class Session
    {
        static int counter;
        public readonly int Id = Interlocked.Increment(ref counter);
        readonly Engine engine;
        public string Database, LoginDatabase;
        public SqliteConnection Conn;
        public int TranCount;

        public Session(Engine engine, string database)
        {
            this.engine = engine;
            LoginDatabase = Database = database;
            Conn = engine.Open(database, this);
        }

        public void Use(string database)
        {
            Conn.Dispose();
            Conn = engine.Open(database, this);
            Database = database;
        }

        public void Begin() { if (TranCount++ == 0) Engine.Exec(Conn, "BEGIN"); }

        public void Commit()
        {
            if (TranCount == 0) throw new TsqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--TranCount == 0) Engine.Exec(Conn, "COMMIT");
        }

        public void Rollback()
        {
            if (TranCount == 0) throw new TsqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount = 0;
            Engine.Exec(Conn, "ROLLBACK");
        }

        public void Reset()
        {
            if (TranCount > 0) Rollback();
            if (!string.Equals(Database, LoginDatabase, StringComparison.OrdinalIgnoreCase)) Use(LoginDatabase);
        }

        public void Close()
        {
            try { if (TranCount > 0) Rollback(); } catch (Exception) { }
            Conn.Dispose();
        }
    }

    class Ctx
    {
        public Session S;
        public TokenWriter Tw;
        public List<Token> T;
        public string Source;
        public Dictionary<string, object> Vars = new Dictionary<string, object>();
        public bool InProc, Stop;
        public int Error;
        public long RowCount;
        public int? Return;
    }

    class BatchAbort : Exception { }

    class Arg { public string Name; public object Value; public string OutVar; }

    public partial class Engine
    {
        public readonly string DataDir;
        public readonly string ServerName = Environment.MachineName;
        readonly object serverLock = new object();
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("SQLSTANDIN-BACKUP1\n");

        const string Catalog =
            "CREATE TABLE IF NOT EXISTS __objects(name TEXT COLLATE NOCASE, xtype TEXT, tbl TEXT COLLATE NOCASE, keys TEXT);" +
            "CREATE TABLE IF NOT EXISTS __procs(name TEXT COLLATE NOCASE PRIMARY KEY, text TEXT);" +
            "CREATE TABLE IF NOT EXISTS __coltypes(tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, type TEXT);" +
            "CREATE TABLE IF NOT EXISTS __principals(name TEXT COLLATE NOCASE PRIMARY KEY, type TEXT);" +
            "CREATE TABLE IF NOT EXISTS __rolemembers(role TEXT COLLATE NOCASE, member TEXT COLLATE NOCASE);" +
            "CREATE TABLE IF NOT EXISTS __grants(obj TEXT COLLATE NOCASE, grantee TEXT COLLATE NOCASE, action TEXT);";
        const string NotInternal = " NOT LIKE '\\_\\_%' ESCAPE '\\' AND {0} NOT LIKE 'sqlite\\_%' ESCAPE '\\'";
        static readonly string Views =
            "CREATE TEMP VIEW sysobjects AS SELECT name, objid(name) AS id, xtype, xtype AS type, 1 AS uid FROM (" +
            " SELECT name, 'U' AS xtype FROM main.sqlite_master WHERE type='table' AND name" + string.Format(NotInternal, "name") +
            " UNION ALL SELECT name, 'V' FROM main.sqlite_master WHERE type='view' UNION ALL SELECT name, 'P' FROM main.__procs" +
            " UNION ALL SELECT name, xtype FROM main.__objects);" +
            "CREATE TEMP VIEW sys_objects AS SELECT name, id AS object_id, xtype AS type FROM sysobjects;" +
            "CREATE TEMP VIEW information_schema_views AS SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, sql AS VIEW_DEFINITION FROM main.sqlite_master WHERE type='view';" +
            "CREATE TEMP VIEW information_schema_tables AS SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE" +
            " FROM main.sqlite_master WHERE type IN ('table','view') AND name" + string.Format(NotInternal, "name") + ";" +
            "CREATE TEMP VIEW information_schema_columns AS SELECT 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION," +
            " CASE WHEN p.\"notnull\" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, p.dflt_value AS COLUMN_DEFAULT, typeinfo(coalesce(t.type, p.type), 0) AS DATA_TYPE," +
            " typeinfo(coalesce(t.type, p.type), 1) AS CHARACTER_MAXIMUM_LENGTH, typeinfo(coalesce(t.type, p.type), 2) AS NUMERIC_PRECISION" +
            " FROM main.sqlite_master m JOIN pragma_table_info(m.name, 'main') p LEFT JOIN main.__coltypes t ON t.tbl = m.name AND t.col = p.name" +
            " WHERE m.type = 'table' AND m.name" + string.Format(NotInternal, "m.name") + ";";

        public Engine(string dataDir)
        {
            DataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            using (var master = Open("master", null))
                Exec(master, "CREATE TABLE IF NOT EXISTS __databases(name TEXT COLLATE NOCASE PRIMARY KEY);" +
                             "CREATE TABLE IF NOT EXISTS __logins(name TEXT COLLATE NOCASE PRIMARY KEY, default_database TEXT);" +
                             "CREATE TABLE IF NOT EXISTS __srvrolemembers(role TEXT COLLATE NOCASE, login TEXT COLLATE NOCASE);");
        }

        string FileOf(string database) { return Path.Combine(DataDir, database.ToLowerInvariant() + ".db"); }

        public static void Exec(SqliteConnection c, string sql)
        {
            using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        }

        static List<object[]> Rows(SqliteConnection c, string sql, params object[] args)
        {
            var rows = new List<object[]>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
            }
            return rows;
        }

        T WithMaster<T>(Func<SqliteConnection, T> f)
        {
            lock (serverLock) using (var m = Open("master", null)) return f(m);
        }

        public SqliteConnection Open(string database, Session session)
        {
            var c = new SqliteConnection("Data Source=" + FileOf(database) + ";Pooling=False;Default Timeout=30");
            c.Open();
            Exec(c, "PRAGMA journal_mode=WAL;" + Catalog);
            c.CreateFunction("objid", (string n) => (long)ObjId(n));
            // object_id hashes the last part of the name whether or not such an object exists, so
            // it never gives NULL for a non-null name and ignores any database or schema prefix;
            // SQL Server gives NULL for a missing object. Matching against sysobjects.id still
            // finds only existing objects.
            c.CreateFunction("object_id", (string n) => n == null ? (long?)null : ObjId(Unquote(n)));
            c.CreateFunction("quotename", (string n) => n == null ? null : "[" + n.Replace("]", "]]") + "]");
            // Any property other than MachineName and ProductVersion gives the server name, and
            // ProductVersion is a fixed string; SQL Server gives each property its own value and
            // NULL for an unknown name.
            c.CreateFunction("serverproperty", (string p) => p != null && p.ToLowerInvariant() == "machinename" ? Environment.MachineName : p != null && p.ToLowerInvariant() == "productversion" ? "15.0.2000.5" : ServerName);
            c.CreateFunction("isnull", (object a, object b) => a ?? b);
            c.CreateFunction("len", (string s) => s == null ? (long?)null : s.TrimEnd().Length);
            c.CreateFunction("db_name", () => session == null ? database : session.Database);
            c.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
            c.CreateFunction("typeinfo", (string decl, long part) => TypeInfo(decl, (int)part));
            Exec(c, Views);
            return c;
        }

        /// <summary>
        /// The id is a 31-bit FNV-1a hash of the lowercased name, so a name has the same id in
        /// every database and two names can share an id; SQL Server gives each object its own id
        /// within its database.
        /// </summary>
        static long ObjId(string name)
        {
            uint h = 2166136261;
            foreach (char ch in (name ?? "").ToLowerInvariant()) h = (h ^ ch) * 16777619;
            return (long)(h & 0x7FFFFFFF);
        }

        /// <summary>'[dbo].[Name]' or 'dbo.Name' gives 'Name'.</summary>
        static string Unquote(string name)
        {
            var toks = Lexer.Tokenize(name).Where(t => !t.IsP(".")).ToList();
            return toks.Count == 0 ? name : toks[toks.Count - 1].Text;
        }

        /// <summary>DATA_TYPE (0), CHARACTER_MAXIMUM_LENGTH (1) and NUMERIC_PRECISION (2) of a declared type.</summary>
        static object TypeInfo(string decl, int part)
        {
            string d = (decl ?? "").Trim().ToLowerInvariant();
            int paren = d.IndexOf('(');
            string name = (paren < 0 ? d : d.Substring(0, paren)).Trim();
            string[] args = paren < 0 ? new string[0] : d.Substring(paren + 1).TrimEnd(')').Split(',');
            if (name == "integer") name = "bigint";
            if (part == 0) return name;
            bool chars = name.Contains("char") || name.Contains("binary");
            if (part == 1)
            {
                if (!chars) return null;
                if (args.Length == 0) return 1L;
                return args[0].Trim() == "max" ? -1L : long.Parse(args[0].Trim());
            }
            switch (name)
            {
                case "int": return 10L;
                case "bigint": return 19L;
                case "smallint": return 5L;
                case "tinyint": return 3L;
                case "float": return 53L;
                case "real": return 24L;
                case "money": return 19L;
                case "decimal": case "numeric": return args.Length > 0 ? long.Parse(args[0].Trim()) : 18L;
                default: return null;
            }
        }

        /// <summary>The SQL type a result column is sent as, from its declared SQLite type.</summary>
        static string MapType(string decl)
        {
            string d = (decl ?? "").ToLowerInvariant();
            // Decimal, numeric and money columns go out as float, so a client reads a double where
            // SQL Server would give a decimal.
            if (d == "" || decl == "BLOB") return null;
            if (d.Contains("binary") || d.Contains("image") || d.Contains("blob") || d.Contains("rowversion") || d == "timestamp") return "varbinary";
            if (d.StartsWith("bigint") || d == "integer") return "bigint";
            if (d.Contains("int")) return "int";
            if (d.StartsWith("bit")) return "bit";
            if (d.Contains("float") || d.Contains("real") || d.Contains("decimal") || d.Contains("numeric") || d.Contains("money")) return "float";
            if (d.Contains("date") || d.Contains("time")) return "datetime";
            return "nvarchar";
        }

        public static string AsText(object v)
        {
            if (v is double) return ((double)v).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (v is byte[]) return BitConverter.ToString((byte[])v).Replace("-", "");
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        public string FindDatabase(string name)
        {
            if (string.Equals(name, "master", StringComparison.OrdinalIgnoreCase)) return "master";
            return WithMaster(m => Rows(m, "SELECT name FROM __databases WHERE name = @p0", name).Select(r => (string)r[0]).FirstOrDefault());
        }

        static TsqlError Map(SqliteException e)
        {
            string m = e.Message;
            string detail = m.Substring(m.LastIndexOf(": ", StringComparison.Ordinal) + 2).Trim().TrimEnd('.', '\'');
            if (m.Contains("no such table")) return new TsqlError(208, "Invalid object name '" + detail + "'.");
            if (m.Contains("no such column")) return new TsqlError(207, "Invalid column name '" + detail + "'.");
            if (m.Contains("already exists")) return new TsqlError(2714, "There is already an object named '" + m.Split(' ').Reverse().Skip(2).First() + "' in the database.");
            if (m.Contains("UNIQUE constraint") || m.Contains("PRIMARY KEY")) return new TsqlError(2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key (" + detail + ").", 14);
            if (m.Contains("NOT NULL constraint")) return new TsqlError(515, "Cannot insert the value NULL into column '" + detail + "'; column does not allow nulls.");
            if (m.Contains("syntax error")) return new TsqlError(102, "Incorrect syntax: " + m);
            if (e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6) return new TsqlError(1222, "Lock request time out period exceeded.");
            return new TsqlError(50000, m);
        }

        // ---------------------------------------------------------------- entry points

        public void ExecuteBatch(Session s, string sql, TokenWriter tw)
        {
            Run(new Ctx { S = s, Tw = tw, T = Lexer.Tokenize(sql), Source = sql });
        }

        void Run(Ctx c)
        {
            try
            {
                int i = 0;
                while (i < c.T.Count && !c.Stop) Statement(c, ref i);
            }
            catch (BatchAbort) { }
        }

        public int? ExecuteRpc(Session s, string proc, List<KeyValuePair<string, object>> args, TokenWriter tw)
        {
            var c = new Ctx { S = s, Tw = tw, T = new List<Token>() };
            try
            {
                if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    var inner = new Ctx { S = s, Tw = tw, Source = Convert.ToString(args[0].Value) };
                    inner.T = Lexer.Tokenize(inner.Source);
                    // The parameter definition string in args[1] is not read, so values keep the
                    // types the client sent, and the inner variables are dropped afterwards, so no
                    // OUTPUT parameter of sp_executesql is filled, unlike SQL Server.
                    foreach (var a in args.Skip(2)) inner.Vars[a.Key.ToLowerInvariant()] = a.Value;
                    Run(inner);
                    return 0;
                }
                return CallProc(c, Unquote(proc), args.Select(a => new Arg { Name = a.Key == "" ? null : a.Key.ToLowerInvariant(), Value = a.Value }).ToList());
            }
            catch (TsqlError e) { tw.Message(true, e.Number, e.Class, e.Message, ServerName); }
            catch (SqliteException e) { var m = Map(e); tw.Message(true, m.Number, m.Class, m.Message, ServerName); }
            catch (BatchAbort) { }
            return null;
        }

        // ---------------------------------------------------------------- statements

        static readonly HashSet<string> Starters = new HashSet<string>(new[] { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END",
            "EXEC", "EXECUTE", "RETURN", "CREATE", "ALTER", "DROP", "GRANT", "BACKUP", "RESTORE", "PRINT", "WHILE", "COMMIT", "ROLLBACK", "USE", "TRUNCATE", "RAISERROR" });
        static readonly HashSet<string> ObjectKinds = new HashSet<string>(new[] { "TABLE", "PROCEDURE", "PROC", "VIEW", "LOGIN", "DATABASE", "INDEX", "FUNCTION", "TRIGGER", "ROLE", "USER" });

        /// <summary>Where the statement (or expression) whose first word is first ends: the next word that starts a statement, outside parentheses.</summary>
        static int ScanEnd(List<Token> T, int from, string first)
        {
            int depth = 0, cases = 0;
            bool sawSet = false, sawSelect = false;
            for (int j = from; j < T.Count; j++)
            {
                Token t = T[j];
                if (t.IsP("(")) depth++;
                else if (t.IsP(")")) depth--;
                else if (t.Kind == Kind.Word && depth == 0)
                {
                    string u = t.Upper, p = j > 0 ? (T[j - 1].Upper ?? T[j - 1].Text) : "";
                    if (u == "CASE") cases++;
                    else if (u == "END" && cases > 0) cases--;
                    else if (u == "ELSE" && cases > 0) { }
                    else if (Starters.Contains(u))
                    {
                        bool part = (p == "ON" && (u == "DELETE" || u == "UPDATE")) || p == "GRANT" || p == "," || p == "UNION" || p == "ALL" || p == "EXCEPT" || p == "INTERSECT"
                            || (u == "SELECT" && p == "AS");
                        if (first == "UPDATE" && u == "SET" && !sawSet) part = sawSet = true;
                        if (first == "INSERT" && (u == "SELECT" || u == "EXEC" || u == "EXECUTE") && !sawSelect) part = sawSelect = true;
                        if (first == "ALTER" && (u == "SET" || ((u == "DROP" || u == "ALTER") && !(j + 1 < T.Count && ObjectKinds.Contains(T[j + 1].Upper ?? ""))))) part = true;
                        if (!part) return j;
                    }
                }
            }
            return T.Count;
        }

        static int StatementEnd(List<Token> T, int i) { return ScanEnd(T, i + 1, T[i].Upper); }

        void Statement(Ctx c, ref int i)
        {
            Token t = c.T[i];
            if (t.IsP(";")) { i++; return; }
            int start = i;
            string k = t.Upper;
            try
            {
                Dispatch(c, ref i);
                // IF, ELSE, BEGIN and RETURN leave @@ERROR as their inner statements set it; in
                // SQL Server every statement, IF included, resets it.
                if (k != "IF" && k != "BEGIN" && k != "RETURN" && k != "ELSE") c.Error = 0;
            }
            catch (Exception ex) when (ex is TsqlError || ex is SqliteException)
            {
                TsqlError e = ex as TsqlError ?? Map((SqliteException)ex);
                c.Tw.Message(true, e.Number, e.Class, e.Message, ServerName);
                Done(c, 0x03, 0);
                c.Error = e.Number;
                if (i <= start) i = StatementEnd(c.T, start);
                // Only these errors end the batch, and only from here on, after earlier statements
                // have run; SQL Server checks the whole batch's syntax first and runs none of it
                // on a syntax error.
                if (e.Number == 208 || e.Number == 207 || e.Number == 102 || e.Number == 137) throw new BatchAbort();
            }
        }

        void Skip(Ctx c, ref int i)
        {
            Token t = c.T[i];
            if (t.Is("BEGIN") && !(i + 1 < c.T.Count && (c.T[i + 1].Is("TRAN") || c.T[i + 1].Is("TRANSACTION"))))
            {
                int depth = 0;
                for (; i < c.T.Count; i++)
                {
                    if (c.T[i].Is("BEGIN") || c.T[i].Is("CASE")) depth++;
                    else if (c.T[i].Is("END") && --depth == 0) { i++; return; }
                }
                return;
            }
            if (t.Is("IF"))
            {
                i = ScanEnd(c.T, i + 1, "IF");
                Skip(c, ref i);
                if (i < c.T.Count && c.T[i].Is("ELSE")) { i++; Skip(c, ref i); }
                return;
            }
            i = StatementEnd(c.T, i);
        }

        void Dispatch(Ctx c, ref int i)
        {
            List<Token> T = c.T;
            Token t = T[i];
            if (t.Kind != Kind.Word) throw new TsqlError(102, "Incorrect syntax near '" + t.Text + "'.", 15);
            int end;
            switch (t.Upper)
            {
                case "BEGIN":
                    if (i + 1 < T.Count && (T[i + 1].Is("TRAN") || T[i + 1].Is("TRANSACTION")))
                    {
                        i = StatementEnd(T, i);
                        c.S.Begin();
                        return;
                    }
                    i++;
                    while (i < T.Count && !T[i].Is("END") && !c.Stop) Statement(c, ref i);
                    if (c.Stop) return;
                    if (i >= T.Count) throw new TsqlError(102, "Incorrect syntax near the end of the batch: END expected.", 15);
                    i++;
                    return;
                case "IF":
                    end = ScanEnd(T, i + 1, "IF");
                    bool cond = Convert.ToInt64(Eval(c, i + 1, end, "CASE WHEN ", " THEN 1 ELSE 0 END") ?? 0L) == 1;
                    i = end;
                    if (i >= T.Count) return;
                    if (cond) Statement(c, ref i); else Skip(c, ref i);
                    if (!c.Stop && i < T.Count && T[i].Is("ELSE"))
                    {
                        i++;
                        if (cond) Skip(c, ref i); else Statement(c, ref i);
                    }
                    return;
                case "DECLARE":
                    end = StatementEnd(T, i);
                    i++;
                    while (i < end)
                    {
                        string name = T[i++].Text;
                        if (i < end && T[i].Is("AS")) i++;
                        if (i < end && T[i].IsName("TABLE")) throw new TsqlError(102, "Table variables are not supported by the stand-in.", 15);
                        i++;
                        if (i < end && T[i].IsP("(")) i = Close(T, i) + 1;
                        object value = null;
                        if (i < end && T[i].IsP("="))
                        {
                            int e = ListEnd(T, i + 1, end);
                            value = Eval(c, i + 1, e);
                            i = e;
                        }
                        // The declared type is skipped and the value is stored as evaluated, so
                        // DECLARE @s varchar(3) = 'abcdef' keeps all six characters and DECLARE @n
                        // int = '5' holds a string; SQL Server converts to the declared type.
                        c.Vars[name] = value;
                        if (i < end && T[i].IsP(",")) i++;
                    }
                    i = end;
                    return;
                case "SET":
                    end = StatementEnd(T, i);
                    // Only SET @variable = expression has an effect: options such as SET NOCOUNT
                    // ON are accepted and ignored, so row counts are still sent, whereas SQL
                    // Server applies them.
                    if (i + 2 < end && T[i + 1].Kind == Kind.Var && T[i + 2].IsP("="))
                    {
                        if (!c.Vars.ContainsKey(T[i + 1].Text)) throw Undeclared(T[i + 1].Text);
                        c.Vars[T[i + 1].Text] = Eval(c, i + 3, end);
                    }
                    i = end;
                    return;
                case "SELECT":
                    end = StatementEnd(T, i);
                    if (i + 2 < end && T[i + 1].Kind == Kind.Var && T[i + 2].IsP("=")) AssignSelect(c, i, end);
                    else Query(c, i, end);
                    i = end;
                    return;
                case "INSERT": case "UPDATE": case "DELETE": case "TRUNCATE":
                    end = StatementEnd(T, i);
                    NonQuery(c, i, end);
                    i = end;
                    return;
                case "EXEC": case "EXECUTE":
                    Exec(c, ref i);
                    return;
                case "RETURN":
                    end = StatementEnd(T, i);
                    c.Return = end > i + 1 ? Convert.ToInt32(Eval(c, i + 1, end) ?? 0L) : 0;
                    c.Stop = true;
                    i = end;
                    return;
                case "COMMIT": case "ROLLBACK":
                    end = StatementEnd(T, i);
                    if (t.Is("COMMIT")) c.S.Commit(); else c.S.Rollback();
                    i = end;
                    return;
                // PRINT sends no message and RAISERROR raises no error here. For WHILE only the
                // condition is passed over, so a following BEGIN ... END body runs once as an
                // ordinary block; SQL Server repeats it while the condition holds.
                case "PRINT": case "RAISERROR": case "WHILE":
                    i = StatementEnd(T, i);
                    return;
                case "USE":
                    end = StatementEnd(T, i);
                    string db = FindDatabase(T[i + 1].Text);
                    if (db == null) throw new TsqlError(911, "Database '" + T[i + 1].Text + "' does not exist. Make sure that the name is entered correctly.");
                    c.S.Use(db);
                    i = end;
                    return;
                case "CREATE": Create(c, ref i); return;
                case "ALTER": Alter(c, ref i); return;
                case "DROP": Drop(c, ref i); return;
                case "GRANT": Grant(c, ref i); return;
                case "BACKUP": Backup(c, ref i); return;
                case "RESTORE": Restore(c, ref i); return;
                default: throw new TsqlError(102, "Incorrect syntax near '" + t.Text + "'.", 15);
            }
        }

        static int Close(List<Token> T, int open)
        {
            int depth = 0;
            for (int j = open; j < T.Count; j++)
            {
                if (T[j].IsP("(")) depth++;
                else if (T[j].IsP(")") && --depth == 0) return j;
            }
            throw new TsqlError(102, "Incorrect syntax: ')' expected.", 15);
        }

        /// <summary>The end of one item of a comma-separated list.</summary>
        static int ListEnd(List<Token> T, int from, int end)
        {
            int depth = 0;
            for (int j = from; j < end; j++)
            {
                if (T[j].IsP("(")) depth++;
                else if (T[j].IsP(")")) depth--;
                else if (T[j].IsP(",") && depth == 0) return j;
            }
            return end;
        }

        static List<KeyValuePair<int, int>> Split(List<Token> T, int from, int end)
        {
            var parts = new List<KeyValuePair<int, int>>();
            while (from < end)
            {
                int e = ListEnd(T, from, end);
                parts.Add(new KeyValuePair<int, int>(from, e));
                from = e + 1;
            }
            return parts;
        }

        /// <summary>DONEINPROC inside a procedure, DONE in a batch.</summary>
        static void Done(Ctx c, ushort status, long count) { c.Tw.Done(c.InProc ? (byte)0xFF : (byte)0xFD, status, count); }

        static TsqlError Undeclared(string name) { return new TsqlError(137, "Must declare the scalar variable \"" + name + "\".", 15); }

        /// <summary>The name at T[i] (possibly [schema].[name]), moving i past it.</summary>
        static string Name(List<Token> T, ref int i)
        {
            string name = T[i++].Text;
            // Only the last part is kept, so other.dbo.T names T in the current database; SQL
            // Server looks in the named database.
            while (i + 1 < T.Count && T[i].IsP(".") && (T[i + 1].Kind == Kind.Name || T[i + 1].Kind == Kind.Word)) { name = T[i + 1].Text; i += 2; }
            return name;
        }

        object Value(Ctx c, Token t)
        {
            if (t.Kind == Kind.Var) { if (!c.Vars.TryGetValue(t.Text, out object v)) throw Undeclared(t.Text); return v; }
            if (t.Kind == Kind.Num) return t.Text.Contains(".") ? (object)double.Parse(t.Text, System.Globalization.CultureInfo.InvariantCulture) : long.Parse(t.Text);
            if (t.Is("NULL")) return null;
            return t.Text;
        }

        // ---------------------------------------------------------------- translation to SQLite

        static readonly HashSet<string> StringFunctions = new HashSet<string>(new[] { "QUOTENAME", "SERVERPROPERTY", "CAST", "CONVERT", "SUBSTRING", "LEFT", "RIGHT", "LTRIM", "RTRIM", "UPPER", "LOWER", "REPLACE", "DB_NAME", "NEWID" });

        bool IsString(Ctx c, Token t)
        {
            if (t == null) return false;
            if (t.Kind == Kind.Str) return true;
            if (t.Kind == Kind.Var) return c.Vars.TryGetValue(t.Text, out object v) && v is string;
            return t.Kind == Kind.Word && StringFunctions.Contains(t.Upper);
        }

        string Translate(Ctx c, int from, int to, Dictionary<string, object> args)
        {
            List<Token> T = c.T;
            var sb = new StringBuilder();
            var owners = new Stack<string>();
            string limit = null;
            for (int j = from; j < to; j++)
            {
                Token t = T[j];
                Token next = j + 1 < to ? T[j + 1] : null;
                string u = t.Upper;
                if ((t.Kind == Kind.Word || t.Kind == Kind.Name) && t.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && next != null && next.IsP(".")) { j++; continue; }
                if (t.Kind == Kind.Word && (u == "SYS" || u == "INFORMATION_SCHEMA") && next != null && next.IsP(".") && j + 2 < to)
                {
                    string view = (u == "SYS" ? "sys_" : "information_schema_") + T[j + 2].Text.ToLowerInvariant();
                    if (view == "sys_databases" || view == "sys_server_principals") RefreshServerView(c, view);
                    sb.Append(view).Append(' ');
                    j += 2;
                    continue;
                }
                switch (t.Kind)
                {
                    case Kind.Name: sb.Append('"').Append(t.Text.Replace("\"", "\"\"")).Append('"'); break;
                    case Kind.Str: sb.Append('\'').Append(t.Text.Replace("'", "''")).Append('\''); break;
                    case Kind.Num: sb.Append(t.Text); break;
                    case Kind.Var:
                        if (!c.Vars.TryGetValue(t.Text, out object v)) throw Undeclared(t.Text);
                        args[t.Text] = v;
                        sb.Append(t.Text);
                        break;
                    case Kind.SysVar:
                        switch (t.Text)
                        {
                            case "@@error": sb.Append(c.Error); break;
                            case "@@rowcount": sb.Append(c.RowCount); break;
                            case "@@trancount": sb.Append(c.S.TranCount); break;
                            // @@IDENTITY, and SCOPE_IDENTITY() below, become the rowid of the last
                            // row inserted on this connection, whatever the table; SQL Server
                            // keeps the two apart by scope and gives NULL when no identity value
                            // was made.
                            case "@@identity": sb.Append("last_insert_rowid()"); break;
                            case "@@spid": sb.Append(c.S.Id); break;
                            case "@@servername": sb.Append('\'').Append(ServerName).Append('\''); break;
                            // Any other system variable, such as @@VERSION or @@FETCH_STATUS,
                            // becomes this fixed string; SQL Server gives each its own value.
                            default: sb.Append("'Microsoft SQL Server stand-in'"); break;
                        }
                        break;
                    case Kind.Punct:
                        if (t.Text == "(") owners.Push(j > from ? (T[j - 1].Upper ?? "") : "");
                        if (t.Text == ")" && owners.Count > 0) owners.Pop();
                        // + becomes || only when a neighbour is a string literal, a string
                        // variable or a call of a listed string function; between two text columns
                        // it stays +, which SQLite treats as numeric addition where SQL Server
                        // would concatenate.
                        if (t.Text == "+" && (IsString(c, j > from ? T[j - 1] : null) || IsString(c, next) || (j > from && T[j - 1].IsP(")") && StringCall(T, from, j - 1))))
                            sb.Append("||");
                        else sb.Append(t.Text);
                        break;
                    default:
                        if (u == "GETDATE" && next != null && next.IsP("(")) { sb.Append("strftime('%Y-%m-%d %H:%M:%f','now','localtime')"); j += 2; break; }
                        if (u == "SCOPE_IDENTITY" && next != null && next.IsP("(")) { sb.Append("last_insert_rowid()"); j += 2; break; }
                        if (u == "TOP" && next != null)
                        {
                            if (next.IsP("(")) { limit = T[j + 2].Text; j += 3; } else { limit = next.Text; j++; }
                            break;
                        }
                        if (u == "CLUSTERED" || u == "NONCLUSTERED") break;
                        // The collation name is dropped, so a comparison keeps the column's SQLite
                        // collation instead of the one named, unlike SQL Server.
                        if (u == "COLLATE" && next != null) { j++; break; }
                        if (u == "ON" && next != null && next.IsName("PRIMARY")) { j++; break; }
                        if (u == "WITH" && next != null && next.IsP("(") && j + 2 < to && T[j + 2].Kind == Kind.Word && "NOLOCK PAD_INDEX FILLFACTOR IGNORE_DUP_KEY STATISTICS_NORECOMPUTE ALLOW_ROW_LOCKS ALLOW_PAGE_LOCKS".Contains(T[j + 2].Upper))
                        { j = Close(T, j + 1); break; }
                        if (u == "AS" && owners.Count > 0 && owners.Peek() == "CAST" && next != null)
                        {
                            string type = next.Text.ToUpperInvariant();
                            // The target type's length is dropped, so CAST(x AS varchar(3)) keeps
                            // the whole text where SQL Server would cut it to three characters.
                            sb.Append("AS ").Append(type.Contains("INT") || type == "BIT" ? "INTEGER" : type.Contains("FLOAT") || type.Contains("DECIMAL") || type.Contains("NUMERIC") || type == "REAL" || type.Contains("MONEY") ? "REAL" : type.Contains("BINARY") ? "BLOB" : "TEXT").Append(' ');
                            j++;
                            if (j + 1 < to && T[j + 1].IsP("(")) j = Close(T, j + 1);
                            continue;
                        }
                        sb.Append(t.Text);
                        break;
                }
                sb.Append(' ');
            }
            if (limit != null) sb.Append(" LIMIT ").Append(limit);
            return sb.ToString();
        }

        /// <summary>Whether the parenthesis closed at T[close] belongs to a call of a function that gives a string.</summary>
        static bool StringCall(List<Token> T, int from, int close)
        {
            int depth = 0;
            for (int j = close; j > from; j--)
            {
                if (T[j].IsP(")")) depth++;
                else if (T[j].IsP("(") && --depth == 0) return T[j - 1].Kind == Kind.Word && StringFunctions.Contains(T[j - 1].Upper);
            }
            return false;
        }

        void RefreshServerView(Ctx c, string view)
        {
            List<object[]> rows = WithMaster(m => view == "sys_databases"
                ? new List<object[]> { new object[] { "master" } }.Concat(Rows(m, "SELECT name FROM __databases")).ToList()
                : Rows(m, "SELECT name, 'U', default_database FROM __logins UNION ALL SELECT 'sa', 'S', 'master' UNION ALL SELECT 'sysadmin', 'R', NULL UNION ALL SELECT 'public', 'R', NULL"));
            Exec(c.S.Conn, view == "sys_databases"
                ? "CREATE TEMP TABLE IF NOT EXISTS sys_databases(name TEXT COLLATE NOCASE, database_id INTEGER); DELETE FROM sys_databases;"
                : "CREATE TEMP TABLE IF NOT EXISTS sys_server_principals(name TEXT COLLATE NOCASE, principal_id INTEGER, type TEXT, default_database_name TEXT); DELETE FROM sys_server_principals;");
            for (int n = 0; n < rows.Count; n++)
                Rows(c.S.Conn, view == "sys_databases" ? "INSERT INTO sys_databases VALUES (@p0, @p1)" : "INSERT INTO sys_server_principals VALUES (@p0, @p1, @p2, @p3)",
                    rows[n][0], n + 1, rows[n].Length > 1 ? rows[n][1] : null, rows[n].Length > 2 ? rows[n][2] : null);
        }

        SqliteCommand Command(Ctx c, string sql, Dictionary<string, object> args)
        {
            var cmd = c.S.Conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var a in args) cmd.Parameters.AddWithValue(a.Key, a.Value ?? DBNull.Value);
            return cmd;
        }

        object Eval(Ctx c, int from, int to, string before = "", string after = "")
        {
            if (to - from == 1 && before == "" && c.T[from].Kind != Kind.Word && c.T[from].Kind != Kind.SysVar && c.T[from].Kind != Kind.Name) return Value(c, c.T[from]);
            var args = new Dictionary<string, object>();
            string sql = "SELECT " + before + Translate(c, from, to, args) + after;
            using (var cmd = Command(c, sql, args))
            {
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        void Query(Ctx c, int from, int to)
        {
            var args = new Dictionary<string, object>();
            string sql = Translate(c, from, to, args);
            using (var cmd = Command(c, sql, args))
            using (var r = cmd.ExecuteReader())
            {
                var names = new string[r.FieldCount];
                var types = new string[r.FieldCount];
                for (int n = 0; n < names.Length; n++) { names[n] = r.GetName(n); types[n] = MapType(r.GetDataTypeName(n)); }
                var rows = new List<object[]>();
                while (r.Read()) { var row = new object[names.Length]; r.GetValues(row); rows.Add(row); }
                SendRows(c, names, types, rows);
            }
        }

        void SendRows(Ctx c, string[] names, string[] types, List<object[]> rows)
        {
            for (int n = 0; n < names.Length; n++)
            {
                if (types[n] != null) continue;
                object v = rows.Select(row => row[n]).FirstOrDefault(x => x != null && !(x is DBNull));
                types[n] = v is long ? (rows.All(row => !(row[n] is long) || ((long)row[n] >= int.MinValue && (long)row[n] <= int.MaxValue)) ? "int" : "bigint")
                    : v is double ? "float" : v is byte[] ? "varbinary" : "nvarchar";
            }
            c.Tw.Result(names, types, rows);
            Done(c, 0x11, rows.Count);
            c.RowCount = rows.Count;
        }

        void AssignSelect(Ctx c, int from, int to)
        {
            // SELECT @a = expr, @b = expr [FROM ...]: the last row's values are assigned.
            var targets = new List<string>();
            var copy = new List<Token>(c.T.GetRange(from, to - from));
            for (int j = 1; j + 1 < copy.Count; j++)
                if (copy[j].Kind == Kind.Var && copy[j + 1].IsP("=") && (copy[j - 1].Is("SELECT") || copy[j - 1].IsP(",")))
                {
                    targets.Add(copy[j].Text);
                    copy.RemoveRange(j, 2);
                }
            // This assignment sets neither @@ROWCOUNT nor a DONE count; SQL Server sets @@ROWCOUNT
            // to the number of rows read.
            var inner = new Ctx { S = c.S, Tw = c.Tw, T = copy, Vars = c.Vars, Error = c.Error, RowCount = c.RowCount };
            var args = new Dictionary<string, object>();
            using (var cmd = Command(c, Translate(inner, 0, copy.Count, args), args))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    for (int n = 0; n < targets.Count; n++) c.Vars[targets[n]] = r.IsDBNull(n) ? null : r.GetValue(n);
        }

        void NonQuery(Ctx c, int from, int to)
        {
            var args = new Dictionary<string, object>();
            string sql = Translate(c, from, to, args);
            Token first = c.T[from], second = from + 1 < to ? c.T[from + 1] : null;
            if (first.Is("INSERT") && second != null && !second.Is("INTO")) sql = "INSERT INTO " + sql.Substring(7);
            if (first.Is("DELETE") && second != null && !second.Is("FROM")) sql = "DELETE FROM " + sql.Substring(7);
            if (first.Is("TRUNCATE")) sql = "DELETE FROM " + Translate(c, from + 2, to, args);
            using (var cmd = Command(c, sql, args)) c.RowCount = cmd.ExecuteNonQuery();
            Done(c, 0x11, c.RowCount);
        }
    }
}
