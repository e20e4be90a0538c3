// Stand-in for SQL Server, which can't be had here: a small TDS 7.4 server on 127.0.0.1 that keeps
// its tables in SQLite and speaks the part of the protocol that System.Data.SqlClient uses
// (PRELOGIN without encryption, LOGIN7, SQL batches, RPC for sp_executesql and sp_tables).
// Statements run on SQLite as sent; only the T-SQL that SQLite can't take is translated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

static class Program
{
    static int Main(string[] args)
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            options[args[i]] = args[i + 1];
        }
        if (!options.ContainsKey("--port") || !options.ContainsKey("--data"))
        {
            Console.Error.WriteLine("usage: SqlServer --port N --data FILE [--schema FILE.sql] [--user U --password P]");
            return 2;
        }
        string connectionString = new SqliteConnectionStringBuilder { DataSource = options["--data"] }.ToString();
        if (!File.Exists(options["--data"]) && options.ContainsKey("--schema"))
        {
            using (SqliteConnection db = new SqliteConnection(connectionString))
            using (SqliteCommand command = db.CreateCommand())
            {
                db.Open();
                command.CommandText = Session.Translate(File.ReadAllText(options["--schema"]));
                command.ExecuteNonQuery();
            }
        }
        string user, password;
        options.TryGetValue("--user", out user);
        options.TryGetValue("--password", out password);
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(options["--port"], CultureInfo.InvariantCulture));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + options["--port"]);
        while (true)
        {
            Session session = new Session(listener.AcceptTcpClient(), connectionString, user, password);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }
}

class Session
{
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    // SQL_Latin1_General_CP1_CI_AS
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient _client;
    readonly Stream _stream;
    readonly SqliteConnection _db;
    readonly string _user, _password;
    int _packetSize = 4096, _negotiatedPacketSize = 4096;
    string _database = "master";

    public Session(TcpClient client, string connectionString, string user, string password)
    {
        _client = client;
        _stream = client.GetStream();
        _db = new SqliteConnection(connectionString);
        _user = user;
        _password = password;
    }

    /// <summary>
    /// Only what SQLite can't take: IDENTITY columns and the (max) length.
    /// </summary>
    public static string Translate(string sql)
    {
        // The IDENTITY seed and increment are dropped along with the keyword, so new ids don't
        // follow them as SQL Server's would.
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?", "INTEGER", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
    }

