// Stand-in for SQL Server, which can't be had on these machines. It speaks TDS 7.4 on 127.0.0.1
// to the real client (PRELOGIN with TLS, LOGIN7, SQL batches, attention) and answers every batch
// from a server-description file: it neither parses nor runs SQL.
// Usage: SqlServerStandIn <port> <description.json>
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var port = int.Parse(args[0]);
var server = JsonSerializer.Deserialize<ServerFile>(File.ReadAllText(args[1]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
var certificate = SelfSigned();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        try { await new Session(client, server, certificate).RunAsync(); }
        catch (Exception ex) when (ex is IOException or AuthenticationException or EndOfStreamException or ObjectDisposedException) { }
        finally { client.Dispose(); }
    });
}

static X509Certificate2 SelfSigned()
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
    using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}

sealed class ServerFile
{
    public string Version { get; set; } = "16.0.1000.6";
    public Dictionary<string, string> Logins { get; set; } = new();
    public List<string> Databases { get; set; } = new();
    public List<Answer> Answers { get; set; } = new();
}

sealed class Answer
{
    public string Match { get; set; } = "";
    public string? Database { get; set; }
    public List<string> Columns { get; set; } = new();
    public List<List<string?>> Rows { get; set; } = new();
    public AnswerError? Error { get; set; }
}

sealed class AnswerError
{
    public int Number { get; set; }
    public string Message { get; set; } = "";
}

/// Carries TLS records inside TDS PRELOGIN packets while Wrapping is set, as the handshake requires.
sealed class PreloginWrapStream(Stream inner) : Stream
{
    private int _left;
    public bool Wrapping { get; set; } = true;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (!Wrapping) return inner.Read(buffer, offset, count);
        if (_left == 0)
        {
            var header = new byte[8];
            inner.ReadExactly(header);
            _left = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
        }
        var n = inner.Read(buffer, offset, Math.Min(count, _left));
        _left -= n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!Wrapping) { inner.Write(buffer, offset, count); return; }
        var header = new byte[] { 0x12, 0x01, 0, 0, 0, 0, 0, 0 };
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(count + 8));
        inner.Write(header);
        inner.Write(buffer, offset, count);
    }

    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

