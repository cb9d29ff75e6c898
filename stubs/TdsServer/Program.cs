// Stand-in for SQL Server (not SQL Server): a small TDS server on loopback for DsqlCmd's tests and
// tries. It answers PRELOGIN without encryption, checks LOGIN7 logins (SQL logins by PostgreSQL's
// password check, trusted logins by NTLM through gss-ntlmssp) and hands each SQL_BATCH, as it is,
// to PostgreSQL; notices come back as INFO tokens and errors as ERROR tokens.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Npgsql;

int port = int.TryParse(Environment.GetEnvironmentVariable("TDS_PORT"), out var setting) ? setting : 1433;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"TDS stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client.GetStream()).Run()).ContinueWith(t =>
    {
        client.Dispose();
        if (t.IsFaulted && t.Exception.InnerException is not EndOfStreamException and not IOException)
        {
            Console.WriteLine(t.Exception.InnerException);
        }
    });
}

/// <summary>
/// One client connection: its TDS packets and the PostgreSQL connection that runs its batches.
/// </summary>
internal sealed class Session(Stream stream)
{
    private const byte PreLogin = 0x12, Login7 = 0x10, Sspi = 0x11, SqlBatch = 0x01, Reply = 0x04;
    private const ushort DoneError = 0x02, DoneCount = 0x10;

    private int packetSize = 4096;
    private NpgsqlConnection database;
    private MemoryStream tokens = new MemoryStream();

    public void Run()
    {
        try
        {
            Serve();
        }
        finally
        {
            database?.Dispose();
        }
    }

