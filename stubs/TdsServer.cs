// Stand-in for SQL Server: a small TDS 7.4 server with as much of the protocol as
// System.Data.SqlClient needs. Pre-login answers that encryption is not supported, any SQL login is
// accepted, and each RPC call of a procedure Db..Name runs the script Sql/Db..Name.sql on one SQLite
// database, with the call's parameters bound by name. A table-valued parameter is first loaded into
// the table named after it. Each statement that returns columns gives one result set.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stubs;

public sealed class TdsServer
{
    // Latin1_General, case-insensitive: the collation of every nvarchar column.
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly DateTime Epoch = new(1900, 1, 1);

    private readonly TcpListener _listener;
    private readonly SqliteConnection _db;
    private readonly string _scripts;

    public TdsServer(int port, SqliteConnection db, string scripts)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _db = db;
        _scripts = scripts;
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public void Stop() => _listener.Stop();

    private void Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        int packetSize = 4096;
        try
        {
            while (ReadMessage(stream) is { } message)
            {
                var output = new MemoryStream();
                var w = new BinaryWriter(output);
                switch (message.Type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: packetSize = Login(w, message.Body); break;
                    case 0x03: Rpc(w, message.Body); break;
                    default:
                        Error(w, 50000, $"TDS message type {message.Type} is not supported.");
                        Done(w, 0xFD, 0x02, 0);
                        break;
                }
                Send(stream, output.ToArray(), packetSize);
            }
        }
        catch (IOException) { }
    }

    /// <summary>Reads the packets of one message up to the one marked end-of-message.</summary>
    private static (byte Type, byte[] Body)? ReadMessage(Stream stream)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8)
                return null;
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(data);
            body.Write(data);
        } while ((header[1] & 1) == 0);
        return (header[0], body.ToArray());
    }

    private static void Send(Stream stream, byte[] data, int packetSize)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            // Every packet carries SPID 0, where SQL Server puts the session's id.
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    private static void PreLogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS (off).
        byte[][] options = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var option in options)
            w.Write(option);
    }

    /// <summary>Accepts any login and agrees to the packet size the client asks for.</summary>
    private static int Login(BinaryWriter w, byte[] login)
    {
        int packetSize = BitConverter.ToInt32(login, 8);
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        // The packet size the client asks for is echoed back with no bounds check, where SQL
        // Server keeps it between 512 and 32767 bytes.
        Token(w, 0xE3, t => { t.Write((byte)4); WriteName(t, packetSize.ToString()); WriteName(t, "4096"); });
        Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); WriteName(t, "Stubs"); t.Write(new byte[] { 16, 0, 0, 0 }); });
        Done(w, 0xFD, 0, 0);
        return packetSize;
    }

    private void Rpc(BinaryWriter w, byte[] body)
    {
        var results = new MemoryStream();
        try
        {
            RunProcedure(new BinaryWriter(results), body);
        }
        catch (Exception ex)
        {
            Error(w, ex is FileNotFoundException ? 2812 : 50000, ex.Message);
            Done(w, 0xFE, 0x02, 0);
            return;
        }
        w.Write(results.ToArray());
        w.Write((byte)0x79); // RETURNSTATUS 0
        w.Write(0);
        Done(w, 0xFE, 0, 0);
    }

    private void RunProcedure(BinaryWriter w, byte[] body)
    {
        var r = new BinaryReader(new MemoryStream(body));
        r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
        string procedure = ReadChars(r, r.ReadUInt16());
        r.ReadUInt16(); // option flags
        var parameters = new List<(string Name, object? Value)>();
        while (r.BaseStream.Position < body.Length)
        {
            string name = ReadChars(r, r.ReadByte());
            r.ReadByte(); // status flags
            parameters.Add((name, ReadValue(r, ReadTypeInfo(r))));
        }

        string script = Path.Combine(_scripts, procedure + ".sql");
        if (!File.Exists(script))
            throw new FileNotFoundException($"Could not find stored procedure '{procedure}'.");
        // One SQLite connection under this lock runs calls one at a time, so calls from separate
        // clients never overlap as they can on SQL Server.
        lock (_db)
        {
            using var command = _db.CreateCommand();
            command.CommandText = File.ReadAllText(script);
            foreach (var (name, value) in parameters)
            {
                // A table-valued parameter replaces the rows of a shared table of the same name,
                // and those rows stay after the call, unlike SQL Server, where it is a read-only
                // table that lives only for the call.
                if (value is List<object?[]> rows)
                    LoadTable(name.TrimStart('@'), rows);
                else
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                    WriteResultSet(w, reader);
            } while (reader.NextResult());
            Done(w, 0xFF, 0x11, Math.Max(reader.RecordsAffected, 0)); // DONEINPROC: more, count
        }
    }

    private void LoadTable(string table, List<object?[]> rows)
    {
        using var command = _db.CreateCommand();
        command.CommandText = $"DELETE FROM \"{table}\"";
        command.ExecuteNonQuery();
        foreach (var row in rows)
        {
            command.Parameters.Clear();
            command.CommandText = $"INSERT INTO \"{table}\" VALUES ({string.Join(", ", row.Select((_, i) => "@p" + i))})";
            for (int i = 0; i < row.Length; i++)
                command.Parameters.AddWithValue("@p" + i, row[i] ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The TDS type of each column follows its declared SQLite type (BIT, DATETIME, INT, REAL or
    /// FLOAT, else nvarchar); a column of an expression takes the type of its first value. An INT
    /// column goes out as int, or as bigint when a value needs it.
    /// </summary>
    private static void WriteResultSet(BinaryWriter w, SqliteDataReader reader)
    {
        var kinds = new char[reader.FieldCount];
        for (int i = 0; i < kinds.Length; i++)
        {
            string type = reader.GetDataTypeName(i).ToUpperInvariant();
            kinds[i] = type.Contains("BIT") ? 'b' : type.Contains("DATE") ? 'd' : type.Contains("INT") ? 'i'
                : type.Contains("REAL") || type.Contains("FLOA") ? 'f' : 'n';
        }
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[kinds.Length];
            reader.GetValues(row);
            rows.Add(row);
        }

        for (int i = 0; i < kinds.Length; i++)
            if (kinds[i] == 'i' && rows.Any(row => row[i] is long n && (n < int.MinValue || n > int.MaxValue)))
                kinds[i] = 'l';

        w.Write((byte)0x81); // COLMETADATA
        w.Write((ushort)kinds.Length);
        for (int i = 0; i < kinds.Length; i++)
        {
            w.Write(0u);
            // Every column is flagged nullable, where SQL Server reports each column's real
            // nullability.
            w.Write((ushort)1); // nullable
            switch (kinds[i])
            {
                case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                // Text columns all go out as nvarchar(max) whatever their declared length, where
                // SQL Server reports the declared length.
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break; // nvarchar(max)
            }
            WriteName(w, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1); // ROW
            for (int i = 0; i < kinds.Length; i++)
                WriteValue(w, kinds[i], row[i]);
        }
        Done(w, 0xFF, 0x11, rows.Count);
    }

    private static void WriteValue(BinaryWriter w, char kind, object value)
    {
        if (kind == 'n')
        {
            if (value is DBNull) { w.Write(ulong.MaxValue); return; }
            var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
            w.Write((ulong)bytes.Length); // PLP: total length, one chunk, terminator
            if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
            w.Write(0);
            return;
        }
        if (value is DBNull) { w.Write((byte)0); return; }
        switch (kind)
        {
            case 'b': w.Write((byte)1); w.Write((byte)(Convert.ToInt64(value) != 0 ? 1 : 0)); break;
            case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(value)); break;
            case 'l': w.Write((byte)8); w.Write(Convert.ToInt64(value)); break;
            case 'f': w.Write((byte)8); w.Write(Convert.ToDouble(value)); break;
            default:
                var date = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                w.Write((byte)8);
                w.Write((date.Date - Epoch).Days);
                w.Write((uint)(date.TimeOfDay.Ticks * 3 / 100000)); // 1/300 seconds
                break;
        }
    }

    /// <summary>The parameter types SqlClient sends for the service's calls.</summary>
    private static (byte Type, int Size) ReadTypeInfo(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN, BITN, FLTN, DATETIMN: their size
            case 0x2A: // DATETIME2N: its scale
                return (type, r.ReadByte());
            case 0xE7: // NVARCHAR
                int size = r.ReadUInt16();
                r.ReadBytes(5);
                return (type, size);
            case 0xF3: // table-valued: database, schema and type name
                for (int i = 0; i < 3; i++)
                    ReadChars(r, r.ReadByte());
                return (type, 0);
            default:
                // Any other parameter type, such as varchar or decimal, fails the call with error
                // 50000 through Rpc, though SQL Server accepts such types.
                throw new NotSupportedException($"TDS type 0x{type:X2} is not supported.");
        }
    }

    private static object? ReadValue(BinaryReader r, (byte Type, int Size) info)
    {
        if (info.Type == 0xF3)
            return ReadTable(r);
        if (info.Type == 0xE7 && info.Size != 0xFFFF)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : ReadChars(r, length / 2);
        }
        if (info.Type == 0xE7)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var bytes = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0;)
                bytes.Write(r.ReadBytes(chunk));
            return Encoding.Unicode.GetString(bytes.ToArray());
        }
        int size = r.ReadByte();
        if (size == 0)
            return null;
        return info.Type switch
        {
            0x26 => size == 8 ? r.ReadInt64() : r.ReadInt32(),
            0x68 => r.ReadByte() != 0,
            0x6D => size == 8 ? r.ReadDouble() : r.ReadSingle(),
            0x2A => ReadDateTime2(r.ReadBytes(size), info.Size),
            _ => Epoch.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3),
        };
    }

    /// <summary>Time of day in units of 10^-scale seconds, then days since 0001-01-01 in 3 bytes.</summary>
    private static DateTime ReadDateTime2(byte[] value, int scale)
    {
        long time = 0;
        for (int i = value.Length - 4; i >= 0; i--)
            time = time << 8 | value[i];
        int days = value[^3] | value[^2] << 8 | value[^1] << 16;
        return DateTime.MinValue.AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - scale));
    }

    /// <summary>A table-valued parameter: its column types, then its rows.</summary>
    private static List<object?[]> ReadTable(BinaryReader r)
    {
        var columns = new List<(byte, int)>();
        int count = r.ReadUInt16();
        for (int i = 0; i < count; i++)
        {
            r.ReadUInt32(); // user type
            r.ReadUInt16(); // flags
            columns.Add(ReadTypeInfo(r));
            ReadChars(r, r.ReadByte());
        }
        r.ReadByte(); // end of metadata: SqlClient sends no ordering for a DataTable
        var rows = new List<object?[]>();
        while (r.ReadByte() == 0x01)
            rows.Add(columns.Select(c => ReadValue(r, c)).ToArray());
        return rows;
    }

    private static string ReadChars(BinaryReader r, int count) => Encoding.Unicode.GetString(r.ReadBytes(count * 2));

    private static void WriteName(BinaryWriter w, string name)
    {
        w.Write((byte)name.Length);
        w.Write(Encoding.Unicode.GetBytes(name));
    }

    private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
    {
        var body = new MemoryStream();
        write(new BinaryWriter(body));
        w.Write(token);
        w.Write((ushort)body.Length);
        w.Write(body.ToArray());
    }

    private static void Error(BinaryWriter w, int number, string message)
    {
        message = message.Length > 4000 ? message[..4000] : message;
        Token(w, 0xAA, t =>
        {
            // Every error gets state 1 and class 16 here, where SQL Server's state and severity
            // depend on the error.
            t.Write(number);
            t.Write((byte)1); // state
            t.Write((byte)16); // class: raised as SqlException
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            WriteName(t, "Stubs");
            WriteName(t, ""); // procedure
            t.Write(1); // line
        });
    }

    private static void Done(BinaryWriter w, byte token, ushort status, long rowCount)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0); // current command
        w.Write(rowCount);
    }
}