sealed class Session(TcpClient client, ServerFile server, X509Certificate2 certificate)
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private Stream _stream = client.GetStream();
    private string _database = "master";
    private byte _packetId;

    public async Task RunAsync()
    {
        var (type, prelogin) = ReadMessage();
        if (type != 0x12) return;
        var encryption = Option(prelogin, 0x01) is [var e, ..] ? e : (byte)2;
        var answer = encryption is 1 or 3 ? (byte)1 : encryption == 0 ? (byte)0 : (byte)2;
        SendMessage(0x04, PreloginReply(answer));
        if (answer != 2)
        {
            var wrap = new PreloginWrapStream(_stream);
            var tls = new SslStream(wrap);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            });
            wrap.Wrapping = false;
            _stream = tls;
        }
        (type, var login) = ReadMessage();
        if (type != 0x10 || !Login(login)) return;
        // Only SQL batches and attention are handled here; any other request, such as an RPC call,
        // gets an error, unlike SQL Server, which runs RPC requests.
        while (true)
        {
            (type, var body) = ReadMessage();
            // A batch starts with ALL_HEADERS, whose first four bytes give its whole length.
            if (type == 0x01) Batch(Encoding.Unicode.GetString(body[(int)BinaryPrimitives.ReadUInt32LittleEndian(body)..]));
            else if (type == 0x06) SendMessage(0x04, Done(0x0020, 0));
            else SendMessage(0x04, Concat(Error(50000, 16, "The SQL Server stand-in answers SQL batches only."), Done(0x0002, 0)));
        }
    }

    private static byte[] Option(byte[] prelogin, byte token)
    {
        for (var i = 0; i < prelogin.Length && prelogin[i] != 0xFF; i += 5)
        {
            if (prelogin[i] != token) continue;
            var offset = BinaryPrimitives.ReadUInt16BigEndian(prelogin.AsSpan(i + 1));
            var length = BinaryPrimitives.ReadUInt16BigEndian(prelogin.AsSpan(i + 3));
            return prelogin.AsSpan(offset, length).ToArray();
        }
        return [];
    }

    private byte[] PreloginReply(byte encryption)
    {
        var v = Version.Parse(server.Version);
        byte[][] options = [[(byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build, 0, 0], [encryption], [0], [0]];
        byte[] tokens = [0x00, 0x01, 0x02, 0x04];
        var head = new MemoryStream();
        var data = new MemoryStream();
        var start = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            head.WriteByte(tokens[i]);
            head.Write([(byte)((start + data.Length) >> 8), (byte)(start + data.Length), 0, (byte)options[i].Length]);
            data.Write(options[i]);
        }
        head.WriteByte(0xFF);
        return Concat(head.ToArray(), data.ToArray());
    }

    private bool Login(byte[] m)
    {
        string Field(int at, bool password = false)
        {
            var offset = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(at));
            var bytes = m.AsSpan(offset, BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(at + 2)) * 2).ToArray();
            if (password)
                for (var i = 0; i < bytes.Length; i++) { var b = bytes[i] ^ 0xA5; bytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
            return Encoding.Unicode.GetString(bytes);
        }
        var user = Field(40);
        if ((m[25] & 0x80) != 0)
        {
            SendMessage(0x04, Concat(Error(18452, 14, "Login failed. Windows authentication is not stood in; use a SQL Server login."), Done(0x0002, 0)));
            return false;
        }
        if (!server.Logins.TryGetValue(user, out var password) || password != Field(44, true))
        {
            SendMessage(0x04, Concat(Error(18456, 14, $"Login failed for user '{user}'."), Done(0x0002, 0)));
            return false;
        }
        var database = Field(68);
        // A database named at login is taken as the current one without checking the Databases
        // list, unlike SQL Server, which fails the login when that database cannot be opened.
        if (database.Length > 0) _database = database;
        var v = Version.Parse(server.Version);
        var ack = new MemoryStream();
        ack.Write([0x01, 0x74, 0x00, 0x00, 0x04]);
        ack.Write(BVarChar("Microsoft SQL Server"));
        ack.Write([(byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build]);
        // The packet size is always reported as 4096, whatever size the client asked for in
        // LOGIN7, unlike SQL Server, which can agree to another size.
        SendMessage(0x04, Concat(
            EnvChange(1, BVarChar(_database), BVarChar("master")),
            EnvChange(7, [(byte)Collation.Length, .. Collation], [0]),
            EnvChange(2, BVarChar("us_english"), BVarChar("")),
            Token(0xAD, ack.ToArray()),
            EnvChange(4, BVarChar("4096"), BVarChar("4096")),
            Done(0, 0)));
        return true;
    }

    private void Batch(string sql)
    {
        // Only a batch that is wholly one USE statement changes the current database; a USE inside
        // a longer batch goes unseen, unlike SQL Server.
        var use = System.Text.RegularExpressions.Regex.Match(sql, @"^\s*use\s+\[?([^\]]+)\]?\s*;?\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (use.Success)
        {
            var name = use.Groups[1].Value;
            if (!server.Databases.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                SendMessage(0x04, Concat(Error(911, 16, $"Database '{name}' does not exist. Make sure that the name is entered correctly."), Done(0x0002, 0)));
                return;
            }
            var old = _database;
            _database = name;
            SendMessage(0x04, Concat(EnvChange(1, BVarChar(name), BVarChar(old)), Done(0, 0)));
            return;
        }
        var answer = server.Answers.FirstOrDefault(a => sql.Contains(a.Match, StringComparison.OrdinalIgnoreCase)
            && (a.Database is null || string.Equals(a.Database, _database, StringComparison.OrdinalIgnoreCase)));
        if (answer?.Error is { } error)
        {
            SendMessage(0x04, Concat(Error(error.Number, 16, error.Message), Done(0x0002, 0)));
            return;
        }
        // A batch that matches no answer still gets an empty result with the columns Item and
        // Detail, unlike SQL Server, whose result depends on what the batch does.
        var columns = answer?.Columns is { Count: > 0 } c ? c : ["Item", "Detail"];
        var reply = new MemoryStream();
        reply.WriteByte(0x81);
        reply.Write(BitConverter.GetBytes((ushort)columns.Count));
        foreach (var column in columns)
        {
            // Every column is described as nullable nvarchar(4000), whatever the query selects,
            // unlike SQL Server, which sends each column's own type, so every value reaches the
            // client as a string.
            reply.Write([0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x40, 0x1F]);
            reply.Write(Collation);
            reply.Write(BVarChar(column));
        }
        var rows = answer?.Rows ?? [];
        foreach (var row in rows)
        {
            reply.WriteByte(0xD1);
            for (var i = 0; i < columns.Count; i++)
            {
                var value = i < row.Count ? row[i] : null;
                if (value is null) { reply.Write([0xFF, 0xFF]); continue; }
                var bytes = Encoding.Unicode.GetBytes(value);
                reply.Write(BitConverter.GetBytes((ushort)bytes.Length));
                reply.Write(bytes);
            }
        }
        reply.Write(Done(0x0010, rows.Count));
        SendMessage(0x04, reply.ToArray());
    }

    private (byte type, byte[] body) ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            _stream.ReadExactly(header);
            var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            _stream.ReadExactly(payload);
            body.Write(payload);
            if ((header[1] & 0x01) != 0) return (header[0], body.ToArray());
        }
    }

    private void SendMessage(byte type, byte[] body)
    {
        const int max = 4096 - 8;
        var at = 0;
        do
        {
            var n = Math.Min(max, body.Length - at);
            var header = new byte[] { type, (byte)(at + n == body.Length ? 1 : 0), 0, 0, 0, 51, ++_packetId, 0 };
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(n + 8));
            _stream.Write(Concat(header, body.AsSpan(at, n).ToArray()));
            at += n;
        } while (at < body.Length);
        _stream.Flush();
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    private static byte[] BVarChar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    private static byte[] Token(byte token, byte[] body) => [token, (byte)body.Length, (byte)(body.Length >> 8), .. body];

    private static byte[] EnvChange(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, [type, .. newValue, .. oldValue]);

    private static byte[] Done(ushort status, long rows) =>
        [0xFD, (byte)status, (byte)(status >> 8), 0xC1, 0x00, .. BitConverter.GetBytes(rows)];

    private static byte[] Error(int number, byte severity, string message)
    {
        var text = Encoding.Unicode.GetBytes(message);
        return Token(0xAA, [.. BitConverter.GetBytes(number), 1, severity, (byte)message.Length, (byte)(message.Length >> 8), .. text,
            .. BVarChar("SQLSTANDIN"), .. BVarChar(""), .. BitConverter.GetBytes(1)]);
    }
}