    private void Serve()
    {
        var (type, data) = ReadMessage();
        if (type == PreLogin)
        {
            // VERSION (offset 11, 6 bytes), ENCRYPTION (offset 17, 1 byte) = 2, not supported.
            Send(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
            (type, data) = ReadMessage();
        }
        if (type != Login7 || !Login(data))
        {
            return;
        }
        while (true)
        {
            (type, data) = ReadMessage();
            if (type == SqlBatch)
            {
                // ALL_HEADERS comes first; its first four bytes give its length.
                int headers = BinaryPrimitives.ReadInt32LittleEndian(data);
                Execute(Encoding.Unicode.GetString(data, headers, data.Length - headers));
            }
            else
            {
                Message(true, 50000, 16, $"The stand-in does not take TDS packets of type 0x{type:X2}.");
                Done(DoneError, 0);
            }
            SendTokens();
        }
    }

    private bool Login(byte[] login)
    {
        int requestedPacketSize = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
        bool trusted = (login[25] & 0x80) != 0;
        string user = Field(login, 40), databaseName = Field(login, 68);
        var builder = new NpgsqlConnectionStringBuilder { Pooling = false, CommandTimeout = 0 };
        if (databaseName.Length > 0)
        {
            builder.Database = databaseName;
        }
        try
        {
            if (trusted)
            {
                int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(78));
                int length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(80));
                if (length == 0xFFFF)
                {
                    length = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(90));
                }
                user = Authenticate(login.AsSpan(offset, length).ToArray());
                if (user == null)
                {
                    return false;
                }
                builder.Host = "/var/run/postgresql";
            }
            else
            {
                builder.Host = "127.0.0.1";
                builder.Password = DecodePassword(login, 44);
            }
            builder.Username = user;
            database = new NpgsqlConnection(builder.ConnectionString);
            database.Notice += (_, e) => Message(false, 0, 0, e.Notice.MessageText);
            database.Open();
        }
        catch (NpgsqlException e)
        {
            LoginFailed(e is PostgresException pg ? pg.MessageText : e.Message);
            return false;
        }

        EnvChange(1, database.Database, string.Empty);
        EnvChange(4, requestedPacketSize.ToString(), packetSize.ToString());
        // LOGINACK: SQL interface, TDS 7.4, program name, version 15.0.
        var name = BVarChar("TDS stand-in");
        Token(0xAD, new byte[] { 1, 0x74, 0, 0, 4 }.Concat(name).Concat(new byte[] { 15, 0, 0, 0 }).ToArray());
        Done(0, 0);
        SendTokens();
        packetSize = requestedPacketSize;
        return true;
    }

    /// <summary>
    /// NTLM through the SSPI exchange: the server's blobs go out as SSPI tokens, the client's come
    /// back as SSPI packets. Returns the user name without its domain, or null when refused.
    /// </summary>
    private string Authenticate(byte[] blob)
    {
        using var ntlm = new NegotiateAuthentication(new NegotiateAuthenticationServerOptions { Package = "NTLM" });
        while (true)
        {
            byte[] answer = ntlm.GetOutgoingBlob(blob, out var status);
            if (status == NegotiateAuthenticationStatusCode.Completed)
            {
                string name = ntlm.RemoteIdentity.Name;
                return name.Contains('\\') ? name[(name.LastIndexOf('\\') + 1)..] : name.Split('@')[0];
            }
            if (status != NegotiateAuthenticationStatusCode.ContinueNeeded)
            {
                LoginFailed($"Login failed: the trusted login was refused ({status}).");
                return null;
            }
            Token(0xED, answer);
            SendTokens();
            var (type, data) = ReadMessage();
            if (type != Sspi)
            {
                return null;
            }
            blob = data;
        }
    }

    private void LoginFailed(string text)
    {
        Message(true, 18456, 14, text);
        Done(DoneError, 0);
        SendTokens();
    }

    private void Execute(string sql)
    {
        try
        {
            using var command = new NpgsqlCommand(sql, database);
            int rows = command.ExecuteNonQuery();
            Done(rows >= 0 ? DoneCount : (ushort)0, Math.Max(rows, 0));
        }
        catch (NpgsqlException e)
        {
            Message(true, 50000, 16, e is PostgresException pg ? pg.MessageText : e.Message);
            Done(DoneError, 0);
        }
    }

    // INFO (0xAB) or ERROR (0xAA): number, state, class, text, server, procedure, line.
    private void Message(bool error, int number, byte severity, string text)
    {
        var body = new MemoryStream();
        body.Write(BitConverter.GetBytes(number));
        body.Write(new byte[] { 1, severity });
        body.Write(BitConverter.GetBytes((ushort)text.Length));
        body.Write(Encoding.Unicode.GetBytes(text));
        body.Write(BVarChar(Dns.GetHostName()));
        body.Write(new byte[] { 0, 1, 0, 0, 0 });
        Token(error ? (byte)0xAA : (byte)0xAB, body.ToArray());
    }

    private void EnvChange(byte type, string newValue, string oldValue)
    {
        Token(0xE3, new[] { type }.Concat(BVarChar(newValue)).Concat(BVarChar(oldValue)).ToArray());
    }

    // DONE: status, current command, 8-byte row count.
    private void Done(ushort status, long rows)
    {
        tokens.WriteByte(0xFD);
        tokens.Write(BitConverter.GetBytes(status));
        tokens.Write(new byte[2]);
        tokens.Write(BitConverter.GetBytes(rows));
    }

    private void Token(byte type, byte[] body)
    {
        tokens.WriteByte(type);
        tokens.Write(BitConverter.GetBytes((ushort)body.Length));
        tokens.Write(body);
    }

    private void SendTokens()
    {
        Send(tokens.ToArray());
        tokens = new MemoryStream();
    }

    // Splits the reply into packets of at most packetSize bytes; the last one carries end of message.
    private void Send(byte[] data)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            var header = new byte[] { Reply, last ? (byte)1 : (byte)0, 0, 0, 0, 0, id++, 0 };
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(length + 8));
            stream.Write(header);
            stream.Write(data, offset, length);
            offset += length;
        }
        while (offset < data.Length);
        stream.Flush();
    }

    private (byte Type, byte[] Data) ReadMessage()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(body);
            data.Write(body);
        }
        while ((header[1] & 1) == 0);
        return (header[0], data.ToArray());
    }

    // A LOGIN7 string's bytes: offset and length in characters at the given place of the fixed part.
    private static byte[] FieldBytes(byte[] login, int at)
    {
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at));
        int length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2));
        return login.AsSpan(offset, length * 2).ToArray();
    }

    private static string Field(byte[] login, int at)
    {
        return Encoding.Unicode.GetString(FieldBytes(login, at));
    }

    // LOGIN7 sends each password byte with its halves swapped, then XORed with 0xA5.
    private static string DecodePassword(byte[] login, int at)
    {
        var bytes = FieldBytes(login, at);
        for (int i = 0; i < bytes.Length; i++)
        {
            int b = bytes[i] ^ 0xA5;
            bytes[i] = (byte)((b >> 4) | (b << 4));
        }
        return Encoding.Unicode.GetString(bytes);
    }

    private static byte[] BVarChar(string text)
    {
        return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    }
}