    public void Run()
    {
        try
        {
            _db.Open();
            byte type;
            byte[] message;
            while ((message = Receive(out type)) != null)
            {
                MemoryStream reply = new MemoryStream();
                BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                switch (type)
                {
                    case 0x12:
                        Prelogin(w);
                        break;
                    case 0x10:
                        if (!Login(w, message))
                        {
                            Send(reply.ToArray());
                            return;
                        }
                        break;
                    case 0x01:
                        int headers = BitConverter.ToInt32(message, 0);
                        Execute(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<KeyValuePair<string, object>>(), false);
                        break;
                    case 0x03:
                        Rpc(w, message);
                        break;
                    case 0x06:
                        WriteDone(w, Done, DoneAttention, 0, 0);
                        break;
                    // Other request types, such as the transaction manager request that SqlClient
                    // sends for BeginTransaction, get an error here, while SQL Server serves them.
                    default:
                        WriteError(w, 50000, "Request type " + type + " is not supported by this stand-in.");
                        WriteDone(w, Done, DoneError, 0, 0);
                        break;
                }
                Send(reply.ToArray());
                // The login reply itself still goes in packets of the first size.
                _packetSize = _negotiatedPacketSize;
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            _db.Dispose();
            _client.Close();
        }
    }

    /// <summary>
    /// Reads one message, joining its packets; null when the client has gone.
    /// </summary>
    byte[] Receive(out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(header))
            {
                return null;
            }
            type = header[0];
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(body))
            {
                return null;
            }
            message.Write(body, 0, body.Length);
        }
        while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    bool ReadFully(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Sends a tabular reply in packets of the negotiated size.
    /// </summary>
    void Send(byte[] payload)
    {
        int chunk = _packetSize - 8;
        byte packetId = 1;
        for (int offset = 0; offset == 0 || offset < payload.Length; offset += chunk)
        {
            int length = Math.Min(chunk, payload.Length - offset);
            bool last = offset + length >= payload.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = packetId++;
            Buffer.BlockCopy(payload, offset, packet, 8, length);
            _stream.Write(packet, 0, packet.Length);
        }
    }

    /// <summary>
    /// Answers with the server version and that encryption is not supported, so no TLS follows.
    /// </summary>
    static void Prelogin(BinaryWriter w)
    {
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
        w.Write(new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 });
        w.Write((byte)0x02);
    }

    bool Login(BinaryWriter w, byte[] login)
    {
        Func<int, string> field = at => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
        string user = field(40);
        byte[] password = Encoding.Unicode.GetBytes(field(44));
        for (int i = 0; i < password.Length; i++)
        {
            int b = password[i] ^ 0xA5;
            password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        // With no --user given every login is accepted, unlike SQL Server, which checks each one.
        if (_user != null && (user != _user || Encoding.Unicode.GetString(password) != _password))
        {
            WriteError(w, 18456, "Login failed for user '" + user + "'.", 14);
            WriteDone(w, Done, DoneError, 0, 0);
            return false;
        }
        // The requested database is taken as given with no check that it exists, unlike SQL
        // Server, which fails the login for an unknown database.
        if (field(68).Length > 0)
        {
            _database = field(68);
        }
        int packetSize = BitConverter.ToInt32(login, 8);
        if (packetSize >= 512)
        {
            _negotiatedPacketSize = packetSize;
        }
        WriteEnvChange(w, 1, Encoding.Unicode.GetBytes(_database), Encoding.Unicode.GetBytes("master"), true);
        WriteEnvChange(w, 7, Collation, new byte[0], false);
        WriteEnvChange(w, 4, Encoding.Unicode.GetBytes(_negotiatedPacketSize.ToString(CultureInfo.InvariantCulture)), Encoding.Unicode.GetBytes("4096"), true);
        byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + name.Length));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write((byte)(name.Length / 2));
        w.Write(name);
        w.Write(new byte[] { 11, 0, 0, 0 });
        WriteDone(w, Done, 0, 0, 0);
        return true;
    }

    void Rpc(BinaryWriter w, byte[] message)
    {
        int pos = BitConverter.ToInt32(message, 0);
        int nameLength = BitConverter.ToUInt16(message, pos);
        string procedure;
        if (nameLength == 0xFFFF)
        {
            // Of the procedures called by id, only sp_executesql is known here. SQL Server also
            // serves others, such as sp_prepare and sp_execute.
            procedure = BitConverter.ToUInt16(message, pos + 2) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(message, pos + 2);
            pos += 4;
        }
        else
        {
            procedure = Encoding.Unicode.GetString(message, pos + 2, nameLength * 2);
            pos += 2 + nameLength * 2;
        }
        pos += 2;
        List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
        try
        {
            while (pos < message.Length)
            {
                string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                pos += 1 + message[pos] * 2 + 1;
                parameters.Add(new KeyValuePair<string, object>(name, ReadValue(message, ref pos)));
            }
        }
        catch (NotSupportedException e)
        {
            WriteError(w, 50000, e.Message);
            WriteDone(w, DoneProc, DoneError, 0, 0);
            return;
        }
        if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && parameters.Count > 0)
        {
            string statement = (string)parameters[0].Value;
            parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            Execute(w, statement, parameters, true);
        }
        else if (procedure.Equals("sp_tables", StringComparison.OrdinalIgnoreCase))
        {
            // Only @table_name is honoured. Unlike SQL Server's sp_tables, @table_owner,
            // @table_qualifier and @table_type are ignored, and the owner is always dbo.
            object pattern = "%";
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                if (parameter.Key.Equals("@table_name", StringComparison.OrdinalIgnoreCase) && parameter.Value != null)
                {
                    pattern = parameter.Value;
                }
            }
            parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@table_name", pattern));
            parameters.Add(new KeyValuePair<string, object>("@qualifier", _database));
            // LIKE in SQLite ignores case, as SQL Server's default collation does.
            Execute(w, "SELECT @qualifier AS TABLE_QUALIFIER, 'dbo' AS TABLE_OWNER, name AS TABLE_NAME, upper(type) AS TABLE_TYPE, NULL AS REMARKS " +
                "FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' AND name LIKE @table_name ORDER BY name", parameters, true);
        }
        else
        {
            WriteError(w, 2812, "Could not find stored procedure '" + procedure + "'.");
            WriteDone(w, DoneProc, DoneError, 0, 0);
        }
    }

    /// <summary>
    /// Reads a parameter's TYPE_INFO and value: int, bit and nvarchar (PLP for nvarchar(max)).
    /// </summary>
    static object ReadValue(byte[] message, ref int pos)
    {
        byte type = message[pos];
        if (type == 0x26 || type == 0x68)
        {
            int length = message[pos + 2];
            pos += 3 + length;
            if (length == 0)
            {
                return null;
            }
            long value = length == 1 ? message[pos - 1] : length == 2 ? BitConverter.ToInt16(message, pos - 2) : length == 4 ? BitConverter.ToInt32(message, pos - 4) : BitConverter.ToInt64(message, pos - 8);
            return type == 0x68 ? (object)(value != 0) : value;
        }
        if (type != 0xE7)
        {
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2", CultureInfo.InvariantCulture) + " is not supported by this stand-in.");
        }
        bool plp = BitConverter.ToUInt16(message, pos + 1) == 0xFFFF;
        pos += 8;
        if (!plp)
        {
            int length = BitConverter.ToUInt16(message, pos);
            pos += 2;
            if (length == 0xFFFF)
            {
                return null;
            }
            pos += length;
            return Encoding.Unicode.GetString(message, pos - length, length);
        }
        bool isNull = BitConverter.ToUInt64(message, pos) == ulong.MaxValue;
        pos += 8;
        if (isNull)
        {
            return null;
        }
        MemoryStream text = new MemoryStream();
        for (int chunk; (chunk = BitConverter.ToInt32(message, pos)) != 0; pos += chunk)
        {
            pos += 4;
            text.Write(message, pos, chunk);
        }
        pos += 4;
        return Encoding.Unicode.GetString(text.ToArray());
    }

    /// <summary>
    /// Runs the statements on SQLite and writes their result sets and row count; a SQLite error
    /// becomes an ERROR token.
    /// </summary>
    void Execute(BinaryWriter w, string sql, List<KeyValuePair<string, object>> parameters, bool rpc)
    {
        byte doneToken = rpc ? DoneProc : Done;
        try
        {
            using (SqliteCommand command = _db.CreateCommand())
            {
                command.CommandText = Translate(sql);
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                int affected;
                MemoryStream results = new MemoryStream();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    BinaryWriter rw = new BinaryWriter(results, Encoding.Unicode);
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            int rows = WriteResultSet(rw, reader);
                            WriteDone(rw, rpc ? DoneInProc : Done, DoneMore | DoneCount, 0xC1, rows);
                        }
                    }
                    while (reader.NextResult());
                    affected = reader.RecordsAffected;
                }
                w.Write(results.ToArray());
                // 0xC5 marks a statement other than SELECT, whose count SqlClient reports as rows affected.
                WriteDone(w, doneToken, affected >= 0 ? DoneCount : (ushort)0, 0xC5, Math.Max(affected, 0));
            }
        }
        catch (SqliteException e)
        {
            // The error goes out under number 50000 with SQLite's own text. SQL Server sends its
            // own numbers and messages, such as 2601 for a duplicate key in a unique index.
            WriteError(w, 50000, e.Message);
            WriteDone(w, doneToken, DoneError, 0, 0);
        }
    }

    static int WriteResultSet(BinaryWriter w, SqliteDataReader reader)
    {
        int count = reader.FieldCount;
        string[] declared = new string[count];
        for (int i = 0; i < count; i++)
        {
            declared[i] = (reader.GetDataTypeName(i) ?? "").ToLowerInvariant();
        }
        List<object[]> rows = new List<object[]>();
        while (reader.Read())
        {
            object[] row = new object[count];
            reader.GetValues(row);
            rows.Add(row);
        }
        // Column types: b bit, i int, s nvarchar(max) for the rest.
        char[] kinds = new char[count];
        w.Write((byte)0x81);
        w.Write((ushort)count);
        for (int i = 0; i < count; i++)
        {
            // Columns of any other declared type, such as datetime, decimal or float, come back as
            // nvarchar text, where SQL Server would send each in its own type.
            kinds[i] = declared[i].Contains("bit") ? 'b' : declared[i].Contains("int") ? 'i' : 's';
            w.Write(0);
            w.Write((ushort)0x0001);
            switch (kinds[i])
            {
                case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                default: w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Collation); break;
            }
            WriteBVarChar(w, reader.GetName(i));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < count; i++)
            {
                object value = row[i] is DBNull ? null : row[i];
                if (kinds[i] == 's')
                {
                    if (value == null)
                    {
                        w.Write(ulong.MaxValue);
                        continue;
                    }
                    byte[] text = Encoding.Unicode.GetBytes(value is byte[] ? Convert.ToBase64String((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        w.Write(text.Length);
                        w.Write(text);
                    }
                    w.Write(0);
                }
                else if (value == null)
                {
                    w.Write((byte)0);
                }
                else if (kinds[i] == 'b')
                {
                    w.Write((byte)1);
                    w.Write((byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0));
                }
                else
                {
                    w.Write((byte)4);
                    w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                }
            }
        }
        return rows.Count;
    }

    static void WriteBVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue, bool unicode)
    {
        int divisor = unicode ? 2 : 1;
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)(newValue.Length / divisor));
        w.Write(newValue);
        w.Write((byte)(oldValue.Length / divisor));
        w.Write(oldValue);
    }

    static void WriteError(BinaryWriter w, int number, string text, byte severity = 16)
    {
        byte[] message = Encoding.Unicode.GetBytes(text);
        byte[] server = Encoding.Unicode.GetBytes("localhost");
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write(severity);
        w.Write((ushort)text.Length);
        w.Write(message);
        w.Write((byte)(server.Length / 2));
        w.Write(server);
        w.Write((byte)0);
        w.Write(0);
    }

    static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }
}
