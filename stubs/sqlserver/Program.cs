// Stand-in for SQL Server, not SQL Server: a TDS 7.4 listener on 127.0.0.1 that speaks what
// System.Data.SqlClient (Mono 6.8, managed) sends - PRELOGIN, LOGIN7, SQL batches, RPC sp_executesql,
// transaction-manager requests - and hands every statement to SQLite (Database.cs).
// Usage: dotnet SqlServerStub.dll <port> <data folder>
using System.Net;
using System.Net.Sockets;
using System.Text;

static class Program
{
    static void Main(string[] args)
    {
        var db = new Database(args[1], AppContext.BaseDirectory);
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0] + ", data in " + args[1]);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, db).Run()) { IsBackground = true }.Start();
        }
    }
}

class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static long transactionIds;
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly Database db;
    byte[] msg;
    int pos;
    long transaction;

    public Session(TcpClient client, Database db)
    {
        this.client = client;
        this.db = db;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            for (int type; (type = ReadMessage()) >= 0;)
            {
                switch (type)
                {
                    case 0x12: Send(Prelogin()); break;
                    case 0x10: Send(Login()); break;
                    case 0x01: Send(Batch()); break;
                    case 0x03: Send(Rpc()); break;
                    case 0x0E: Send(TransactionRequest()); break;
                    // The attention is acknowledged with a DONE carrying the attention flag, and
                    // nothing is cancelled: SQL Server would stop the running batch, but here each
                    // request has already finished before the next message is read.
                    case 0x06: Send(Done(new MemoryStream(), 0xFD, 0x20, 0, 0)); break;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException)
        {
        }
        finally
        {
            client.Close();
        }
    }

    // ---- packets ----
    int ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header))
            {
                return -1;
            }
            var data = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(data))
            {
                return -1;
            }
            body.Write(data);
            if ((header[1] & 0x01) != 0)
            {
                msg = body.ToArray();
                pos = 0;
                return header[0];
            }
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
            {
                return false;
            }
        }
        return true;
    }

    void Send(MemoryStream tokens)
    {
        var data = tokens.ToArray();
        byte packetId = 1;
        int off = 0;
        do
        {
            int n = Math.Min(4088, data.Length - off);
            var packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(off + n >= data.Length ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = packetId++;
            Array.Copy(data, off, packet, 8, n);
            stream.Write(packet);
            off += n;
        }
        while (off < data.Length);
    }

    // ---- reading requests ----
    byte U8() => msg[pos++];
    ushort U16() { pos += 2; return BitConverter.ToUInt16(msg, pos - 2); }
    int I32() { pos += 4; return BitConverter.ToInt32(msg, pos - 4); }
    byte[] Bytes(int n) { pos += n; return msg[(pos - n)..pos]; }
    string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    void SkipAllHeaders() => pos = BitConverter.ToInt32(msg, 0);

    byte[] Plp()
    {
        long total = BitConverter.ToInt64(msg, pos);
        pos += 8;
        if (total == -1)
        {
            return null;
        }
        var data = new MemoryStream();
        for (int n; (n = I32()) != 0;)
        {
            data.Write(Bytes(n));
        }
        return data.ToArray();
    }

    static DateTime FromTds(int days, uint ticks)
    {
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3));
    }

    // Parameter types that CaldaLin's SqlParameters take: int, smallint, float, datetime, nvarchar, varbinary, NULL.
    object ReadValue()
    {
        byte type = U8();
        switch (type)
        {
            case 0x26: // INTN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMN
                {
                    U8();
                    int len = U8();
                    if (len == 0) return null;
                    var b = Bytes(len);
                    if (type == 0x6D) return BitConverter.ToDouble(b);
                    if (type == 0x6F) return FromTds(BitConverter.ToInt32(b), BitConverter.ToUInt32(b, 4));
                    return len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
                }
            case 0xE7: // NVARCHAR
            case 0xA5: // BIGVARBINARY
                {
                    int max = U16();
                    if (type == 0xE7) Bytes(5);
                    byte[] b;
                    if (max == 0xFFFF)
                    {
                        b = Plp();
                    }
                    else
                    {
                        int len = U16();
                        b = len == 0xFFFF ? null : Bytes(len);
                    }
                    return (b == null || type == 0xA5) ? b : Encoding.Unicode.GetString(b);
                }
            default:
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    // ---- requests ----
    MemoryStream Prelogin()
    {
        var t = new MemoryStream();
        // options: VERSION, ENCRYPTION (not supported), INSTOPT, MARS; then terminator and data
        byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] ids = { 0, 1, 2, 4 };
        int offset = ids.Length * 5 + 1;
        for (int i = 0; i < ids.Length; i++)
        {
            t.Write(new byte[] { ids[i], (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length });
            offset += data[i].Length;
        }
        t.WriteByte(0xFF);
        foreach (var d in data)
        {
            t.Write(d);
        }
        return t;
    }

    MemoryStream Login()
    {
        // Only the database name is read from the LOGIN7 offset table. User name and password are
        // never checked, so every login succeeds, whereas SQL Server authenticates it.
        pos = 68;
        int off = U16(), len = U16();
        pos = off;
        var database = len == 0 ? "master" : Unicode(len);
        db.Use(database);
        var t = new MemoryStream();
        EnvChange(t, 1, BVarChar(database), BVarChar("master"));
        EnvChange(t, 7, BVarByte(Collation), BVarByte(new byte[0]));
        var ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.Write(BVarChar("SQLite stand-in"));
        ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        Token(t, 0xAD, ack.ToArray());
        return Done(t, 0xFD, 0, 0, 0);
    }

    MemoryStream Batch()
    {
        SkipAllHeaders();
        return Execute(Encoding.Unicode.GetString(msg, pos, msg.Length - pos), new Dictionary<string, object>(), false);
    }

    MemoryStream Rpc()
    {
        SkipAllHeaders();
        int nameLen = U16();
        // Only sp_executesql is served, whether it is sent by name or by procedure ID 10. Any
        // other procedure gets an error where SQL Server would run it.
        string proc = nameLen == 0xFFFF ? (U16() == 10 ? "sp_executesql" : "?") : Unicode(nameLen);
        U16();
        var values = new List<KeyValuePair<string, object>>();
        while (pos < msg.Length)
        {
            var name = Unicode(U8());
            U8();
            values.Add(new KeyValuePair<string, object>(name, ReadValue()));
        }
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            return Error(new MemoryStream(), "procedure " + proc + " is not served by this stand-in", true);
        }
        // The first value is taken as the statement text and the second, the parameter declaration
        // list, is skipped. Declared parameter types are therefore ignored, and each value keeps
        // the type it arrived with.
        var parameters = values.Skip(2).ToDictionary(kv => kv.Key, kv => kv.Value);
        return Execute((string)values[0].Value, parameters, true);
    }

    MemoryStream TransactionRequest()
    {
        SkipAllHeaders();
        int request = U16();
        var t = new MemoryStream();
        try
        {
            // Only begin (5), commit (7) and rollback (8) are acted on. Any other
            // transaction-manager request gets a plain DONE and changes nothing.
            if (request == 5)
            {
                db.Transaction("BEGIN");
                transaction = Interlocked.Increment(ref transactionIds);
                EnvChange(t, 8, BVarByte(BitConverter.GetBytes(transaction)), BVarByte(new byte[0]));
            }
            else if (request == 7 || request == 8)
            {
                db.Transaction(request == 7 ? "COMMIT" : "ROLLBACK");
                EnvChange(t, (byte)(request == 7 ? 9 : 10), BVarByte(new byte[0]), BVarByte(BitConverter.GetBytes(transaction)));
                transaction = 0;
            }
        }
        catch (Exception e)
        {
            return Error(t, e.Message, false);
        }
        return Done(t, 0xFD, 0, 0, 0);
    }

    MemoryStream Execute(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        var t = new MemoryStream();
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            foreach (var r in db.Exec(sql, parameters))
            {
                if (r.Names == null)
                {
                    Done(t, done, 0x11, 0, r.Count);
                    continue;
                }
                WriteResult(t, r);
                Done(t, done, 0x11, 0xC1, r.Rows.Count);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("stand-in: " + e.Message + "\n  " + sql);
            return Error(t, e.Message, rpc);
        }
        if (rpc)
        {
            t.WriteByte(0x79);
            t.Write(BitConverter.GetBytes(0));
            return Done(t, 0xFE, 0, 0, 0);
        }
        return Done(t, 0xFD, 0, 0, 0);
    }

    // ---- writing responses ----
    static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
    static byte[] BVarByte(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();

    static void Token(MemoryStream t, byte token, byte[] body)
    {
        t.WriteByte(token);
        t.Write(BitConverter.GetBytes((ushort)body.Length));
        t.Write(body);
    }

    static void EnvChange(MemoryStream t, byte type, byte[] newValue, byte[] oldValue)
    {
        Token(t, 0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());
    }

    static MemoryStream Done(MemoryStream t, byte token, ushort status, ushort command, long count)
    {
        t.WriteByte(token);
        t.Write(BitConverter.GetBytes((ushort)(count < 0 ? status & ~0x10 : status)));
        t.Write(BitConverter.GetBytes(command));
        t.Write(BitConverter.GetBytes(Math.Max(count, 0)));
        return t;
    }

    static MemoryStream Error(MemoryStream t, string message, bool rpc)
    {
        var e = new MemoryStream();
        e.Write(BitConverter.GetBytes(50000));
        e.WriteByte(1);
        e.WriteByte(16);
        e.Write(BitConverter.GetBytes((ushort)message.Length));
        e.Write(Encoding.Unicode.GetBytes(message));
        e.Write(BVarChar("stand-in"));
        e.Write(BVarChar(""));
        e.Write(BitConverter.GetBytes(1));
        Token(t, 0xAA, e.ToArray());
        return Done(t, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
    }

    static void WriteResult(MemoryStream t, Result r)
    {
        t.WriteByte(0x81);
        t.Write(BitConverter.GetBytes((ushort)r.Names.Length));
        for (int i = 0; i < r.Names.Length; i++)
        {
            t.Write(BitConverter.GetBytes(0));
            t.Write(BitConverter.GetBytes((ushort)0x0001));
            switch (r.Types[i])
            {
                case ColType.Int: t.Write(new byte[] { 0x26, 4 }); break;
                case ColType.SmallInt: t.Write(new byte[] { 0x26, 2 }); break;
                case ColType.BigInt: t.Write(new byte[] { 0x26, 8 }); break;
                case ColType.Float: t.Write(new byte[] { 0x6D, 8 }); break;
                case ColType.DateTime: t.Write(new byte[] { 0x6F, 8 }); break;
                case ColType.VarBinary: t.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
                // Every text column is described as nvarchar(max) with the fixed collation, and
                // every binary column as varbinary(max), whatever length the table declares. SQL
                // Server reports the declared length.
                default: t.Write(new byte[] { 0xE7, 0xFF, 0xFF }); t.Write(Collation); break;
            }
            t.Write(BVarChar(r.Names[i]));
        }
        foreach (var row in r.Rows)
        {
            t.WriteByte(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                WriteValue(t, r.Types[i], Database.ToColumnValue(row[i], r.Types[i]));
            }
        }
    }

    static void WriteValue(MemoryStream t, ColType type, object v)
    {
        if (type == ColType.NVarChar || type == ColType.VarBinary)
        {
            if (v == null)
            {
                t.Write(BitConverter.GetBytes(-1L));
                return;
            }
            var b = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
            t.Write(BitConverter.GetBytes((long)b.Length));
            if (b.Length > 0)
            {
                t.Write(BitConverter.GetBytes(b.Length));
                t.Write(b);
            }
            t.Write(BitConverter.GetBytes(0));
            return;
        }
        if (v == null)
        {
            t.WriteByte(0);
            return;
        }
        switch (v)
        {
            case int i: t.WriteByte(4); t.Write(BitConverter.GetBytes(i)); break;
            case short s: t.WriteByte(2); t.Write(BitConverter.GetBytes(s)); break;
            case long l: t.WriteByte(8); t.Write(BitConverter.GetBytes(l)); break;
            case double d: t.WriteByte(8); t.Write(BitConverter.GetBytes(d)); break;
            case DateTime d:
                t.WriteByte(8);
                t.Write(BitConverter.GetBytes((d.Date - new DateTime(1900, 1, 1)).Days));
                t.Write(BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                break;
        }
    }
}
