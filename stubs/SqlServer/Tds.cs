// SQL Server stand-in, protocol part: reads and writes the TDS 7.4 packets and tokens that
// System.Data.SqlClient uses (PRELOGIN, LOGIN7, SQL batch, RPC, attention) and hands each
// request to the Runner. Listens on 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 1433;
        string database = "dnn.db";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--database") database = args[i + 1];
        }
        var runner = new Runner(database);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", database " + Path.GetFullPath(database));
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, runner).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>A value sent by the client or written back to it, with its TDS type info.</summary>
public class TdsParam
{
    public string Name = "";
    public bool IsOutput;
    public byte Type;
    public byte[] TypeInfo = new byte[0];
    public object Value;
}

/// <summary>One result set: column names and TDS types, and its rows.</summary>
public class ResultSet
{
    public string[] Names;
    public SqlType[] Types;
    public List<object[]> Rows = new List<object[]>();
}

public enum SqlType { Int, BigInt, Bit, NVarChar, DateTime, Guid, Float }

/// <summary>Collects the tokens of one response.</summary>
public class TdsWriter
{
    readonly MemoryStream _ms = new MemoryStream();
    readonly BinaryWriter _w;
    public TdsWriter() { _w = new BinaryWriter(_ms, Encoding.Unicode); }
    public byte[] ToArray() => _ms.ToArray();

    void BVarChar(string s) { _w.Write((byte)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVarChar(string s) { _w.Write((ushort)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public void LoginAck(string database)
    {
        EnvChange(1, database, "master");
        EnvChange(4, "4096", "4096");
        var env = new MemoryStream();
        env.WriteByte(7); env.WriteByte(5); env.Write(Collation); env.WriteByte(0);
        _w.Write((byte)0xE3); _w.Write((ushort)env.Length); _w.Write(env.ToArray());
        var ack = new TdsWriter();
        ack._w.Write((byte)1); ack._w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.BVarChar("Microsoft SQL Server"); ack._w.Write(new byte[] { 11, 0, 0, 0 });
        byte[] body = ack.ToArray();
        _w.Write((byte)0xAD); _w.Write((ushort)body.Length); _w.Write(body);
        Done(0xFD, 0, 0);
    }

    void EnvChange(byte type, string newValue, string oldValue)
    {
        var env = new TdsWriter();
        env._w.Write(type); env.BVarChar(newValue); env.BVarChar(oldValue);
        byte[] body = env.ToArray();
        _w.Write((byte)0xE3); _w.Write((ushort)body.Length); _w.Write(body);
    }

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(byte token, ushort status, long count, ushort command = 0xC1)
    {
        _w.Write(token); _w.Write(status); _w.Write(command); _w.Write(count);
    }

    public void Error(string message, int number = 50000)
    {
        var err = new TdsWriter();
        err._w.Write(number); err._w.Write((byte)1); err._w.Write((byte)16);
        err.UsVarChar(message); err.BVarChar("SqlServerStandIn"); err.BVarChar(""); err._w.Write(1);
        byte[] body = err.ToArray();
        _w.Write((byte)0xAA); _w.Write((ushort)body.Length); _w.Write(body);
    }

    public void ReturnStatus(int value) { _w.Write((byte)0x79); _w.Write(value); }

    public void ReturnValue(ushort ordinal, TdsParam p)
    {
        _w.Write((byte)0xAC); _w.Write(ordinal); BVarChar(p.Name); _w.Write((byte)1); _w.Write(0); _w.Write((ushort)0);
        _w.Write(p.Type); _w.Write(p.TypeInfo);
        ParamValue(p);
    }

    void ParamValue(TdsParam p)
    {
        object v = p.Value;
        switch (p.Type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                if (v == null) { _w.Write((byte)0); return; }
                byte len = p.TypeInfo[0];
                _w.Write(len);
                if (p.Type == 0x26) { if (len == 8) _w.Write(Convert.ToInt64(v)); else if (len == 4) _w.Write(Convert.ToInt32(v)); else if (len == 2) _w.Write(Convert.ToInt16(v)); else _w.Write(Convert.ToByte(v)); }
                else if (p.Type == 0x68) _w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0));
                else if (p.Type == 0x6D) { if (len == 8) _w.Write(Convert.ToDouble(v)); else _w.Write(Convert.ToSingle(v)); }
                else if (p.Type == 0x6F) DateTimeValue(Convert.ToDateTime(v));
                else _w.Write(v is Guid g ? g.ToByteArray() : Guid.Parse(v.ToString()).ToByteArray());
                return;
            default:
                bool plp = BitConverter.ToUInt16(p.TypeInfo, 0) == 0xFFFF;
                byte[] data = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v));
                if (plp) Plp(data);
                else if (data == null) _w.Write((ushort)0xFFFF);
                else { _w.Write((ushort)data.Length); _w.Write(data); }
                return;
        }
    }

