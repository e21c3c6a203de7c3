/*
 * STAND-IN for Microsoft SQL Server, which no registry serves: the TDS side of a small server that
 * lets DatabaseUpdater's System.Data.SqlClient code run on this machine. One session per TCP
 * connection: prelogin (no encryption), Login7 (the SSPI token is accepted as it is), SQL batches,
 * RPC (stored procedures and sp_executesql), transaction manager requests. The statements are run
 * by Engine on SQLite files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TsqlError : Exception
    {
        public int Number;
        public byte Class;
        public TsqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
    }

    /// <summary>Collects the tokens of one response.</summary>
    public class TokenWriter
    {
        public readonly MemoryStream Buffer = new MemoryStream();
        public readonly BinaryWriter W;
        public TokenWriter() { W = new BinaryWriter(Buffer, Encoding.Unicode); }

        public void BVarChar(string s) { s = s ?? ""; W.Write((byte)s.Length); W.Write(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s = s ?? ""; W.Write((ushort)s.Length); W.Write(Encoding.Unicode.GetBytes(s)); }

        public void Message(bool error, int number, byte cls, string text, string server)
        {
            var body = new TokenWriter();
            body.W.Write(number); body.W.Write((byte)1); body.W.Write(cls);
            body.UsVarChar(text); body.BVarChar(server); body.BVarChar(""); body.W.Write(1);
            W.Write((byte)(error ? 0xAA : 0xAB)); W.Write((ushort)body.Buffer.Length); W.Write(body.Buffer.ToArray());
        }

        public void Done(byte token, ushort status, long count)
        {
            W.Write(token); W.Write(status); W.Write((ushort)0xC1); W.Write(count);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            W.Write((byte)0xE3); W.Write((ushort)(3 + newValue.Length + oldValue.Length)); W.Write(type);
            W.Write((byte)(type == 7 ? newValue.Length : newValue.Length / (type <= 4 ? 2 : 1))); W.Write(newValue);
            W.Write((byte)(oldValue.Length / (type <= 4 ? 2 : 1))); W.Write(oldValue);
        }

        public void ReturnStatus(int value) { W.Write((byte)0x79); W.Write(value); }

        /// <summary>A result set: column names, SQL types (int, bigint, bit, float, datetime, varbinary, nvarchar) and rows.</summary>
        public void Result(string[] names, string[] types, List<object[]> rows)
        {
            W.Write((byte)0x81); W.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                W.Write(0); W.Write((ushort)0x0009);
                switch (types[i])
                {
                    case "int": W.Write((byte)0x26); W.Write((byte)4); break;
                    case "bigint": W.Write((byte)0x26); W.Write((byte)8); break;
                    case "bit": W.Write((byte)0x68); W.Write((byte)1); break;
                    case "float": W.Write((byte)0x6D); W.Write((byte)8); break;
                    case "datetime": W.Write((byte)0x6F); W.Write((byte)8); break;
                    case "varbinary": W.Write((byte)0xA5); W.Write((ushort)0xFFFF); break;
                    default: W.Write((byte)0xE7); W.Write((ushort)0xFFFF); W.Write(Collation); break;
                }
                BVarChar(names[i]);
            }
            foreach (object[] row in rows)
            {
                W.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++) Value(types[i], row[i]);
            }
        }

        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        void Value(string type, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (type)
            {
                case "int": if (isNull) W.Write((byte)0); else { W.Write((byte)4); W.Write(Convert.ToInt32(v)); } break;
                case "bigint": if (isNull) W.Write((byte)0); else { W.Write((byte)8); W.Write(Convert.ToInt64(v)); } break;
                case "bit": if (isNull) W.Write((byte)0); else { W.Write((byte)1); W.Write((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); } break;
                case "float": if (isNull) W.Write((byte)0); else { W.Write((byte)8); W.Write(Convert.ToDouble(v)); } break;
                case "datetime":
                    if (isNull || !DateTime.TryParse(v.ToString(), out DateTime d)) { W.Write((byte)0); break; }
                    W.Write((byte)8); W.Write((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                    W.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)); break;
                default:
                    if (isNull) { W.Write(ulong.MaxValue); break; }
                    byte[] data = type == "varbinary" ? (v as byte[] ?? Encoding.UTF8.GetBytes(v.ToString())) : Encoding.Unicode.GetBytes(Engine.AsText(v));
                    W.Write((ulong)data.Length);
                    if (data.Length > 0) { W.Write(data.Length); W.Write(data); }
                    W.Write(0); break;
            }
        }
    }

    public class TdsServer
    {
        readonly Engine engine;
        public TdsServer(Engine engine) { this.engine = engine; }

        public void Run(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static byte[] ReadMessage(Stream s, out byte type, out byte status)
        {
            var msg = new MemoryStream();
            type = 0; status = 0;
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadExactly(s, header, 8)) return null;
                if (msg.Length == 0) status = header[1];
                type = header[0];
                int len = (header[2] << 8) | header[3];
                byte[] body = new byte[len - 8];
                if (!ReadExactly(s, body, body.Length)) return null;
                msg.Write(body, 0, body.Length);
                if ((header[1] & 1) != 0) return msg.ToArray();
            }
        }

        static bool ReadExactly(Stream s, byte[] buf, int n)
        {
            int off = 0;
            while (off < n) { int r = s.Read(buf, off, n - off); if (r <= 0) return false; off += r; }
            return true;
        }

        static void Send(Stream s, byte[] data)
        {
            const int max = 4096 - 8;
            int off = 0; byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - off);
                byte[] p = new byte[n + 8];
                p[0] = 0x04; p[1] = (byte)(off + n >= data.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = id++;
                Array.Copy(data, off, p, 8, n);
                s.Write(p, 0, p.Length);
                off += n;
            } while (off < data.Length);
            s.Flush();
        }

        void Serve(TcpClient client)
        {
            Session session = null;
            try
            {
                using (client)
                {
                    Stream s = client.GetStream();
                    while (true)
                    {
                        byte[] msg = ReadMessage(s, out byte type, out byte status);
                        if (msg == null) break;
                        var tw = new TokenWriter();
                        if (type == 0x12) { Send(s, Prelogin()); continue; }
                        if (type == 0x10)
                        {
                            session = Login(msg, tw);
                            Send(s, tw.Buffer.ToArray());
                            if (session == null) break;
                            continue;
                        }
                        // An attention packet gets no reply here, while SQL Server cancels the
                        // running request and answers with a DONE token that carries the attention
                        // flag.
                        if (session == null || type == 0x06) continue;
                        if ((status & 0x08) != 0) session.Reset();
                        var r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
                        r.BaseStream.Position = r.ReadInt32();
                        if (type == 0x01)
                        {
                            string sql = Encoding.Unicode.GetString(msg, (int)r.BaseStream.Position, msg.Length - (int)r.BaseStream.Position);
                            engine.ExecuteBatch(session, sql, tw);
                            tw.Done(0xFD, 0, 0);
                        }
                        else if (type == 0x03) Rpc(session, r, msg.Length, tw);
                        else if (type == 0x0E) Transaction(session, r, tw);
                        Send(s, tw.Buffer.ToArray());
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.WriteLine("session failed: " + ex); }
            finally { if (session != null) session.Close(); }
        }

        static byte[] Prelogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
            var ms = new MemoryStream();
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                ms.WriteByte((byte)i); ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte(0); ms.WriteByte((byte)values[i].Length);
                offset += values[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] v in values) ms.Write(v, 0, v.Length);
            return ms.ToArray();
        }

        Session Login(byte[] msg, TokenWriter tw)
        {
            // Only the database name is read from the Login7 packet. User name, password and SSPI
            // data are not checked, while SQL Server authenticates the login at this step.
            int off = BitConverter.ToUInt16(msg, 68), len = BitConverter.ToUInt16(msg, 70);
            string database = len > 0 ? Encoding.Unicode.GetString(msg, off, len * 2) : "master";
            string name = engine.FindDatabase(database);
            if (name == null)
            {
                tw.Message(true, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.", engine.ServerName);
                tw.Message(true, 18456, 14, "Login failed for user.", engine.ServerName);
                tw.Done(0xFD, 2, 0);
                return null;
            }
            var session = new Session(engine, name);
            tw.EnvChange(1, Encoding.Unicode.GetBytes(name), Encoding.Unicode.GetBytes("master"));
            tw.EnvChange(7, TokenWriter.Collation, new byte[0]);
            // The packet size is always reported as 4096, whatever size the client asked for in
            // Login7, while SQL Server grants the requested size within its limits.
            tw.EnvChange(4, Encoding.Unicode.GetBytes("4096"), Encoding.Unicode.GetBytes("4096"));
            var ack = new TokenWriter();
            ack.W.Write((byte)1); ack.W.Write(new byte[] { 0x74, 0, 0, 4 });
            ack.BVarChar("Microsoft SQL Server"); ack.W.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            tw.W.Write((byte)0xAD); tw.W.Write((ushort)ack.Buffer.Length); tw.W.Write(ack.Buffer.ToArray());
            tw.Done(0xFD, 0, 0);
            return session;
        }

        void Transaction(Session session, BinaryReader r, TokenWriter tw)
        {
            ushort request = r.ReadUInt16();
            byte[] descriptor = BitConverter.GetBytes((long)session.Id);
            try
            {
                if (request == 5)
                {
                    session.Begin();
                    tw.EnvChange(8, descriptor, new byte[0]);
                }
                else if (request == 7 || request == 8)
                {
                    if (request == 7) session.Commit(); else session.Rollback();
                    tw.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
                }
                // Transaction manager requests other than begin, commit and rollback, such as save
                // points, get only a DONE token and change nothing, while SQL Server carries them
                // out.
                tw.Done(0xFD, 0, 0);
            }
            catch (TsqlError e)
            {
                tw.Message(true, e.Number, e.Class, e.Message, engine.ServerName);
                tw.Done(0xFD, 2, 0);
            }
        }

        void Rpc(Session session, BinaryReader r, int length, TokenWriter tw)
        {
            while (r.BaseStream.Position < length)
            {
                ushort nameLen = r.ReadUInt16();
                // Of the procedure ids, only the one mapped to sp_executesql is known here, and
                // any other id becomes '?'. SQL Server also runs its other well-known procedures
                // by id.
                string proc = nameLen == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLen));
                r.ReadUInt16();
                var args = new List<KeyValuePair<string, object>>();
                while (r.BaseStream.Position < length)
                {
                    if (msgPeek(r) == 0x80 || msgPeek(r) == 0xFF) { r.ReadByte(); break; }
                    string pname = new string(r.ReadChars(r.ReadByte()));
                    r.ReadByte();
                    args.Add(new KeyValuePair<string, object>(pname, ReadParam(r)));
                }
                int? status = engine.ExecuteRpc(session, proc, args, tw);
                if (status.HasValue) tw.ReturnStatus(status.Value);
                tw.Done(0xFE, 0, 0);
            }
        }

        static byte msgPeek(BinaryReader r)
        {
            byte b = r.ReadByte();
            r.BaseStream.Position--;
            return b;
        }

        static object ReadParam(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x30: return (long)r.ReadByte();
                case 0x34: return (long)r.ReadInt16();
                case 0x38: return (long)r.ReadInt32();
                case 0x7F: return r.ReadInt64();
                case 0x32: return (long)r.ReadByte();
                case 0x3E: return r.ReadDouble();
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                    {
                        r.ReadByte();
                        int n = r.ReadByte();
                        if (n == 0) return null;
                        byte[] b = r.ReadBytes(n);
                        if (type == 0x26 || type == 0x68) { long v = 0; for (int i = n - 1; i >= 0; i--) v = (v << 8) | b[i]; return n == 4 ? (long)BitConverter.ToInt32(b, 0) : n == 2 ? (long)BitConverter.ToInt16(b, 0) : v; }
                        if (type == 0x6D) return n == 8 ? BitConverter.ToDouble(b, 0) : BitConverter.ToSingle(b, 0);
                        if (type == 0x24) return new Guid(b).ToString();
                        if (type == 0x6E) return n == 8 ? ((long)BitConverter.ToInt32(b, 0) << 32 | BitConverter.ToUInt32(b, 4)) / 10000.0 : BitConverter.ToInt32(b, 0) / 10000.0;
                        DateTime d = n == 8 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3)
                                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                        return d.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    }
                case 0x6A: case 0x6C:
                    {
                        r.ReadByte(); r.ReadByte(); byte scale = r.ReadByte();
                        int n = r.ReadByte();
                        if (n == 0) return null;
                        byte sign = r.ReadByte();
                        byte[] b = r.ReadBytes(n - 1);
                        decimal v = 0; for (int i = b.Length - 1; i >= 0; i--) v = v * 256 + b[i];
                        for (int i = 0; i < scale; i++) v /= 10;
                        // The decimal value is returned as a double, so digits beyond double
                        // precision are lost, while SQL Server keeps the exact decimal.
                        return (double)(sign == 1 ? v : -v);
                    }
                case 0x28: case 0x29: case 0x2A: case 0x2B:
                    {
                        // Parameters of these types are skipped and passed on as null, whatever
                        // value the client sent, while SQL Server receives and uses the value.
                        if (type != 0x28) r.ReadByte();
                        int n = r.ReadByte();
                        r.ReadBytes(n);
                        return null;
                    }
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                    {
                        ushort max = r.ReadUInt16();
                        bool text = type != 0xA5 && type != 0xAD;
                        // The collation sent with the parameter is skipped, and non-Unicode text
                        // is always read as Latin-1 below. SQL Server decodes it with the code
                        // page of that collation.
                        if (text) r.ReadBytes(5);
                        byte[] data;
                        if (max == 0xFFFF)
                        {
                            ulong total = r.ReadUInt64();
                            if (total == ulong.MaxValue) return null;
                            var ms = new MemoryStream();
                            for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32()) ms.Write(r.ReadBytes(chunk), 0, chunk);
                            data = ms.ToArray();
                        }
                        else
                        {
                            ushort n = r.ReadUInt16();
                            if (n == 0xFFFF) return null;
                            data = r.ReadBytes(n);
                        }
                        if (!text) return data;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(28591).GetString(data);
                    }
                default: throw new TsqlError(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }
    }
}
