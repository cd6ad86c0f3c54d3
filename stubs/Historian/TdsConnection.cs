// Part of the historian stand-in (stubs/Historian): one TDS connection, from PRELOGIN and the TLS handshake
// (carried in PRELOGIN packets) through LOGIN7 to SQL batches, sp_executesql calls and attentions.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Historian;

/// <summary>
/// Serves one client socket as a TDS endpoint. It answers PRELOGIN, runs the TLS handshake wrapped
/// in PRELOGIN packets through TdsHandshakeStream, and checks LOGIN7 credentials with the engine.
/// It then loops, turning SQL batches and sp_executesql calls into engine calls and packing their
/// outcomes into token streams; after the handshake, all reads and writes use the TLS stream.
/// </summary>
internal sealed class TdsConnection
{
    private static readonly IReadOnlyDictionary<string, object> NoParameters = new Dictionary<string, object>();
    private readonly ISqlEngine engine;
    private readonly X509Certificate2 certificate;
    private readonly Socket socket;
    private readonly SqlSession session = new SqlSession();
    private Stream stream;
    private int packetSize = 4096;
    private byte packetId;

    public TdsConnection(ISqlEngine engine, X509Certificate2 certificate, Socket socket)
    {
        this.engine = engine;
        this.certificate = certificate;
        this.socket = socket;
    }