    void Plp(byte[] data)
    {
        if (data == null) { _w.Write(ulong.MaxValue); return; }
        _w.Write((ulong)data.Length);
        if (data.Length > 0) { _w.Write((uint)data.Length); _w.Write(data); }
        _w.Write(0u);
    }

    void DateTimeValue(DateTime d)
    {
        DateTime baseDate = new DateTime(1900, 1, 1);
        _w.Write((int)(d.Date - baseDate).TotalDays);
        _w.Write((uint)Math.Round((d - d.Date).TotalMilliseconds * 0.3));
    }

    public void Results(ResultSet rs)
    {
        _w.Write((byte)0x81); _w.Write((ushort)rs.Names.Length);
        for (int i = 0; i < rs.Names.Length; i++)
        {
            _w.Write(0); _w.Write((ushort)0x0009);
            switch (rs.Types[i])
            {
                case SqlType.Int: _w.Write((byte)0x26); _w.Write((byte)4); break;
                case SqlType.BigInt: _w.Write((byte)0x26); _w.Write((byte)8); break;
                case SqlType.Bit: _w.Write((byte)0x68); _w.Write((byte)1); break;
                case SqlType.DateTime: _w.Write((byte)0x6F); _w.Write((byte)8); break;
                case SqlType.Guid: _w.Write((byte)0x24); _w.Write((byte)16); break;
                case SqlType.Float: _w.Write((byte)0x6D); _w.Write((byte)8); break;
                default: _w.Write((byte)0xE7); _w.Write((ushort)0xFFFF); _w.Write(Collation); break;
            }
            BVarChar(rs.Names[i]);
        }
        foreach (object[] row in rs.Rows)
        {
            _w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object v = row[i];
                switch (rs.Types[i])
                {
                    case SqlType.Int: if (v == null) _w.Write((byte)0); else { _w.Write((byte)4); _w.Write(Convert.ToInt32(v)); } break;
                    case SqlType.BigInt: if (v == null) _w.Write((byte)0); else { _w.Write((byte)8); _w.Write(Convert.ToInt64(v)); } break;
                    case SqlType.Bit: if (v == null) _w.Write((byte)0); else { _w.Write((byte)1); _w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0)); } break;
                    case SqlType.DateTime: if (v == null) _w.Write((byte)0); else { _w.Write((byte)8); DateTimeValue((DateTime)v); } break;
                    case SqlType.Guid: if (v == null) _w.Write((byte)0); else { _w.Write((byte)16); _w.Write(((Guid)v).ToByteArray()); } break;
                    case SqlType.Float: if (v == null) _w.Write((byte)0); else { _w.Write((byte)8); _w.Write(Convert.ToDouble(v)); } break;
                    default: Plp(v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v))); break;
                }
            }
        }
    }
}

/// <summary>One client connection: reads messages and answers them.</summary>
public class TdsSession
{
    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly Runner _runner;

    public TdsSession(TcpClient client, Runner runner)
    {
        _client = client;
        _stream = client.GetStream();
        _runner = runner;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                (byte type, byte[] data) = ReadMessage();
                if (data == null) break;
                var w = new TdsWriter();
                switch (type)
                {
                    case 0x12: Send(0x04, PreloginResponse()); continue;
                    // The LOGIN7 body is never read. Any login is accepted, and the database is
                    // always reported as dnn. SQL Server checks the credentials and switches to
                    // the database the login asks for.
                    case 0x10: w.LoginAck("dnn"); break;
                    case 0x01: _runner.Batch(SqlText(data), w); break;
                    case 0x03: Rpc(data, w); break;
                    case 0x06: w.Done(0xFD, 0x20, 0); break;
                    default: w.Error("Unsupported request type " + type); w.Done(0xFD, 0x02, 0); break;
                }
                Send(0x04, w.ToArray());
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        finally { _client.Close(); }
    }

