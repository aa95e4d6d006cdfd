// A stand-in for SQL Server for this library's tests and example; it is not SQL Server. It speaks
// just enough TDS on 127.0.0.1 for System.Data.SqlClient and runs the work on an in-memory SQLite
// database.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

public class SqlServer
{
    /// <summary>
    /// Tables, rows and procedures live only in this process's memory and are lost when it exits,
    /// unlike a SQL Server database.
    /// </summary>
    readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
    readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly TcpListener listener;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    // dotnet run --project stubs/SqlServer -- PORT FILE.sql...
    public static void Main(string[] args)
    {
        SqlServer server = new SqlServer(int.Parse(args[0]), args.Skip(1).ToArray());
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Runs the setup scripts, T-SQL batches separated by GO lines: CREATE PROCEDURE Name ... AS
    /// body stores body under Name, any other batch runs on SQLite. Port 0 takes any free port.
    /// </summary>
    public SqlServer(int port, params string[] scripts)
    {
        db.Open();
        foreach (string script in scripts)
        {
            foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                Match proc = Regex.Match(batch, @"^\s*CREATE\s+PROCEDURE\s+(\S+).*?\sAS\s(.*)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (proc.Success)
                {
                    procedures[proc.Groups[1].Value] = proc.Groups[2].Value;
                }
                else if (batch.Trim() != "")
                {
                    // Batches run as SQLite SQL, not T-SQL, and so do the stored procedure bodies
                    // below, so a script must use syntax that SQLite accepts.
                    new SqliteCommand(batch, db).ExecuteNonQuery();
                }
            }
        }
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            string bulkTable = null;
            byte[] header = new byte[8];
            // A client that closes or resets its connection ends this thread.
            try
            {
                while (true)
                {
                    // A message may span packets; status bit 0x01 marks its last one.
                    MemoryStream message = new MemoryStream();
                    do
                    {
                        stream.ReadExactly(header);
                        byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                        stream.ReadExactly(body);
                        message.Write(body);
                    }
                    while ((header[1] & 1) == 0);
                    BinaryReader r = new BinaryReader(new MemoryStream(message.ToArray()), Encoding.Unicode);
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    try
                    {
                        lock (db)
                        {
                            bulkTable = Answer(header[0], r, w, bulkTable);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An ERROR token makes the client throw SqlException with this message.
                        reply.SetLength(0);
                        w.Write((byte)0xAA);
                        w.Write((short)(14 + 2 * ex.Message.Length));
                        // Every error carries number 50000, where SQL Server gives each error its
                        // own number.
                        w.Write(50000);
                        w.Write((byte)1);
                        w.Write((byte)16);
                        w.Write((short)ex.Message.Length);
                        w.Write(ex.Message.ToCharArray());
                        w.Write((short)0);
                        w.Write(0);
                        Done(w, 2, 0);
                    }
                    byte[] data = reply.ToArray();
                    for (int at = 0; ; at += 4000)
                    {
                        int n = Math.Min(4000, data.Length - at);
                        bool last = at + n == data.Length;
                        stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                        stream.Write(data, at, n);
                        if (last)
                        {
                            break;
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }

    // Answers one client message; returns the table that an "insert bulk" batch names.
    string Answer(byte type, BinaryReader r, BinaryWriter w, string bulkTable)
    {
        if (type == 0x12)
        {
            // PRELOGIN: VERSION, and ENCRYPTION 0x02 (not supported).
            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
        }
        else if (type == 0x10)
        {
            // LOGIN7: LOGINACK, then the collation ENVCHANGE that string parameters need.
            w.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0 });
            // The login's user name and password are never read, so any credentials are accepted,
            // where SQL Server checks them.
            w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
            Done(w, 0, 0);
        }
        else if (type == 0x03)
        {
            // RPC: the procedure's body runs with the call's parameters bound by name.
            r.ReadBytes(r.ReadInt32() - 4);
            string name = new string(r.ReadChars(r.ReadUInt16()));
            r.ReadUInt16();
            if (!procedures.TryGetValue(name, out string body))
            {
                throw new Exception("Could not find stored procedure '" + name + "'.");
            }
            SqliteCommand cmd = new SqliteCommand(body, db);
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parameter = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                cmd.Parameters.AddWithValue(parameter, ReadValue(r) ?? DBNull.Value);
            }
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        Result(w, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), rows);
                    }
                }
                while (reader.NextResult());
                Done(w, 0x10, Math.Max(reader.RecordsAffected, 0));
            }
        }
        else if (type == 0x01)
        {
            // SQL batch: only the two that SqlBulkCopy sends.
            r.ReadBytes(r.ReadInt32() - 4);
            string sql = new string(r.ReadChars((int)(r.BaseStream.Length - r.BaseStream.Position) / 2));
            Match target = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (\S+) ");
            Match insert = Regex.Match(sql, @"^insert bulk (\S+) ");
            if (target.Success)
            {
                SqliteCommand cmd = new SqliteCommand("SELECT name FROM pragma_table_info(@table) ORDER BY cid", db);
                cmd.Parameters.AddWithValue("@table", target.Groups[1].Value);
                List<string> columns = new List<string>();
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(reader.GetString(0));
                    }
                }
                Result(w, new[] { "" }, new List<object[]> { new object[] { 0L } });
                Result(w, columns.ToArray(), new List<object[]>());
                Result(w, new[] { "colid", "name", "tds_collation", "collation_name" }, columns.Select((c, i) => new object[] { i + 1L, c, DBNull.Value, DBNull.Value }).ToList());
                Done(w, 0, 0);
            }
            else if (insert.Success)
            {
                Done(w, 0, 0);
                return insert.Groups[1].Value;
            }
            else
            {
                throw new Exception("The SQL Server stand-in runs no SQL batch but SqlBulkCopy's.");
            }
        }
        else if (type == 0x07)
        {
            // Bulk load: COLMETADATA of the NVARCHAR(4000) columns, then ROW tokens.
            r.ReadByte();
            string[] columns = new string[r.ReadUInt16()];
            for (int i = 0; i < columns.Length; i++)
            {
                // Each column's type info is skipped as fixed-size NVARCHAR(4000) metadata; no
                // other bulk column type is parsed here.
                r.ReadBytes(14);
                columns[i] = new string(r.ReadChars(r.ReadByte()));
            }
            SqliteCommand cmd = new SqliteCommand("INSERT INTO " + bulkTable + " ([" + string.Join("], [", columns) + "]) VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")", db);
            int count = 0;
            for (; r.ReadByte() == 0xD1; count++)
            {
                cmd.Parameters.Clear();
                for (int i = 0; i < columns.Length; i++)
                {
                    int length = r.ReadUInt16();
                    cmd.Parameters.AddWithValue("@p" + i, length == 0xFFFF ? DBNull.Value : new string(r.ReadChars(length / 2)));
                }
                cmd.ExecuteNonQuery();
            }
            Done(w, 0x10, count);
        }
        else if (type == 0x06)
        {
            // Attention: acknowledged with DONE status 0x20.
            Done(w, 0x20, 0);
        }
        return bulkTable;
    }

    // A parameter's value after its type info: nvarchar (PLP past 4000 chars), int, bigint, bit, float.
    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == 0xE7)
        {
            int max = r.ReadUInt16();
            r.ReadBytes(5);
            if (max < 0xFFFF)
            {
                int length = r.ReadUInt16();
                return length == 0xFFFF ? null : new string(r.ReadChars(length / 2));
            }
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            StringBuilder text = new StringBuilder();
            for (int length; (length = r.ReadInt32()) > 0; )
            {
                text.Append(r.ReadChars(length / 2));
            }
            return text.ToString();
        }
        if (type != 0x26 && type != 0x68 && type != 0x6D)
        {
            throw new Exception("The SQL Server stand-in takes no parameter of TDS type 0x" + type.ToString("X2") + ".");
        }
        r.ReadByte();
        byte[] value = r.ReadBytes(r.ReadByte());
        if (value.Length == 0)
        {
            return null;
        }
        return type == 0x6D ? BitConverter.ToDouble(value) : type == 0x68 ? value[0] != 0 : value.Length == 4 ? BitConverter.ToInt32(value) : BitConverter.ToInt64(value);
    }

    // One result set: each column is bigint, float or nvarchar(4000), after the values it holds.
    static void Result(BinaryWriter w, string[] names, List<object[]> rows)
    {
        w.Write((byte)0x81);
        w.Write((short)names.Length);
        char[] types = new char[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            types[i] = rows.Any(row => row[i] is string) || rows.All(row => row[i] is DBNull) ? 's' : rows.Any(row => row[i] is double) ? 'f' : 'i';
            w.Write(0);
            w.Write((short)9);
            w.Write(types[i] == 's' ? new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 } : new byte[] { (byte)(types[i] == 'f' ? 0x6D : 0x26), 8 });
            w.Write((byte)names[i].Length);
            w.Write(names[i].ToCharArray());
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                if (row[i] is DBNull)
                {
                    w.Write(types[i] == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                }
                else if (types[i] == 's')
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                    w.Write((short)text.Length);
                    w.Write(text);
                }
                else
                {
                    w.Write((byte)8);
                    w.Write(types[i] == 'f' ? BitConverter.GetBytes(Convert.ToDouble(row[i])) : BitConverter.GetBytes(Convert.ToInt64(row[i])));
                }
            }
        }
        Done(w, 0x11, rows.Count);
    }

    // DONE: status 0x01 more follows, 0x02 error, 0x10 the row count is valid.
    static void Done(BinaryWriter w, short status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((short)0);
        w.Write(count);
    }
}
