// Stand-in for Chirowrite's SQL Server, which cannot be had here. It speaks as much TDS as System.Data.SqlClient
// needs for GoogleInterface (no TLS, any login, SQL batches and sp_executesql calls) and runs each statement on a
// SQLite database file through Microsoft.Data.Sqlite, created from chirowrite.sql when the file does not exist.
// Usage: dotnet SqlServer.dll [port] [database file]      (defaults: 1433, chirowrite.db; port 0 takes a free one)
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

// Each accepted connection is served on its own background thread, which reads a client message,
// builds the whole reply in memory and sends it. An existing database file is used as it is,
// without running chirowrite.sql.
int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string file = Path.GetFullPath(args.Length > 1 ? args[1] : "chirowrite.db");
string database = "Data Source=" + file;
byte[] collation = { 0x7F, 0x00, 0x00, 0x00, 52 }; // invariant locale, sort id 52 (SQL_Latin1_General_CP1_CI_AS)

if (!File.Exists(file))
{
    using var db = new SqliteConnection(database);
    db.Open();
    using var create = db.CreateCommand();
    create.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chirowrite.sql"));
    create.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port} with {database}");
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using NetworkStream stream = client.GetStream();
    for (byte[]? message; (message = ReadMessage(stream, out byte type)) != null;)
    {
        var reply = new BinaryWriter(new MemoryStream());
        if (type == 0x12) // PRELOGIN: VERSION and ENCRYPTION options, encryption not supported
            reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
        else if (type == 0x10) // LOGIN7: any login is accepted
        {
            reply.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            reply.Write(collation);
            reply.Write((byte)0);
            reply.Write((byte)0xAD);
            reply.Write((ushort)(1 + 4 + 1 + 2 * "SqlServer".Length + 4));
            reply.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(reply, "SqlServer");
            reply.Write(new byte[] { 15, 0, 0, 0 });
            WriteDone(reply, 0, 0);
        }
        else if (type == 0x01) // SQL batch: ALL_HEADERS, then the text
        {
            int start = BitConverter.ToInt32(message, 0);
            Execute(reply, Encoding.Unicode.GetString(message, start, message.Length - start), new List<(string, object?)>());
        }
        else if (type == 0x03) // RPC: sp_executesql(@stmt, @params, named parameters...)
        {
            // Only sp_executesql is understood here: the procedure id is skipped unread and the
            // first parameter is taken as the statement, whereas SQL Server runs whichever
            // procedure the RPC names.
            int pos = BitConverter.ToInt32(message, 0) + 6; // ALL_HEADERS, FFFF, proc id, option flags
            var parameters = new List<(string, object?)>();
            while (pos < message.Length)
            {
                string name = Encoding.Unicode.GetString(message, pos + 1, 2 * message[pos]);
                pos += 1 + 2 * message[pos] + 1; // name, status
                parameters.Add((name, ReadValue(message, ref pos)));
            }
            Execute(reply, (string)parameters[0].Item2!, parameters.Skip(2).ToList());
        }
        Send(stream, reply);
    }
}

byte[]? ReadMessage(NetworkStream stream, out byte type)
{
    var message = new MemoryStream();
    byte[] header = new byte[8];
    type = 0;
    do
    {
        if (stream.ReadAtLeast(header, 8, false) < 8)
            return null;
        type = header[0];
        byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    } while ((header[1] & 0x01) == 0);
    return message.ToArray();
}

object? ReadValue(byte[] message, ref int pos)
{
    byte type = message[pos++];
    if (type == 0x63) // NTEXT: 4-byte max length, collation, 4-byte length
    {
        int length = BitConverter.ToInt32(message, pos + 9);
        pos += 13 + Math.Max(length, 0);
        return length < 0 ? null : Encoding.Unicode.GetString(message, pos - length, length);
    }
    if (type != 0xE7)
        throw new NotSupportedException($"parameter type 0x{type:X2}");
    ushort maxLength = BitConverter.ToUInt16(message, pos);
    pos += 7; // max length, collation
    if (maxLength != 0xFFFF)
    {
        ushort length = BitConverter.ToUInt16(message, pos);
        pos += 2 + (length == 0xFFFF ? 0 : length);
        return length == 0xFFFF ? null : Encoding.Unicode.GetString(message, pos - length, length);
    }
    if (BitConverter.ToUInt64(message, pos) == ulong.MaxValue) // NVARCHAR(MAX) NULL
    {
        pos += 8;
        return null;
    }
    var text = new MemoryStream();
    pos += 8;
    for (int chunk; (chunk = BitConverter.ToInt32(message, pos)) != 0; pos += chunk)
        text.Write(message, pos += 4, chunk);
    pos += 4;
    return Encoding.Unicode.GetString(text.ToArray());
}

void Execute(BinaryWriter reply, string sql, List<(string, object?)> parameters)
{
    try
    {
        // A new SQLite connection for each statement means no session state, such as an open
        // transaction, lasts from one batch to the next, unlike a SQL Server connection.
        using var db = new SqliteConnection(database);
        db.Open();
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object? value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using SqliteDataReader reader = command.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            WriteDone(reply, 0x10, Math.Max(reader.RecordsAffected, 0));
            return;
        }
        reply.Write((byte)0x81);
        reply.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            // Every column goes out as NVARCHAR(4000) text whatever its stored type, where SQL
            // Server describes each column with its own type.
            reply.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x40, 0x1F }); // user type, nullable, NVARCHAR(4000)
            reply.Write(collation);
            WriteBVarChar(reply, reader.GetName(i));
        }
        int rows = 0;
        for (; reader.Read(); rows++)
        {
            reply.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                byte[] value = reader.IsDBNull(i) ? Array.Empty<byte>() : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)!);
                reply.Write(reader.IsDBNull(i) ? (ushort)0xFFFF : (ushort)value.Length);
                reply.Write(value);
            }
        }
        WriteDone(reply, 0x10, rows);
    }
    catch (Exception e)
    {
        reply.BaseStream.SetLength(0);
        string server = "SqlServer";
        reply.Write((byte)0xAA);
        reply.Write((ushort)(4 + 1 + 1 + 2 + 2 * e.Message.Length + 1 + 2 * server.Length + 1 + 4));
        // Every failure is reported as error number 50000, class 16, with the exception's message,
        // unlike SQL Server, which gives each error its own number.
        reply.Write(50000);
        reply.Write(new byte[] { 1, 16 }); // state, class (16 raises SqlException)
        reply.Write((ushort)e.Message.Length);
        reply.Write(Encoding.Unicode.GetBytes(e.Message));
        WriteBVarChar(reply, server);
        reply.Write((byte)0);
        reply.Write(1);
        WriteDone(reply, 0x02, 0);
    }
}

void WriteBVarChar(BinaryWriter writer, string text)
{
    writer.Write((byte)text.Length);
    writer.Write(Encoding.Unicode.GetBytes(text));
}

void WriteDone(BinaryWriter writer, ushort status, long count)
{
    writer.Write((byte)0xFD);
    writer.Write(status);
    writer.Write((ushort)0);
    writer.Write(count);
}

// A reply goes out as one tabular-result message, in packets of at most 4096 bytes.
void Send(NetworkStream stream, BinaryWriter reply)
{
    byte[] data = ((MemoryStream)reply.BaseStream).ToArray();
    int offset = 0;
    byte packetId = 0;
    do
    {
        int length = Math.Min(4096 - 8, data.Length - offset);
        offset += length;
        stream.Write(new byte[] { 0x04, (byte)(offset == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, ++packetId, 0 });
        stream.Write(data, offset - length, length);
    } while (offset < data.Length);
}
