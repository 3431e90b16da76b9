// Stand-in for SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that answers Mono's
// SqlClient (and EF6 over it) and runs each SQL batch on SQLite through Mono.Data.Sqlite, one file per
// database named at login (DATABASE.db) in the folder given on the command line. It answers only what
// DBUpd's clients send: prelogin without encryption, login (no password check), SQL batches, and
// transaction begin/commit/rollback; RPC gets an error. "[dbo]." is dropped, as SQLite has no schemas.
// Start: mono SqlServer.exe PORT FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1 at the port, serving each client on a background thread.</summary>
        public static void Start(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Background(() => Serve(client, folder));
                }
            });
        }

        static void Background(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        static void Serve(TcpClient client, string folder)
        {
            SqliteConnection db = null;
            try
            {
                var stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = Receive(stream, out type)) != null)
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    try
                    {
                        // SQL batches and transaction requests begin with ALL_HEADERS, whose first 4 bytes are its length.
                        int headers = type == 0x01 || type == 0x0E ? BitConverter.ToInt32(message, 0) : 0;
                        if (type == 0x12)
                            Prelogin(reply);
                        else if (type == 0x10)
                        {
                            // Unlike SQL Server, which rejects a bad login or a database that does
                            // not exist, this accepts any user and password and opens (SQLite
                            // creating it if needed) the file for the named database, or master.db
                            // when the name is empty.
                            string name = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                            db = new SqliteConnection("Data Source=" + Path.Combine(folder, (name == "" ? "master" : name) + ".db"));
                            db.Open();
                            Login(reply, name);
                        }
                        else if (type == 0x01)
                            Batch(reply, db, Encoding.Unicode.GetString(message, headers, message.Length - headers).Replace("[dbo].", ""));
                        else if (type == 0x0E)
                            Transaction(reply, db, BitConverter.ToUInt16(message, headers));
                        else
                            Error(reply, "The SQL Server stand-in does not answer TDS message type " + type + ".");
                    }
                    catch (SqliteException e)
                    {
                        Error(reply, e.Message);
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
                // The client has gone.
            }
            db?.Dispose();
            client.Close();
        }

        /// <summary>Reads one message, which may span packets; null when the client has gone.</summary>
        static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadAll(stream, header))
                    return null;
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadAll(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
                type = header[0];
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static bool ReadAll(Stream stream, byte[] buffer)
        {
            for (int done = 0, read; done < buffer.Length; done += read)
                if ((read = stream.Read(buffer, done, buffer.Length - done)) == 0)
                    return false;
            return true;
        }

        /// <summary>Sends a reply in packets of at most 4096 bytes, the last one marked.</summary>
        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            for (byte id = 1; ; id++)
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
                if (last)
                    return;
            }
        }

        static void Prelogin(BinaryWriter w)
        {
            // Entries VERSION, ENCRYPTION, INSTOPT, THREADID and MARS, then their data from offset 26 on;
            // ENCRYPTION 2: not supported.
            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF });
            w.Write(new byte[] { 10, 50, 0, 0, 0, 0, 2, 0, 0 });
        }

        static void Login(BinaryWriter w, string database)
        {
            // The old database is always reported as master, whatever the client had before.
            EnvChange(w, 1, BVarChar(database), BVarChar("master"));
            EnvChange(w, 7, new byte[] { 5, 9, 4, 0xD0, 0, 0x34 }, new byte[] { 0 });
            EnvChange(w, 4, BVarChar("4096"), BVarChar("4096"));
            var program = BVarChar("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((short)(program.Length + 9));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            w.Write(program);
            w.Write(new byte[] { 10, 50, 0, 0 });
            Done(w, 0, 0);
        }

        static void Batch(BinaryWriter w, SqliteConnection db, string sql)
        {
            using (var command = new SqliteCommand(sql, db))
            using (var reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    Rows(w, reader, rows);
                } while (reader.NextResult());
                // SQLite gives -1 when nothing was changed, so the count is held at zero.
                Done(w, 0x10, Math.Max(reader.RecordsAffected, 0));
            }
        }

        /// <summary>A result set: a column whose values are all whole numbers goes as INTN, any other as NVARCHAR.</summary>
        static void Rows(BinaryWriter w, SqliteDataReader reader, List<object[]> rows)
        {
            int count = reader.FieldCount;
            var whole = new bool[count];
            w.Write((byte)0x81);
            w.Write((short)count);
            for (int i = 0; i < count; i++)
            {
                whole[i] = rows.Any(row => IsWhole(row[i])) && rows.All(row => IsWhole(row[i]) || row[i] is DBNull);
                w.Write(0);
                w.Write((short)1);
                w.Write(whole[i] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                w.Write(BVarChar(reader.GetName(i)));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    if (whole[i])
                    {
                        w.Write((byte)(row[i] is DBNull ? 0 : 8));
                        if (!(row[i] is DBNull))
                            w.Write(Convert.ToInt64(row[i]));
                    }
                    else if (row[i] is DBNull)
                        w.Write((ushort)0xFFFF);
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, 0x11, rows.Count);
        }

        static bool IsWhole(object value)
        {
            return value is long || value is int;
        }

        /// <summary>Request 5 begins, 7 commits and 8 rolls back a transaction on the client's database.</summary>
        static void Transaction(BinaryWriter w, SqliteConnection db, int request)
        {
            // Any request other than 5 or 7 rolls back, where SQL Server also serves other
            // transaction requests.
            using (var command = new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", db))
                command.ExecuteNonQuery();
            // Every transaction gets this same fixed descriptor, unlike SQL Server, which gives
            // each one its own.
            var id = new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            if (request == 5)
                EnvChange(w, 8, id, new byte[] { 0 });
            else
                EnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[] { 0 }, id);
            Done(w, 0, 0);
        }

        /// <summary>An ERROR of class 16, so that SqlClient throws SqlException with the message.</summary>
        static void Error(BinaryWriter w, string message)
        {
            var text = Encoding.Unicode.GetBytes(message);
            var server = BVarChar("stand-in");
            w.Write((byte)0xAA);
            w.Write((short)(text.Length + server.Length + 13));
            // Every error is number 50000, state 1, where SQL Server sends the number and state of
            // the actual error.
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((short)message.Length);
            w.Write(text);
            w.Write(server);
            w.Write((byte)0);
            w.Write(0);
            Done(w, 2, 0);
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((short)(newValue.Length + oldValue.Length + 1));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static void Done(BinaryWriter w, short status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((short)0);
            w.Write(count);
        }

        static byte[] BVarChar(string value)
        {
            return new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();
        }
    }
}