    public void Run()
    {
        var network = new NetworkStream(socket, false);
        stream = network;
        // The PRELOGIN reply sent next is a fixed byte block whatever the client offered, unlike
        // SQL Server, which settles encryption from the client's option and its own settings.
        if (ReadMessage(out _) != 0x12)
        {
            return;
        }
        // VERSION 15.0.2000, ENCRYPTION on, INSTOPT, THREADID (empty), MARS off.
        Send(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
            15, 0, 0x07, 0xD0, 0, 0, 1, 0, 0 });
        var tunnel = new TdsHandshakeStream(network);
        var tls = new SslStream(tunnel, true);
        tls.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = certificate });
        tunnel.Passthrough = true;
        stream = tls;
        if (ReadMessage(out byte[] login) != 0x10 || !Login(login))
        {
            return;
        }
        while (true)
        {
            byte type = ReadMessage(out byte[] data);
            switch (type)
            {
                case 0x01:
                    Send(Answer(false, () => engine.Execute(session, Encoding.Unicode.GetString(data, SkipHeaders(data),
                        data.Length - SkipHeaders(data)), NoParameters)));
                    break;
                case 0x03:
                    Send(Answer(true, () => Rpc(data)));
                    break;
                case 0x06:
                    var attention = new TdsWriter();
                    attention.Done(0xFD, 0x20, 0, 0);
                    Send(attention.ToArray());
                    break;
                // Message types other than batch, RPC and attention get an error reply here,
                // whereas SQL Server also accepts bulk load and transaction manager requests.
                default:
                    Send(Answer(false, () => throw new NotSupportedException($"TDS message type 0x{type:X2} is not supported.")));
                    break;
            }
        }
    }

    private bool Login(byte[] d)
    {
        string Field(int at) => Encoding.Unicode.GetString(d, U16(d, at), U16(d, at + 2) * 2);
        string user = Field(40);
        var password = new byte[U16(d, 46) * 2];
        for (int i = 0; i < password.Length; i++)
        {
            int b = d[U16(d, 44) + i] ^ 0xA5;
            password[i] = (byte)((b << 4) | (b >> 4));
        }
        var w = new TdsWriter();
        if (!engine.CheckLogin(user, Encoding.Unicode.GetString(password)))
        {
            w.Error(18456, 14, $"Login failed for user '{user}'.");
            w.Done(0xFD, 0x02, 0, 0);
            Send(w.ToArray());
            return false;
        }
        int requested = BitConverter.ToInt32(d, 8);
        int size = requested >= 512 && requested <= 32767 ? requested : 4096;
        session.Login = user;
        if (Field(68).Length > 0)
        {
            session.Database = Field(68);
        }
        w.EnvChange(1, session.Database, "master");
        w.Collation();
        w.EnvChange(2, session.Language, "");
        w.LoginAck();
        w.EnvChange(4, size.ToString(), "4096");
        w.Done(0xFD, 0, 0, 0);
        Send(w.ToArray());
        packetSize = size;
        return true;
    }

    private SqlOutcome Rpc(byte[] d)
    {
        int p = SkipHeaders(d);
        int nameLength = U16(d, p);
        string proc = nameLength == 0xFFFF ? (U16(d, p + 2) == 10 ? "sp_executesql" : "#" + U16(d, p + 2))
            : Encoding.Unicode.GetString(d, p + 2, nameLength * 2);
        p += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        // Only sp_executesql runs here. Any other procedure gets error 2812, and the parameter
        // declaration string is skipped unchecked, unlike SQL Server.
        if (!string.Equals(proc, "sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            throw new SqlErrorException(2812, $"Could not find stored procedure '{proc}'.");
        }
        var reader = new TdsReader(d, p);
        var values = new List<KeyValuePair<string, object>>();
        while (reader.More)
        {
            values.Add(reader.Parameter());
        }
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i < values.Count; i++)
        {
            parameters[values[i].Key] = values[i].Value;
        }
        return engine.Execute(session, (string)values[0].Value, parameters);
    }

    private static byte[] Answer(bool rpc, Func<SqlOutcome> run)
    {
        var w = new TdsWriter();
        try
        {
            SqlOutcome outcome = run();
            for (int i = 0; i < outcome.Items.Count; i++)
            {
                int more = rpc || i < outcome.Items.Count - 1 ? 0x01 : 0;
                if (outcome.Items[i] is SqlResultSet rows)
                {
                    w.ResultSet(rows);
                    w.Done(rpc ? 0xFF : 0xFD, more | 0x10, 0xC1, rows.Rows.Count);
                }
                else if (outcome.Items[i] is SqlRowCount count)
                {
                    w.Done(rpc ? 0xFF : 0xFD, more | 0x10, 0xC5, count.Count);
                }
            }
            if (rpc)
            {
                w.ReturnStatus();
                w.Done(0xFE, 0, 0xE0, 0);
            }
            else if (outcome.Items.Count == 0)
            {
                w.Done(0xFD, 0, 0, 0);
            }
        }
        catch (Exception e)
        {
            var error = e as SqlErrorException;
            w = new TdsWriter();
            w.Error(error?.Number ?? 50000, error?.Severity ?? 16, e.Message);
            w.Done(rpc ? 0xFE : 0xFD, 0x02, 0, 0);
        }
        return w.ToArray();
    }

    private byte ReadMessage(out byte[] data)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(part);
            body.Write(part);
        }
        while ((header[1] & 0x01) == 0);
        data = body.ToArray();
        return header[0];
    }

    private void Send(byte[] payload)
    {
        var message = new MemoryStream();
        int at = 0;
        do
        {
            int n = Math.Min(packetSize - 8, payload.Length - at);
            bool last = at + n >= payload.Length;
            message.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, ++packetId, 0 });
            message.Write(payload, at, n);
            at += n;
        }
        while (at < payload.Length);
        stream.Write(message.GetBuffer(), 0, (int)message.Length);
        stream.Flush();
    }

    private static int SkipHeaders(byte[] d) => BitConverter.ToInt32(d, 0);

    private static int U16(byte[] d, int at) => d[at] | d[at + 1] << 8;
}

/// <summary>Carries the TLS handshake inside PRELOGIN packets, then passes TLS records through untouched.</summary>
internal sealed class TdsHandshakeStream : Stream
{
    private readonly Stream inner;
    private int left;

    public TdsHandshakeStream(Stream inner) { this.inner = inner; }

    public bool Passthrough { get; set; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (Passthrough)
        {
            return inner.Read(buffer, offset, count);
        }
        var header = new byte[8];
        while (left == 0)
        {
            inner.ReadExactly(header);
            left = (header[2] << 8 | header[3]) - 8;
        }
        int n = inner.Read(buffer, offset, Math.Min(count, left));
        left -= n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (Passthrough)
        {
            inner.Write(buffer, offset, count);
            return;
        }
        for (int at = 0; at < count; at += 4088)
        {
            int n = Math.Min(4088, count - at);
            inner.Write(new byte[] { 0x12, 0x01, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 0, 0 });
            inner.Write(buffer, offset + at, n);
        }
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
