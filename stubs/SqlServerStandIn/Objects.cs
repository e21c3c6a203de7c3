/*
 * STAND-IN for Microsoft SQL Server: procedures (EXEC and their bodies), the system procedures the
 * updater calls, CREATE / ALTER / DROP, GRANT and the security procedures, kept in catalog tables
 * of each SQLite database (server logins in master's).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public partial class Engine
    {
        void Exec(Ctx c, ref int i)
        {
            List<Token> T = c.T;
            int end = StatementEnd(T, i);
            i++;
            if (T[i].IsP("("))
            {
                int close = Close(T, i);
                string sql = Convert.ToString(Eval(c, i + 1, close));
                Run(new Ctx { S = c.S, Tw = c.Tw, T = Lexer.Tokenize(sql), Source = sql, InProc = c.InProc });
                i = close + 1;
                return;
            }
            string rc = null;
            if (T[i].Kind == Kind.Var && T[i + 1].IsP("=")) { rc = T[i].Text; i += 2; }
            string proc = Name(T, ref i);
            var args = new List<Arg>();
            foreach (var part in Split(T, i, end))
            {
                int a = part.Key, e = part.Value;
                var arg = new Arg();
                if (e - a > 2 && T[a].Kind == Kind.Var && T[a + 1].IsP("=")) { arg.Name = T[a].Text; a += 2; }
                if (e - a > 1 && (T[e - 1].Is("OUTPUT") || T[e - 1].Is("OUT"))) { e--; arg.OutVar = T[a].Text; }
                arg.Value = e - a == 1 && T[a].Kind == Kind.Word && !T[a].Is("NULL") ? T[a].Text : Eval(c, a, e);
                args.Add(arg);
            }
            i = end;
            int status = CallProc(c, proc, args);
            if (rc != null)
            {
                if (!c.Vars.ContainsKey(rc)) throw Undeclared(rc);
                c.Vars[rc] = (long)status;
            }
        }

        static string Text(List<Arg> args, int n) { return args.Count > n ? Convert.ToString(args[n].Value) : null; }

        int CallProc(Ctx c, string proc, List<Arg> args)
        {
            SqliteConnection db = c.S.Conn;
            switch (proc.ToLowerInvariant())
            {
                case "sp_helptext":
                    {
                        string name = Unquote(Text(args, 0));
                        string text = Rows(db, "SELECT text FROM __procs WHERE name = @p0 UNION ALL SELECT sql FROM sqlite_master WHERE type = 'view' AND name = @p0 COLLATE NOCASE", name)
                            .Select(r => (string)r[0]).FirstOrDefault();
                        if (text == null) throw new TsqlError(15009, "The object '" + name + "' does not exist in database '" + c.S.Database + "' or is invalid for this operation.");
                        var rows = new List<object[]>();
                        for (int p = 0; p < text.Length;)
                        {
                            int nl = text.IndexOf('\n', p);
                            int len = Math.Min(255, (nl < 0 ? text.Length : nl + 1) - p);
                            rows.Add(new object[] { text.Substring(p, len) });
                            p += len;
                        }
                        SendRows(c, new[] { "Text" }, new[] { "nvarchar" }, rows);
                        return 0;
                    }
                case "sp_helpindex":
                    {
                        string table = Unquote(Text(args, 0));
                        if (Rows(db, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @p0 COLLATE NOCASE", table).Count == 0)
                            throw new TsqlError(15009, "The object '" + table + "' does not exist in database '" + c.S.Database + "' or is invalid for this operation.");
                        var rows = Rows(db, "SELECT name, CASE xtype WHEN 'PK' THEN 'clustered, unique, primary key located on PRIMARY' ELSE 'nonclustered, unique, unique key located on PRIMARY' END, keys FROM __objects WHERE tbl = @p0 AND xtype IN ('PK', 'UQ')", table);
                        foreach (var index in Rows(db, "SELECT name, \"unique\" FROM pragma_index_list(@p0) WHERE origin = 'c'", table))
                            rows.Add(new object[] { index[0], (Convert.ToInt64(index[1]) == 1 ? "nonclustered, unique" : "nonclustered") + " located on PRIMARY",
                                string.Join(", ", Rows(db, "SELECT name FROM pragma_index_info(@p0)", index[0]).Select(r => r[0])) });
                        if (rows.Count == 0) { c.Tw.Message(false, 15472, 0, "The object '" + table + "' does not have any indexes, or you do not have permissions.", ServerName); return 0; }
                        SendRows(c, new[] { "index_name", "index_description", "index_keys" }, new[] { "nvarchar", "nvarchar", "nvarchar" }, rows);
                        return 0;
                    }
                case "sp_helprotect":
                    {
                        string name = Text(args, 0), user = Text(args, 1);
                        // Owner and Grantor are always reported as dbo here, while SQL Server
                        // reports the object's actual owner and the principal who granted the
                        // permission.
                        var rows = Rows(db, "SELECT 'dbo', obj, grantee, 'dbo', 'Grant', action, '.' FROM __grants WHERE (@p0 IS NULL OR @p0 = '' OR obj = @p0) AND (@p1 IS NULL OR @p1 = '' OR grantee = @p1)",
                            name == null ? null : Unquote(name), user);
                        if (rows.Count == 0) throw new TsqlError(15330, "There are no matching rows on which to report.", 11);
                        SendRows(c, new[] { "Owner", "Object", "Grantee", "Grantor", "ProtectType", "Action", "Column" }, Enumerable.Repeat("nvarchar", 7).ToArray(), rows);
                        return 0;
                    }
                case "sp_addrole":
                    AddPrincipal(db, Text(args, 0), "R");
                    return 0;
                case "sp_grantdbaccess":
                    {
                        string login = Text(args, 0);
                        if (!LoginExists(login)) throw new TsqlError(15007, "'" + login + "' is not a valid login or you do not have permission.");
                        AddPrincipal(db, Text(args, 1) ?? login, "U");
                        return 0;
                    }
                case "sp_addrolemember":
                    {
                        string role = Text(args, 0), member = Text(args, 1);
                        foreach (string p in new[] { role, member })
                            if (Rows(db, "SELECT 1 FROM __principals WHERE name = @p0", p).Count == 0)
                                throw new TsqlError(15410, "User or role '" + p + "' does not exist in this database.", 11);
                        Rows(db, "INSERT INTO __rolemembers VALUES (@p0, @p1)", role, member);
                        return 0;
                    }
                case "sp_grantlogin":
                    {
                        string login = Text(args, 0);
                        if (LoginExists(login)) throw new TsqlError(15025, "The server principal '" + login + "' already exists.");
                        // Any name is accepted as a login here, while SQL Server's sp_grantlogin
                        // requires a Windows user or group and fails if that account cannot be
                        // found.
                        WithMaster(m => Rows(m, "INSERT INTO __logins VALUES (@p0, 'master')", login));
                        return 0;
                    }
                case "sp_addsrvrolemember":
                    {
                        string login = Text(args, 0), role = args.Where(a => a.Name == "@rolename").Select(a => Convert.ToString(a.Value)).FirstOrDefault() ?? Text(args, 1);
                        if (!LoginExists(login)) throw new TsqlError(15007, "'" + login + "' is not a valid login or you do not have permission.");
                        if (!new[] { "sysadmin", "serveradmin", "securityadmin", "dbcreator", "setupadmin", "processadmin", "diskadmin", "bulkadmin" }.Contains((role ?? "").ToLowerInvariant()))
                            throw new TsqlError(15402, "'" + role + "' is not a fixed server role.");
                        WithMaster(m => Rows(m, "INSERT INTO __srvrolemembers VALUES (@p0, @p1)", role, login));
                        return 0;
                    }
            }
            string stored = Rows(db, "SELECT text FROM __procs WHERE name = @p0", proc).Select(r => (string)r[0]).FirstOrDefault();
            if (stored == null) throw new TsqlError(2812, "Could not find stored procedure '" + proc + "'.");
            var body = new Ctx { S = c.S, Tw = c.Tw, T = Lexer.Tokenize(stored), Source = stored, InProc = true };
            List<Token> T = body.T;
            int i = 0;
            while (!T[i].Is("PROC") && !T[i].Is("PROCEDURE")) i++;
            i++;
            Name(T, ref i);
            if (i < T.Count && T[i].IsP("(")) i++;
            var parameters = new List<string>();
            var outputs = new Dictionary<string, string>();
            int position = 0;
            while (i < T.Count && !T[i].Is("AS"))
            {
                if (T[i].Kind != Kind.Var) { i++; continue; }
                string pname = T[i].Text;
                parameters.Add(pname);
                int e = ListEnd(T, i, T.Count);
                for (int k = i; k < e; k++) if (T[k].Is("AS")) { e = k; break; }
                // An argument that matches no declared parameter, by name or by position, is
                // ignored here, while SQL Server rejects such a call with an error.
                Arg arg = args.FirstOrDefault(a => a.Name == pname) ?? (position < args.Count && args[position].Name == null ? args[position] : null);
                position++;
                int eq = T.FindIndex(i, e - i, x => x.IsP("="));
                if (arg != null) body.Vars[pname] = arg.Value;
                else if (eq >= 0) body.Vars[pname] = Value(body, T[eq + 1]);
                else throw new TsqlError(201, "Procedure or function '" + proc + "' expects parameter '" + pname + "', which was not supplied.");
                if (arg != null && arg.OutVar != null) outputs[pname] = arg.OutVar;
                i = e < T.Count && T[e].IsP(",") ? e + 1 : e;
            }
            i++;
            try
            {
                while (i < T.Count && !body.Stop) Statement(body, ref i);
            }
            catch (BatchAbort) { }
            foreach (var o in outputs) c.Vars[o.Value] = body.Vars[o.Key];
            return body.Return ?? 0;
        }

        bool LoginExists(string login)
        {
            return WithMaster(m => Rows(m, "SELECT 1 FROM __logins WHERE name = @p0", login).Count > 0);
        }

        static void AddPrincipal(SqliteConnection db, string name, string type)
        {
            if (Rows(db, "SELECT 1 FROM __principals WHERE name = @p0", name).Count > 0)
                throw new TsqlError(15023, "User, group, or role '" + name + "' already exists in the current database.");
            Rows(db, "INSERT INTO __principals VALUES (@p0, @p1)", name, type);
        }

        bool ObjectExists(Ctx c, string name)
        {
            return Rows(c.S.Conn, "SELECT 1 FROM sysobjects WHERE name = @p0 COLLATE NOCASE", name).Count > 0;
        }

        /// <summary>The text kept for a procedure: the batch as sent, with ALTER made CREATE.</summary>
        static string ProcText(Ctx c, int start)
        {
            string text = c.Source;
            if (c.T[start].Is("ALTER")) text = text.Substring(0, c.T[start].Start) + "CREATE" + text.Substring(c.T[start].End);
            return text;
        }

        void Create(Ctx c, ref int i)
        {
            List<Token> T = c.T;
            int start = i;
            int end = StatementEnd(T, i);
            string kind = T[i + 1].Upper;
            i += 2;
            switch (kind)
            {
                case "PROC": case "PROCEDURE":
                    {
                        string name = Name(T, ref i);
                        if (ObjectExists(c, name)) throw new TsqlError(2714, "There is already an object named '" + name + "' in the database.");
                        Rows(c.S.Conn, "INSERT INTO __procs VALUES (@p0, @p1)", name, ProcText(c, start));
                        i = T.Count;
                        return;
                    }
                case "VIEW":
                    NonQuery(c, start, T.Count);
                    i = T.Count;
                    return;
                case "TABLE":
                    CreateTable(c, ref i);
                    i = end;
                    return;
                case "DATABASE":
                    {
                        string name = T[i].Text;
                        i = end;
                        lock (serverLock)
                        {
                            if (FindDatabase(name) != null) throw new TsqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
                            Open(name, null).Dispose();
                            WithMaster(m => Rows(m, "INSERT INTO __databases VALUES (@p0)", name));
                        }
                        return;
                    }
                case "ROLE":
                    AddPrincipal(c.S.Conn, T[i].Text, "R");
                    i = end;
                    return;
                default:
                    NonQuery(c, start, end);
                    i = end;
                    return;
            }
        }

        void Record(Ctx c, string name, string xtype, string table, string keys)
        {
            if (ObjectExists(c, name)) throw new TsqlError(2714, "There is already an object named '" + name + "' in the database.");
            Rows(c.S.Conn, "INSERT INTO __objects VALUES (@p0, @p1, @p2, @p3)", name, xtype, table, keys);
        }

        /// <summary>A constraint (after CONSTRAINT name, or unnamed) of a table: recorded in the catalog.</summary>
        void Constraint(Ctx c, string table, string name, int a, int e)
        {
            List<Token> T = c.T;
            string xtype = T[a].Is("PRIMARY") ? "PK" : T[a].Is("FOREIGN") || T[a].Is("REFERENCES") ? "F" : T[a].Is("UNIQUE") ? "UQ" : T[a].Is("DEFAULT") ? "D" : "C";
            int open = T.FindIndex(a, e - a, x => x.IsP("("));
            string keys = xtype == "PK" || xtype == "UQ" ? string.Join(", ", T.GetRange(open + 1, Close(T, open) - open - 1).Where(x => x.Kind == Kind.Name || (x.Kind == Kind.Word && !x.Is("ASC") && !x.Is("DESC"))).Select(x => x.Text)) : null;
            Record(c, name ?? (xtype + "__" + table + "__" + ObjId(table + xtype).ToString("X")), xtype, table, keys);
        }

        void CreateTable(Ctx c, ref int i)
        {
            List<Token> T = c.T;
            string table = Name(T, ref i);
            int open = i, close = Close(T, i);
            var parts = Split(T, open + 1, close);
            var defs = new List<string>();
            string identity = parts.Where(p => T.Skip(p.Key).Take(p.Value - p.Key).Any(x => x.Is("IDENTITY"))).Select(p => T[p.Key].Text).FirstOrDefault();
            var args = new Dictionary<string, object>();
            foreach (var part in parts)
            {
                int a = part.Key, e = part.Value;
                string cname = null;
                if (T[a].Is("CONSTRAINT")) { cname = T[a + 1].Text; a += 2; }
                if (T[a].Is("PRIMARY") || T[a].Is("FOREIGN") || T[a].Is("UNIQUE") || T[a].Is("CHECK"))
                {
                    Constraint(c, table, cname, a, e);
                    bool identityKey = T[a].Is("PRIMARY") && identity != null;
                    if (!identityKey) defs.Add((cname == null ? "" : "CONSTRAINT \"" + cname + "\" ") + Translate(c, a, e, args));
                    continue;
                }
                string column = T[a].Text;
                int rest = a + 1;
                string decl = Declared(T, ref rest, e);
                int primary = T.FindIndex(rest, e - rest, x => x.Is("PRIMARY"));
                if (primary >= 0) Record(c, primary >= 2 && T[primary - 2].Is("CONSTRAINT") ? T[primary - 1].Text : "PK__" + table, "PK", table, column);
                if (column == identity)
                {
                    // The IDENTITY seed and increment are not applied, and the column always
                    // becomes the SQLite primary key. SQL Server starts at the given seed, steps
                    // by the given increment, and does not make an identity column a key by
                    // itself.
                    defs.Add("\"" + column + "\" INTEGER PRIMARY KEY AUTOINCREMENT");
                    Rows(c.S.Conn, "INSERT INTO __coltypes VALUES (@p0, @p1, @p2)", table, column, decl);
                    continue;
                }
                string sqliteType = decl.ToLowerInvariant().Contains("(max)") ? T[a + 1].Text : decl;
                defs.Add("\"" + column + "\" " + sqliteType + " " + Translate(c, rest, e, args));
            }
            string sql = "CREATE TABLE \"" + table + "\" (" + string.Join(", ", defs) + ")";
            using (var cmd = Command(c, sql, args)) cmd.ExecuteNonQuery();
            Done(c, 0, 0);
        }

        /// <summary>A declared type at T[i] with its arguments, e.g. nvarchar(50) or decimal(18,2), moving i past it.</summary>
        static string Declared(List<Token> T, ref int i, int end)
        {
            string decl = T[i++].Text;
            if (i < end && T[i].IsP("("))
            {
                int close = Close(T, i);
                decl += "(" + string.Join(",", T.GetRange(i + 1, close - i - 1).Where(x => !x.IsP(",")).Select(x => x.Text)) + ")";
                i = close + 1;
            }
            return decl;
        }

        static bool ColumnExists(Ctx c, string table, string column)
        {
            return Rows(c.S.Conn, "SELECT 1 FROM pragma_table_info(@p0) WHERE name = @p1 COLLATE NOCASE", table, column).Count > 0;
        }

        void Alter(Ctx c, ref int i)
        {
            List<Token> T = c.T;
            int start = i, end = StatementEnd(T, i);
            string kind = T[i + 1].Upper;
            i += 2;
            switch (kind)
            {
                case "PROC": case "PROCEDURE":
                    {
                        string name = Name(T, ref i);
                        if (Rows(c.S.Conn, "SELECT 1 FROM __procs WHERE name = @p0", name).Count == 0) throw new TsqlError(208, "Invalid object name '" + name + "'.");
                        Rows(c.S.Conn, "UPDATE __procs SET text = @p1 WHERE name = @p0", name, ProcText(c, start));
                        i = T.Count;
                        return;
                    }
                case "DATABASE":
                    if (FindDatabase(T[i].Text) == null) throw new TsqlError(5011, "User does not have permission to alter database '" + T[i].Text + "', the database does not exist, or the database is not in a state that allows access checks.", 14);
                    // Only the existence of the database is checked, and the options of ALTER
                    // DATABASE are not applied, unlike in SQL Server.
                    i = end;
                    return;
                case "LOGIN":
                    if (!LoginExists(T[i].Text)) throw new TsqlError(15151, "Cannot alter the login '" + T[i].Text + "', because it does not exist or you do not have permission.");
                    // Only DEFAULT_DATABASE is applied. Other options, such as a new password,
                    // ENABLE or DISABLE, are accepted and ignored here, while SQL Server applies
                    // them.
                    for (int k = i + 1; k + 2 < end; k++)
                        if (T[k].Is("DEFAULT_DATABASE"))
                        {
                            string login = T[i].Text, database = T[k + 2].Text;
                            WithMaster(m => Rows(m, "UPDATE __logins SET default_database = @p1 WHERE name = @p0", login, database));
                        }
                    i = end;
                    return;
                case "TABLE":
                    AlterTable(c, i, end);
                    i = end;
                    return;
                default:
                    // ALTER of any other kind, such as ALTER VIEW or ALTER FUNCTION, fails here
                    // with a syntax error, while SQL Server runs it.
                    throw new TsqlError(102, "Incorrect syntax near '" + T[i - 1].Text + "'.", 15);
            }
        }

        void AlterTable(Ctx c, int i, int end)
        {
            List<Token> T = c.T;
            string table = Name(T, ref i);
            if (Rows(c.S.Conn, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @p0 COLLATE NOCASE", table).Count == 0)
                throw new TsqlError(4902, "Cannot find the object \"" + table + "\" because it does not exist or you do not have permissions.");
            if (T[i].Is("WITH")) i += 2;
            var args = new Dictionary<string, object>();
            if (T[i].Is("ADD"))
            {
                foreach (var part in Split(T, i + 1, end))
                {
                    int a = part.Key, e = part.Value;
                    // An added constraint is only recorded in __objects and the SQLite table is
                    // not changed, so it is not enforced. SQL Server checks existing rows against
                    // it and enforces it.
                    if (T[a].Is("CONSTRAINT")) { Constraint(c, table, T[a + 1].Text, a + 2, e); continue; }
                    if (T[a].Is("PRIMARY") || T[a].Is("FOREIGN") || T[a].Is("UNIQUE")) { Constraint(c, table, null, a, e); continue; }
                    using (var cmd = Command(c, "ALTER TABLE \"" + table + "\" ADD COLUMN " + Translate(c, a, e, args).Replace("(max)", "").Replace("( max )", "").Replace("( MAX )", ""), args)) cmd.ExecuteNonQuery();
                }
            }
            else if (T[i].Is("DROP"))
            {
                i++;
                // DROP CONSTRAINT and DROP COLUMN are handled alike: the name is tried first as a
                // recorded constraint, then as a column. SQL Server acts only on the kind of
                // object the keyword names.
                if (T[i].Is("CONSTRAINT") || T[i].Is("COLUMN")) i++;
                string name = T[i].Text;
                if (Rows(c.S.Conn, "DELETE FROM __objects WHERE name = @p0 AND tbl = @p1 RETURNING name", name, table).Count == 0)
                {
                    if (!ColumnExists(c, table, name))
                        throw new TsqlError(3728, "'" + name + "' is not a constraint.");
                    Exec(c.S.Conn, "ALTER TABLE \"" + table + "\" DROP COLUMN \"" + name + "\"");
                }
            }
            else if (T[i].Is("ALTER") && T[i + 1].Is("COLUMN"))
            {
                string column = T[i + 2].Text;
                if (!ColumnExists(c, table, column))
                    throw new TsqlError(4924, "ALTER TABLE ALTER COLUMN failed because column '" + column + "' does not exist in table '" + table + "'.");
                int type = i + 3;
                string decl = Declared(T, ref type, end);
                // ALTER COLUMN only records the new declared type in __coltypes, and the SQLite
                // column and its nullability stay as they were. SQL Server changes the column and
                // converts the stored data.
                Rows(c.S.Conn, "DELETE FROM __coltypes WHERE tbl = @p0 AND col = @p1", table, column);
                Rows(c.S.Conn, "INSERT INTO __coltypes VALUES (@p0, @p1, @p2)", table, column, decl);
            }
            Done(c, 0, 0);
        }

        void Drop(Ctx c, ref int i)
        {
            List<Token> T = c.T;
            int start = i, end = StatementEnd(T, i);
            string kind = T[i + 1].Upper;
            i += 2;
            if (kind == "PROC" || kind == "PROCEDURE")
            {
                string name = Name(T, ref i);
                if (Rows(c.S.Conn, "DELETE FROM __procs WHERE name = @p0 RETURNING name", name).Count == 0)
                    throw new TsqlError(3701, "Cannot drop the procedure '" + name + "', because it does not exist or you do not have permission.", 11);
                i = end;
                return;
            }
            if (kind == "TABLE" || kind == "VIEW")
            {
                string name = Name(T, ref i);
                if (Rows(c.S.Conn, "SELECT 1 FROM sqlite_master WHERE type = @p0 AND name = @p1 COLLATE NOCASE", kind.ToLowerInvariant(), name).Count == 0)
                    throw new TsqlError(3701, "Cannot drop the " + kind.ToLowerInvariant() + " '" + name + "', because it does not exist or you do not have permission.", 11);
                Rows(c.S.Conn, "DELETE FROM __objects WHERE tbl = @p0", name);
                Rows(c.S.Conn, "DELETE FROM __coltypes WHERE tbl = @p0", name);
            }
            NonQuery(c, start, end);
            i = end;
        }

        void Grant(Ctx c, ref int i)
        {
            List<Token> T = c.T;
            int end = StatementEnd(T, i);
            int on = T.FindIndex(i, end - i, x => x.Is("ON")), to = T.FindIndex(i, end - i, x => x.Is("TO"));
            if (to < 0) throw new TsqlError(102, "Incorrect syntax near '" + T[end - 1].Text + "'.", 15);
            var actions = T.GetRange(i + 1, (on >= 0 ? on : to) - i - 1).Where(x => x.Kind == Kind.Word).Select(x => char.ToUpperInvariant(x.Text[0]) + x.Text.Substring(1).ToLowerInvariant()).ToList();
            string obj = ".";
            if (on >= 0)
            {
                int k = on + 1;
                if (k + 2 < to && T[k + 1].IsP(":")) k += 3;
                obj = Name(T, ref k);
                if (!ObjectExists(c, obj)) throw new TsqlError(15151, "Cannot find the object '" + obj + "', because it does not exist or you do not have permission.");
            }
            foreach (var p in Split(T, to + 1, end))
            {
                string grantee = T[p.Key].Text;
                if (!grantee.Equals("public", StringComparison.OrdinalIgnoreCase) && Rows(c.S.Conn, "SELECT 1 FROM __principals WHERE name = @p0", grantee).Count == 0)
                    throw new TsqlError(15151, "Cannot find the user '" + grantee + "', because it does not exist or you do not have permission.");
                foreach (string action in actions)
                    if (Rows(c.S.Conn, "SELECT 1 FROM __grants WHERE obj = @p0 AND grantee = @p1 AND action = @p2", obj, grantee, action).Count == 0)
                        Rows(c.S.Conn, "INSERT INTO __grants VALUES (@p0, @p1, @p2)", obj, grantee, action);
            }
            i = end;
        }
    }
}
