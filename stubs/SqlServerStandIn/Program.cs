// Stand-in for Microsoft SQL Server, which can't be had here. It speaks only as much TDS as the
// SqlClient calls of b4_MK_Ctrl_Out_CS and b4_MK_Msg_Out_CSB4 need, answers the SQL Server
// Browser's instance query on UDP 1434, and runs each SQL batch on SQLite through
// Microsoft.Data.Sqlite: database X is the file X.db in the data folder.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Imitates SQL Server on loopback: a TDS listener and a Browser responder on UDP 1434 run on
    /// background threads, each client gets its own thread, and the SQLite connection opened by
    /// that client's login serves all of its later batches. Unlike SQL Server, the login accepts
    /// only the one user and password given as arguments and ignores every other login field.
    /// </summary>
    public static class Program
    {
        // Arguments: <data folder> <port> <user> <password>
        public static void Main(string[] args)
        {
            var server = new StandInServer(args[0], int.Parse(args[1]), args[2], args[3]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class StandInServer
    {
        private readonly string dataFolder;
        private readonly string user;
        private readonly string password;
        private TcpListener listener;

        /// <summary>
        /// The TCP port; a port of 0 given to the constructor is replaced by the one that Start got.
        /// </summary>
        public int Port { get; private set; }

        public StandInServer(string dataFolder, int port, string user, string password)
        {
            this.dataFolder = dataFolder;
            this.user = user;
            this.password = password;
            Port = port;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(AcceptClients) { IsBackground = true }.Start();
            new Thread(() => AnswerBrowser(browser)) { IsBackground = true }.Start();
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        // Every instance name asked for is answered with this server's port.
        private void AnswerBrowser(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] request = udp.Receive(ref from);
                if (request.Length < 2 || request[0] != 0x04)
                    continue;
                string instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance +
                                                      ";IsClustered;No;Version;15.0.2000.5;tcp;" + Port + ";;");
                var answer = new byte[3 + text.Length];
                answer[0] = 0x05;
                BitConverter.GetBytes((ushort)text.Length).CopyTo(answer, 1);
                text.CopyTo(answer, 3);
                udp.Send(answer, answer.Length, from);
            }
        }

        private void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    while (true)
                    {
                        byte type;
                        byte[] body = ReadMessage(stream, out type);
                        var answer = new MemoryStream();
                        var w = new BinaryWriter(answer);
                        // Only pre-login, login, SQL batch and attention messages are answered; an
                        // RPC or any other message is read and nothing is sent back, whereas SQL
                        // Server answers it.
                        switch (type)
                        {
                            case 0x12: WritePreLoginAnswer(w); break;
                            case 0x10: db = Login(body, w); break;
                            case 0x01: RunBatch(db, body, w); break;
                            case 0x06: WriteDone(w, 0x20, 0, 0); break;
                        }
                        if (answer.Length > 0)
                            Send(stream, answer.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // The client closed the connection.
            }
            finally
            {
                db?.Dispose();
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var part = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(part);
                body.Write(part);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return body.ToArray();
        }

        private static void Send(Stream stream, byte[] message)
        {
            const int maxBody = 4096 - 8;
            byte packetId = 1;
            for (int start = 0; start < message.Length; start += maxBody)
            {
                int length = Math.Min(maxBody, message.Length - start);
                bool last = start + length == message.Length;
                var packet = new byte[8 + length];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(message, start, packet, 8, length);
                stream.Write(packet);
            }
        }

        private static void WritePreLoginAnswer(BinaryWriter w)
        {
            // Option rows (token, offset, length; big-endian), the terminator, then the option data:
            // VERSION, ENCRYPTION not supported, INSTOPT, THREADID (empty), MARS off.
            w.Write(new byte[]
            {
                0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00
            });
        }

        private SqliteConnection Login(byte[] body, BinaryWriter w)
        {
            // The nine (offset, character count) pairs from byte 36: UserName is the second,
            // Password the third, Database the ninth.
            string loginUser = Encoding.Unicode.GetString(LoginField(body, 1));
            string database = Encoding.Unicode.GetString(LoginField(body, 8));
            byte[] pw = LoginField(body, 2);
            for (int i = 0; i < pw.Length; i++)
            {
                int b = pw[i] ^ 0xA5;
                pw[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            string file = Path.Combine(dataFolder, database + ".db");
            if (loginUser != user || Encoding.Unicode.GetString(pw) != password)
            {
                WriteError(w, 18456, 14, "Login failed for user '" + loginUser + "'.");
                return null;
            }
            if (!File.Exists(file))
            {
                WriteError(w, 4060, 14, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                return null;
            }
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite }.ToString());
            db.Open();

            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * database.Length));
            w.Write((byte)1);
            WriteBVarChar(w, database);
            WriteBVarChar(w, "");

            const string programName = "SqlServerStandIn";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + 2 * programName.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, programName);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(w, 0, 0, 0);
            return db;
        }

        private static byte[] LoginField(byte[] body, int index)
        {
            int offset = BitConverter.ToUInt16(body, 36 + index * 4);
            int chars = BitConverter.ToUInt16(body, 38 + index * 4);
            return body[offset..(offset + chars * 2)];
        }

        private static void RunBatch(SqliteConnection db, byte[] body, BinaryWriter w)
        {
            int headers = BitConverter.ToInt32(body, 0);
            string sql = Encoding.Unicode.GetString(body, headers, body.Length - headers);
            try
            {
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        bool more = reader.FieldCount > 0;
                        bool anySet = more;
                        while (more)
                        {
                            WriteColumns(w, reader);
                            long rows = 0;
                            while (reader.Read())
                            {
                                WriteRow(w, reader);
                                rows++;
                            }
                            // A failing next statement leaves more set, so its ERROR follows.
                            try { more = reader.NextResult(); }
                            finally { WriteDone(w, (ushort)(more ? 0x11 : 0x10), 0xC1, rows); }
                        }
                        if (!anySet)
                            WriteDone(w, 0x10, 0, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (SqliteException e)
            {
                // The error number is SQLite's error code and the severity is always 16, so
                // numbers and messages differ from the ones SQL Server would give for the same
                // failure.
                WriteError(w, e.SqliteErrorCode, 16, e.Message);
            }
        }

        /// <summary>
        /// Every column is announced as nullable NVARCHAR(4000) and every value is sent as
        /// invariant-culture text, whatever its SQLite type, whereas SQL Server describes each
        /// column with its own type.
        /// </summary>
        private static void WriteColumns(BinaryWriter w, SqliteDataReader reader)
        {
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // UserType 0, nullable, NVARCHAR(4000) with its collation.
                w.Write(0u);
                w.Write((ushort)0x0001);
                w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                WriteBVarChar(w, reader.GetName(i));
            }
        }

        private static void WriteRow(BinaryWriter w, SqliteDataReader reader)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i))
                {
                    w.Write((ushort)0xFFFF);
                    continue;
                }
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                w.Write((ushort)text.Length);
                w.Write(text);
            }
        }

        private static void WriteError(BinaryWriter w, int number, byte severity, string message)
        {
            const string serverName = "SqlServerStandIn";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * serverName.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, serverName);
            WriteBVarChar(w, "");
            w.Write(1);
            WriteDone(w, 0x02, 0, 0);
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter w, ushort status, ushort command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }
    }
}
