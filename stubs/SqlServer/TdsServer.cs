// STAND-IN: a small SQL Server (TDS 7.4) endpoint for the project's SqlClient code, on 127.0.0.1.
// SQL Server can't be had here: this speaks pre-login, login, SQL batches, sp_executesql RPC calls
// and attention, hands each statement to SQLite (SqliteDatabase.cs) and answers with rows, row
// counts and errors. It is not SQL Server: no TLS, no authentication, one SQLite file a database.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalneVo.Stubs.SqlServer;

public sealed class TdsServer : IDisposable
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;

    private readonly TcpListener _listener;
    private readonly string _dataDir;
    private readonly CancellationTokenSource _cts = new();

    public int Port { get; }

    /// <summary>Listens on 127.0.0.1:port (0 takes a free port); databases live in dataDir as NAME.db.</summary>
    public TdsServer(string dataDir, int port = 0)
    {
        _dataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptAsync);
    }

    public string ConnectionString(string database) =>
        $"Server=127.0.0.1,{Port};Database={database};User Id=sa;Password=x;Encrypt=False;TrustServerCertificate=True";

    /// <summary>Runs a schema file into a database that is created for it.</summary>
    public void RunSchema(string database, string file)
    {
        using var db = new SqliteDatabase(Path.Combine(_dataDir, database + ".db"));
        db.Execute(File.ReadAllText(file), new Dictionary<string, object?>());
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }

    public bool DatabaseExists(string database) => File.Exists(Path.Combine(_dataDir, database + ".db"));

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        SqliteDatabase? db = null;
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                while (true)
                {
                    var (type, payload) = await ReadMessageAsync(stream);
                    if (payload == null) return;
                    var reply = new TokenWriter();
                    switch (type)
                    {
                        case PreLogin:
                            await WriteAsync(stream, Reply, PreLoginAnswer());
                            continue;
                        case Login7:
                            // The login's user name and password are never read, so any
                            // credentials connect, where SQL Server checks them.
                            var database = ReadLoginDatabase(payload);
                            // A missing database file is created by SQLite on this open, where SQL
                            // Server refuses a login to a database that does not exist.
                            db = new SqliteDatabase(Path.Combine(_dataDir, database + ".db"));
                            WriteLoginAck(reply, database);
                            break;
                        case SqlBatch:
                            var text = Encoding.Unicode.GetString(payload, SkipHeaders(payload), payload.Length - SkipHeaders(payload));
                            Run(reply, db!, text, new Dictionary<string, object?>(), inProc: false);
                            break;
                        case Rpc:
                            var (sql, parameters) = ReadRpc(payload);
                            Run(reply, db!, sql, parameters, inProc: true);
                            break;
                        case Attention:
                            // Attention is only acknowledged: requests are handled one at a time,
                            // so the batch has already run to its end, unlike SQL Server, which
                            // stops it.
                            reply.Done(0xFD, DoneAttn, 0);
                            break;
                        // Any other request type, such as a transaction manager request from
                        // BeginTransaction, closes the connection, where SQL Server answers it.
                        default:
                            return;
                    }
                    await WriteAsync(stream, Reply, reply.ToArray());
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        finally { db?.Dispose(); }
    }

    private static void Run(TokenWriter reply, SqliteDatabase db, string sql, Dictionary<string, object?> parameters, bool inProc)
    {
        try
        {
            var result = db.Execute(sql, parameters);
            foreach (var set in result.Sets)
            {
                reply.Columns(set.Columns);
                foreach (var row in set.Rows) reply.Row(set.Columns, row);
                reply.Done(inProc ? (byte)0xFF : (byte)0xFD, DoneMore | DoneCount, set.Rows.Count);
            }
            if (inProc)
            {
                if (result.RowsChanged >= 0) reply.Done(0xFF, DoneMore | DoneCount, result.RowsChanged);
                reply.ReturnStatus(0);
                reply.Done(0xFE, 0, 0);
            }
            else reply.Done(0xFD, result.RowsChanged >= 0 ? DoneCount : (ushort)0, Math.Max(0, result.RowsChanged));
        }
        catch (Exception ex)
        {
            // Every failure goes back as error 50000 with SQLite's message, where SQL Server sends
            // its own error numbers.
            reply.Error(50000, ex.Message);
            reply.Done(inProc ? (byte)0xFE : (byte)0xFD, DoneError, 0);
        }
    }

    // ---- packets -------------------------------------------------------------------------

    private static async Task<(byte type, byte[]? payload)> ReadMessageAsync(NetworkStream stream)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        while (true)
        {
            if (!await ReadExactAsync(stream, header)) return (0, null);
            type = header[0];
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!await ReadExactAsync(stream, body)) return (0, null);
            data.Write(body);
            if ((header[1] & 0x01) != 0) return (type, data.ToArray());
        }
    }

    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private static async Task WriteAsync(NetworkStream stream, byte type, byte[] payload)
    {
        const int maxBody = 4096 - 8;
        byte packetId = 1;
        var offset = 0;
        do
        {
            var size = Math.Min(maxBody, payload.Length - offset);
            var packet = new byte[size + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + size >= payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            Array.Copy(payload, offset, packet, 8, size);
            await stream.WriteAsync(packet);
            offset += size;
        } while (offset < payload.Length);
    }

    // ---- login ---------------------------------------------------------------------------

    private static byte[] PreLoginAnswer()
    {
        // Options: VERSION, ENCRYPTION (0x02: not supported, so no TLS), INSTOPT, MARS (off).
        byte[][] values = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
        var answer = new List<byte>();
        var offset = tokens.Length * 5 + 1;
        for (var i = 0; i < tokens.Length; i++)
        {
            answer.AddRange(new[] { tokens[i], (byte)(offset >> 8), (byte)offset, (byte)0, (byte)values[i].Length });
            offset += values[i].Length;
        }
        answer.Add(0xFF);
        foreach (var value in values) answer.AddRange(value);
        return answer.ToArray();
    }

    private static string ReadLoginDatabase(byte[] login)
    {
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68));
        var length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
        var name = Encoding.Unicode.GetString(login, offset, length * 2);
        return name.Length == 0 ? "master" : name;
    }

    private static void WriteLoginAck(TokenWriter reply, string database)
    {
        reply.EnvChange(1, Utf16(database), Utf16("master"));
        reply.EnvChange(7, new byte[] { 9, 4, 0xD0, 0, 0x34 }, Array.Empty<byte>(), bytesValue: true);
        var ack = new TokenWriter();
        ack.Byte(1);
        ack.Bytes(new byte[] { 0x74, 0, 0, 4 });
        ack.BVarChar("ZalneVo SQL stand-in");
        ack.Bytes(new byte[] { 16, 0, 0, 0 });
        reply.Byte(0xAD);
        reply.UShort((ushort)ack.Length);
        reply.Bytes(ack.ToArray());
        // Packet size is always given as 4096, whatever size the client asked for in its login,
        // where SQL Server takes the client's size.
        reply.EnvChange(4, Utf16("4096"), Utf16("4096"));
        reply.Done(0xFD, 0, 0);
    }

    private static byte[] Utf16(string s) => Encoding.Unicode.GetBytes(s);

    // ---- requests ------------------------------------------------------------------------

    private static int SkipHeaders(byte[] payload) => (int)BinaryPrimitives.ReadUInt32LittleEndian(payload);

    private static (string sql, Dictionary<string, object?> parameters) ReadRpc(byte[] payload)
    {
        var reader = new TdsReader(payload, SkipHeaders(payload));
        // Only calls to sp_executesql by procedure id are read; a procedure called by name throws
        // here, outside Run, so the connection ends with no error token, where SQL Server runs it.
        if (reader.UShort() == 0xFFFF) reader.UShort();   // proc id 10: sp_executesql
        else throw new NotSupportedException("solo sp_executesql");
        reader.UShort();                                   // option flags
        var values = new List<(string name, object? value)>();
        while (!reader.End)
        {
            var name = reader.Utf16(reader.Byte());
            reader.Byte();                                 // status
            values.Add((name, reader.TypedValue()));
        }
        var parameters = values.Skip(2).ToDictionary(p => p.name, p => p.value);
        return ((string)values[0].value!, parameters);
    }
}
