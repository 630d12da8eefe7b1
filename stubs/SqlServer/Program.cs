// Stand-in for SQL Server: no part of the product. A small TDS listener on 127.0.0.1 that speaks the
// part of TDS 7.4 that Mono's System.Data.SqlClient uses and hands the SQL to SQLite: ION_Network.db
// is the main database and msdb.db is attached as msdb, both in the data folder.
// Start: SqlServer [port, 1433 by default] [data folder, ./data by default].
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Microsoft.Data.Sqlite;

    /// <summary>
    /// Creates what is missing of schema.sql, then serves each connection on a thread of its own.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The entry point.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 1433;
            string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
            Directory.CreateDirectory(folder);
            using (SqliteConnection database = Session.OpenDatabase(folder))
            using (SqliteCommand command = new SqliteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), database))
            {
                command.ExecuteNonQuery();
            }

            // Listens on the loopback address only, so only clients on the same machine can
            // connect; SQL Server can also listen on other interfaces.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, data in {1}", port, folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(new Session(client, folder).Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection, with a SQLite connection of its own.
    /// </summary>
    internal class Session
    {
        /// <summary>
        /// The size of the packets sent to the client.
        /// </summary>
        private const int PacketSize = 4096;

        /// <summary>
        /// The collation of every string: SQL_Latin1_General_CP1_CI_AS.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly SqliteConnection database;
        private BinaryWriter reply;
        private long transactionId;

        /// <summary>
        /// Initializes a new instance of the <see cref="Session" /> class.
        /// </summary>
        internal Session(TcpClient client, string folder)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.database = OpenDatabase(folder);
        }

        /// <summary>
        /// Opens ION_Network.db with msdb.db attached as msdb.
        /// </summary>
        internal static SqliteConnection OpenDatabase(string folder)
        {
            SqliteConnection database = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "ION_Network.db"), Pooling = false }.ToString());
            database.Open();
            using (SqliteCommand command = new SqliteCommand("ATTACH DATABASE @path AS msdb", database))
            {
                command.Parameters.AddWithValue("@path", Path.Combine(folder, "msdb.db"));
                command.ExecuteNonQuery();
            }

            return database;
        }

        /// <summary>
        /// Answers each message of the client until it goes away.
        /// </summary>
        internal void Run()
        {
            try
            {
                byte[] message;
                while ((message = this.Receive(out byte type, out byte status)) != null)
                {
                    // A pooled connection comes back with the reset flag: what it left open is rolled back.
                    if ((status & 0x08) != 0)
                    {
                        // Nothing else of the session is reset on this flag, unlike SQL Server,
                        // which also resets the session's other state when a pooled connection is
                        // reused.
                        this.Rollback();
                    }

                    MemoryStream output = new MemoryStream();
                    this.reply = new BinaryWriter(output);
                    try
                    {
                        this.Handle(type, new BinaryReader(new MemoryStream(message)));
                    }
                    catch (Exception ex)
                    {
                        this.Error(ex.Message);
                        // Every failure goes out as an error with the same number, state and
                        // class, carrying only the exception's message, where SQL Server sends the
                        // number of the specific error.
                        this.Done(type == 0x03 ? 0xFE : 0xFD, 0x02, 0);
                    }

                    this.Send(output.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                this.database.Dispose();
                this.client.Dispose();
            }
        }

        private void Handle(byte type, BinaryReader request)
        {
            switch (type)
            {
                case 0x12:
                    // PRELOGIN: version, encryption not supported, instance matched, no MARS.
                    this.reply.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                    break;
                case 0x10:
                    // LOGIN7: any login is taken.
                    this.EnvChange(7, Collation, new byte[0]);
                    string name = "SQL Server stand-in";
                    this.reply.Write((byte)0xAD);
                    this.reply.Write((ushort)(10 + (name.Length * 2)));
                    this.reply.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                    this.BVarChar(name);
                    this.reply.Write(new byte[] { 16, 0, 0, 0 });
                    this.Done(0xFD, 0, 0);
                    break;
                case 0x01:
                    SkipHeaders(request);
                    this.Execute(Encoding.Unicode.GetString(request.ReadBytes((int)(request.BaseStream.Length - request.BaseStream.Position))), new Dictionary<string, object>(), false);
                    break;
                case 0x03:
                    this.ExecuteRpc(request);
                    break;
                case 0x0E:
                    this.ExecuteTransactionRequest(request);
                    break;
                case 0x06:
                    // An attention is only acknowledged. Each message is answered in full before
                    // the next one is read, so there is no running batch to cancel, unlike in SQL
                    // Server.
                    this.Done(0xFD, 0x20, 0);
                    break;
                default:
                    throw new NotSupportedException("TDS message type " + type + " is not served.");
            }
        }

        /// <summary>
        /// Runs an RPC, which must be sp_executesql: its statement, then its parameters by name.
        /// </summary>
        private void ExecuteRpc(BinaryReader request)
        {
            SkipHeaders(request);
            ushort nameLength = request.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (request.ReadUInt16() == 10 ? "sp_executesql" : "a procedure id") : Encoding.Unicode.GetString(request.ReadBytes(nameLength * 2));
            if (!string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only sp_executesql is served, not " + procedure + ".");
            }

            request.ReadUInt16();
            string statement = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            for (int index = 0; request.BaseStream.Position < request.BaseStream.Length; index++)
            {
                string name = Encoding.Unicode.GetString(request.ReadBytes(request.ReadByte() * 2));
                // The parameter's status flags are skipped, and the reply carries no parameter
                // values back, so output parameters are not returned as SQL Server returns them.
                request.ReadByte();
                object value = ReadValue(request);
                if (index == 0)
                {
                    statement = (string)value;
                }
                else if (index > 1)
                {
                    parameters[name] = value;
                }
            }

            this.Execute(statement, parameters, true);
        }

        /// <summary>
        /// Begins, commits or rolls back the session's transaction.
        /// </summary>
        private void ExecuteTransactionRequest(BinaryReader request)
        {
            SkipHeaders(request);
            byte[] id = BitConverter.GetBytes(this.transactionId);
            // Only the request type is read. The isolation level and transaction name that follow
            // a begin request are ignored, and so is the transaction descriptor in the headers.
            switch (request.ReadUInt16())
            {
                case 5:
                    this.Execute("BEGIN");
                    this.EnvChange(8, BitConverter.GetBytes(++this.transactionId), new byte[0]);
                    break;
                case 7:
                    this.Execute("COMMIT");
                    this.EnvChange(9, new byte[0], id);
                    break;
                case 8:
                    this.Rollback();
                    this.EnvChange(10, new byte[0], id);
                    break;
                default:
                    throw new NotSupportedException("Only begin, commit and rollback are served.");
            }

            this.Done(0xFD, 0, 0);
        }

        /// <summary>
        /// Runs SQL, with dbo.X read as X and msdb..X as msdb.X, and answers each result set.
        /// </summary>
        private void Execute(string sql, IDictionary<string, object> parameters, bool rpc)
        {
            sql = Regex.Replace(Regex.Replace(sql, @"\bmsdb\.\.", "msdb."), @"\bdbo\.", string.Empty);
            using (SqliteCommand command = new SqliteCommand(sql, this.database))
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }

                        string[] declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }

                        // Columns are sent only as bigint, float, nvarchar or varbinary. The
                        // choice comes from the text of the declared type, or else from the first
                        // non-null value, never from a SQL Server column type. For example, a
                        // column declared DATETIME that holds text goes out as nvarchar.
                        char[] kinds = declared.Select((type, i) => Kind(type, rows.Select(row => row[i]).FirstOrDefault(value => value != DBNull.Value))).ToArray();
                        this.ColumnMetadata(reader, kinds);
                        foreach (object[] row in rows)
                        {
                            this.Row(row, kinds);
                        }

                        this.Done(rpc ? 0xFF : 0xFD, 0x11, rows.Count);
                    }
                    while (reader.NextResult());

                    if (rpc)
                    {
                        this.reply.Write((byte)0x79);
                        this.reply.Write(0);
                    }

                    this.Done(rpc ? 0xFE : 0xFD, 0x10, Math.Max(0, reader.RecordsAffected));
                }
            }
        }

        private void Execute(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, this.database))
            {
                command.ExecuteNonQuery();
            }
        }

        private void Rollback()
        {
            if (SQLitePCL.raw.sqlite3_get_autocommit(this.database.Handle) == 0)
            {
                this.Execute("ROLLBACK");
            }
        }

        /// <summary>
        /// The TDS type of a column: i bigint, f float, s nvarchar, b varbinary; by its declared
        /// type, else by its first value.
        /// </summary>
        private static char Kind(string declared, object sample)
        {
            declared = declared.ToUpperInvariant();
            if (declared.Contains("INT"))
            {
                return 'i';
            }

            if (declared.Contains("CHAR") || declared.Contains("CLOB") || declared.Contains("TEXT"))
            {
                return 's';
            }

            if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB"))
            {
                return 'f';
            }

            return sample is long ? 'i' : sample is double ? 'f' : sample is byte[] ? 'b' : 's';
        }

        private void ColumnMetadata(SqliteDataReader reader, char[] kinds)
        {
            this.reply.Write((byte)0x81);
            this.reply.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                this.reply.Write(0);
                this.reply.Write((ushort)1);
                switch (kinds[i])
                {
                    case 'i':
                        this.reply.Write(new byte[] { 0x26, 8 });
                        break;
                    case 'f':
                        this.reply.Write(new byte[] { 0x6D, 8 });
                        break;
                    case 's':
                        this.reply.Write((byte)0xE7);
                        this.reply.Write((ushort)8000);
                        this.reply.Write(Collation);
                        break;
                    default:
                        this.reply.Write((byte)0xA5);
                        this.reply.Write((ushort)8000);
                        break;
                }

                this.BVarChar(reader.GetName(i));
            }
        }

        private void Row(object[] row, char[] kinds)
        {
            this.reply.Write((byte)0xD1);
            for (int i = 0; i < kinds.Length; i++)
            {
                object value = row[i];
                if (kinds[i] == 'i' || kinds[i] == 'f')
                {
                    this.reply.Write((byte)(value == DBNull.Value ? 0 : 8));
                    if (value != DBNull.Value && kinds[i] == 'i')
                    {
                        this.reply.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    }
                    else if (value != DBNull.Value)
                    {
                        this.reply.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    }
                }
                else if (value == DBNull.Value)
                {
                    this.reply.Write((ushort)0xFFFF);
                }
                else
                {
                    byte[] bytes = kinds[i] == 's' ? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)) : (byte[])value;
                    this.reply.Write((ushort)bytes.Length);
                    this.reply.Write(bytes);
                }
            }
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value: int and bigint (INTN) or nvarchar, NULL included.
        /// </summary>
        private static object ReadValue(BinaryReader request)
        {
            byte type = request.ReadByte();
            if (type == 0x26)
            {
                request.ReadByte();
                switch (request.ReadByte())
                {
                    case 0:
                        return null;
                    case 4:
                        return request.ReadInt32();
                    case 8:
                        return request.ReadInt64();
                }
            }

            if (type != 0xE7)
            {
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2", CultureInfo.InvariantCulture) + " is not served.");
            }

            ushort maximum = request.ReadUInt16();
            request.ReadBytes(Collation.Length);
            if (maximum != 0xFFFF)
            {
                ushort length = request.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(request.ReadBytes(length));
            }

            // nvarchar(max) comes in chunks.
            if (request.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }

            MemoryStream text = new MemoryStream();
            for (uint chunk; (chunk = request.ReadUInt32()) != 0;)
            {
                text.Write(request.ReadBytes((int)chunk));
            }

            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static void SkipHeaders(BinaryReader request)
        {
            request.ReadBytes((int)request.ReadUInt32() - 4);
        }

        private void EnvChange(byte kind, byte[] newValue, byte[] oldValue)
        {
            this.reply.Write((byte)0xE3);
            this.reply.Write((ushort)(3 + newValue.Length + oldValue.Length));
            this.reply.Write(kind);
            this.reply.Write((byte)newValue.Length);
            this.reply.Write(newValue);
            this.reply.Write((byte)oldValue.Length);
            this.reply.Write(oldValue);
        }

        private void Error(string message)
        {
            this.reply.Write((byte)0xAA);
            this.reply.Write((ushort)(14 + (message.Length * 2)));
            this.reply.Write(50000);
            this.reply.Write(new byte[] { 1, 16 });
            this.reply.Write((ushort)message.Length);
            this.reply.Write(Encoding.Unicode.GetBytes(message));
            this.reply.Write(new byte[] { 0, 0 });
            this.reply.Write(1);
        }

        private void Done(int token, int status, long count)
        {
            this.reply.Write((byte)token);
            this.reply.Write((ushort)status);
            this.reply.Write((ushort)0);
            this.reply.Write(count);
        }

        private void BVarChar(string text)
        {
            this.reply.Write((byte)text.Length);
            this.reply.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// Reads one message, from as many packets as it spans, or gives null when the client has gone.
        /// </summary>
        private byte[] Receive(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            do
            {
                if (this.stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return null;
                }

                if (message.Length == 0)
                {
                    type = header[0];
                    status = header[1];
                }

                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                this.stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        /// <summary>
        /// Sends one reply as tabular result packets.
        /// </summary>
        private void Send(byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                // Packets are at most 4096 bytes. The packet size that the client asks for at
                // login is not read, unlike SQL Server, which uses the size agreed at login.
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == message.Length ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(message, offset, packet, 8, length);
                this.stream.Write(packet);
                offset += length;
            }
            while (offset < message.Length);
        }
    }
}
