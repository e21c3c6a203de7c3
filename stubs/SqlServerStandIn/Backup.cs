/*
 * STAND-IN for Microsoft SQL Server: BACKUP DATABASE, RESTORE VERIFYONLY and RESTORE DATABASE. A
 * backup file holds one or more backup sets (NOINIT appends, INIT starts the file again); each set
 * carries its name, the database name, a consistent copy of the SQLite file (SQLite's backup API)
 * and a CRC-32 of that copy, which RESTORE checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public partial class Engine
    {
        class BackupSet { public string Name, Database; public byte[] Data; }

        static string DevicePath(object path) { return Convert.ToString(path).Replace('\\', '/'); }

        Dictionary<string, object> Options(Ctx c, int i, int end)
        {
            var options = new Dictionary<string, object>();
            if (i >= end || !c.T[i].Is("WITH")) return options;
            foreach (var p in Split(c.T, i + 1, end))
                options[c.T[p.Key].Text.ToUpperInvariant()] = p.Value - p.Key > 2 ? Value(c, c.T[p.Key + 2]) : null;
            return options;
        }

        /// <summary>Parses "DATABASE name FROM|TO DISK = path" from T[i] (past the verb), moving i past it.</summary>
        string Device(Ctx c, ref int i, out string database)
        {
            List<Token> T = c.T;
            database = null;
            // BACKUP LOG is read like BACKUP DATABASE here and writes a full copy of the database;
            // in SQL Server it writes a transaction log backup.
            if (T[i].Is("DATABASE") || T[i].Is("LOG")) { database = Convert.ToString(Value(c, T[i + 1])); i += 2; }
            else if (T[i].Is("VERIFYONLY")) i++;
            if (!(T[i].Is("TO") || T[i].Is("FROM")) || !T[i + 1].Is("DISK") || !T[i + 2].IsP("="))
                throw new TsqlError(102, "Incorrect syntax near '" + T[i].Text + "'.", 15);
            i += 4;
            return DevicePath(Value(c, T[i - 1]));
        }

        void Abnormal(Ctx c, TsqlError first, string verb)
        {
            c.Tw.Message(true, first.Number, first.Class, first.Message, ServerName);
            throw new TsqlError(3013, verb + " is terminating abnormally.");
        }

        void Backup(Ctx c, ref int i)
        {
            int end = StatementEnd(c.T, i);
            i++;
            string path = Device(c, ref i, out string database);
            var options = Options(c, i, end);
            i = end;
            string name = FindDatabase(database);
            if (name == null) throw new TsqlError(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
                Abnormal(c, new TsqlError(3201, "Cannot open backup device '" + path + "'. Operating system error 3(The system cannot find the path specified.)."), "BACKUP DATABASE");
            string copy = Path.Combine(DataDir, "backup-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var source = new SqliteConnection("Data Source=" + FileOf(name) + ";Pooling=False"))
                using (var target = new SqliteConnection("Data Source=" + copy + ";Pooling=False"))
                {
                    source.Open(); target.Open();
                    source.BackupDatabase(target);
                }
                byte[] data = File.ReadAllBytes(copy);
                bool init = options.ContainsKey("INIT") || options.ContainsKey("FORMAT") || !File.Exists(path);
                if (!init) ReadSets(c, path, "BACKUP DATABASE");
                using (var stream = new FileStream(path, init ? FileMode.Create : FileMode.Append))
                using (var w = new BinaryWriter(stream, Encoding.UTF8))
                {
                    if (init) w.Write(Magic);
                    w.Write(Convert.ToString(options.ContainsKey("NAME") ? options["NAME"] : "") ?? "");
                    w.Write(name);
                    w.Write((long)data.Length);
                    w.Write(data);
                    w.Write(Crc32.HashToUInt32(data));
                }
                // The page count is the copy's size in 4096-byte units; SQL Server reports its own
                // 8 KB pages.
                c.Tw.Message(false, 3014, 0, "BACKUP DATABASE successfully processed " + data.Length / 4096 + " pages.", ServerName);
            }
            finally { File.Delete(copy); }
        }

        List<BackupSet> ReadSets(Ctx c, string path, string verb)
        {
            if (!File.Exists(path))
                Abnormal(c, new TsqlError(3201, "Cannot open backup device '" + path + "'. Operating system error 2(The system cannot find the file specified.)."), verb);
            var sets = new List<BackupSet>();
            try
            {
                using (var r = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
                {
                    byte[] magic = r.ReadBytes(Magic.Length);
                    if (Encoding.ASCII.GetString(magic) != Encoding.ASCII.GetString(Magic)) throw new InvalidDataException();
                    while (r.BaseStream.Position < r.BaseStream.Length)
                    {
                        var set = new BackupSet { Name = r.ReadString(), Database = r.ReadString() };
                        long length = r.ReadInt64();
                        if (length < 0 || length > r.BaseStream.Length) throw new InvalidDataException();
                        set.Data = r.ReadBytes((int)length);
                        if (set.Data.Length != length || r.ReadUInt32() != Crc32.HashToUInt32(set.Data) || Encoding.ASCII.GetString(set.Data, 0, 15) != "SQLite format 3")
                            throw new InvalidDataException();
                        sets.Add(set);
                    }
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException || e is ArgumentException)
            {
                Abnormal(c, new TsqlError(3241, "The media family on device '" + path + "' is incorrectly formed. SQL Server cannot process this media family."), verb);
            }
            return sets;
        }

        void Restore(Ctx c, ref int i)
        {
            int end = StatementEnd(c.T, i);
            i++;
            bool verify = c.T[i].Is("VERIFYONLY");
            string path = Device(c, ref i, out string database);
            var options = Options(c, i, end);
            i = end;
            var sets = ReadSets(c, path, verify ? "VERIFY DATABASE" : "RESTORE DATABASE");
            if (verify)
            {
                c.Tw.Message(false, 3262, 0, "The backup set on file 1 is valid.", ServerName);
                return;
            }
            int file = options.ContainsKey("FILE") ? Convert.ToInt32(options["FILE"]) : 1;
            if (file < 1 || file > sets.Count)
                Abnormal(c, new TsqlError(3206, "No entry in sysdevices for backup device file " + file + "."), "RESTORE DATABASE");
            string copy = Path.Combine(DataDir, "restore-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(copy, sets[file - 1].Data);
                lock (serverLock)
                {
                    // WITH REPLACE is never read: an existing database is overwritten whether or
                    // not it is given, and the restore goes ahead while other sessions use the
                    // database unless SQLite reports it busy or locked; SQL Server needs exclusive
                    // access and can refuse without REPLACE, for example when the backup holds a
                    // different database.
                    string name = FindDatabase(database);
                    if (name == null)
                    {
                        name = database;
                        WithMaster(m => Rows(m, "INSERT INTO __databases VALUES (@p0)", name));
                    }
                    using (var source = new SqliteConnection("Data Source=" + copy + ";Pooling=False"))
                    using (var target = new SqliteConnection("Data Source=" + FileOf(name) + ";Pooling=False"))
                    {
                        source.Open(); target.Open();
                        source.BackupDatabase(target);
                    }
                }
                c.Tw.Message(false, 3014, 0, "RESTORE DATABASE successfully processed " + sets[file - 1].Data.Length / 4096 + " pages.", ServerName);
            }
            catch (SqliteException e) when (e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6)
            {
                Abnormal(c, new TsqlError(3101, "Exclusive access could not be obtained because the database is in use."), "RESTORE DATABASE");
            }
            finally { File.Delete(copy); }
        }
    }
}