    (byte, byte[]) ReadMessage()
    {
        var body = new MemoryStream();
        byte type = 0;
        while (true)
        {
            byte[] header = ReadExact(8);
            if (header == null) return (0, null);
            type = header[0];
            int length = (header[2] << 8) | header[3];
            body.Write(ReadExact(length - 8));
            if ((header[1] & 0x01) != 0) return (type, body.ToArray());
        }
    }

    byte[] ReadExact(int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = _stream.Read(buffer, read, count - read);
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }

    void Send(byte type, byte[] data)
    {
        // Packets are always cut at 4096 bytes, which matches the size LoginAck reports. The
        // packet size a client requests in LOGIN7 is ignored, whereas SQL Server uses it.
        const int max = 4096 - 8;
        int offset = 0;
        byte packetId = 1;
        do
        {
            int size = Math.Min(max, data.Length - offset);
            bool last = offset + size >= data.Length;
            byte[] packet = new byte[size + 8];
            packet[0] = type; packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((size + 8) >> 8); packet[3] = (byte)(size + 8);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, size);
            _stream.Write(packet);
            offset += size;
        } while (offset < data.Length);
    }

    static byte[] PreloginResponse()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator
        byte[][] values = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var ms = new MemoryStream();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            ms.WriteByte((byte)i); ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
            ms.WriteByte(0); ms.WriteByte((byte)values[i].Length);
            offset += values[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (byte[] v in values) ms.Write(v);
        return ms.ToArray();
    }

    static int SkipHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

    static string SqlText(byte[] data)
    {
        int start = SkipHeaders(data);
        return Encoding.Unicode.GetString(data, start, data.Length - start);
    }

    void Rpc(byte[] data, TdsWriter w)
    {
        var r = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
        r.BaseStream.Position = SkipHeaders(data);
        ushort nameLength = r.ReadUInt16();
        // A procedure sent by id is recognised only for id 10. Every other id becomes sp_unknown,
        // while SQL Server runs each of its well-known procedure ids.
        string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "sp_unknown") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        // The RPC option flags are read and then ignored.
        r.ReadUInt16();
        var parms = new List<TdsParam>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            byte b = data[r.BaseStream.Position];
            if (b == 0x80 || b == 0xFF) break;
            parms.Add(ReadParam(r));
        }
        _runner.Rpc(proc, parms, w);
    }

    static TdsParam ReadParam(BinaryReader r)
    {
        var p = new TdsParam();
        p.Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        p.IsOutput = (r.ReadByte() & 0x01) != 0;
        p.Type = r.ReadByte();
        long infoStart = r.BaseStream.Position;
        switch (p.Type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                r.ReadByte(); break;
            case 0xE7: case 0xEF:
                r.ReadBytes(7); break;
            default:
                // Only the type codes listed above can be received as parameters. SQL Server
                // accepts every TDS data type here.
                throw new NotSupportedException("Parameter type 0x" + p.Type.ToString("X2") + " is not supported");
        }
        long infoEnd = r.BaseStream.Position;
        r.BaseStream.Position = infoStart;
        p.TypeInfo = r.ReadBytes((int)(infoEnd - infoStart));
        p.Value = ReadValue(r, p);
        return p;
    }

    static object ReadValue(BinaryReader r, TdsParam p)
    {
        switch (p.Type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
            {
                byte len = r.ReadByte();
                if (len == 0) return null;
                byte[] b = r.ReadBytes(len);
                if (p.Type == 0x26) return len == 8 ? BitConverter.ToInt64(b) : len == 4 ? BitConverter.ToInt32(b) : len == 2 ? (int)BitConverter.ToInt16(b) : (int)b[0];
                if (p.Type == 0x68) return b[0] != 0;
                if (p.Type == 0x6D) return len == 8 ? BitConverter.ToDouble(b) : (double)BitConverter.ToSingle(b);
                if (p.Type == 0x24) return new Guid(b);
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3);
            }
            default:
            {
                byte[] b;
                if (BitConverter.ToUInt16(p.TypeInfo, 0) == 0xFFFF)
                {
                    ulong total = r.ReadUInt64();
                    if (total == ulong.MaxValue) return null;
                    var ms = new MemoryStream();
                    for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32()) ms.Write(r.ReadBytes((int)chunk));
                    b = ms.ToArray();
                }
                else
                {
                    ushort len = r.ReadUInt16();
                    if (len == 0xFFFF) return null;
                    b = r.ReadBytes(len);
                }
                return Encoding.Unicode.GetString(b);
            }
        }
    }
}
