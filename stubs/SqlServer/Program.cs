// Stand-in for Microsoft SQL Server: listens on 127.0.0.1:<port> and speaks the part of TDS 7.4 (with MARS/SMP)
// that System.Data.SqlClient uses: pre-login without encryption, login, SQL batches, sp_executesql RPCs,
// result sets, row counts and errors. The data lives in SQLite (see TSql.cs for the T-SQL translation).
// Usage: dotnet run --project stubs/SqlServer -- <port> <database file> [<schema file>]
using System.Net;
using System.Net.Sockets;
using System.Text;

static class Program {
    static int Main(string[] args) {
        if (args.Length < 2) {
            Console.Error.WriteLine("usage: SqlServer <port> <database file> [<schema file>]");
            return 2;
        }
        try {
            Db.Open(args[1], args.Length > 2 ? args[2] : null);
        } catch (Exception ex) {
            Console.Error.WriteLine("SQL Server stand-in: " + ex.Message);
            return 1;
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
        while (true) {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new TdsConnection(client).Run()) { IsBackground = true }.Start();
        }
    }
}

enum ColType { Int, BigInt, Bit, Float, Date, Guid, Str, StrMax, Bin, BinMax }

sealed class TdsConnection {
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    sealed class Session {
        public ushort Id;
        public bool Smp;
        public uint Seq, Window = 4;
        public byte PacketId;
        public readonly MemoryStream Message = new MemoryStream();
    }

    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly Dictionary<ushort, Session> _sessions = new Dictionary<ushort, Session>();
    bool _mars;

    public TdsConnection(TcpClient client) {
        _client = client;
        _client.NoDelay = true;
        _stream = client.GetStream();
    }

    public void Run() {
        var plain = new Session();
        var head = new byte[16];
        try {
            while (ReadFull(head, 0, 1)) {
                if (_mars && head[0] == 0x53) {
                    if (!ReadFull(head, 1, 15))
                        break;
                    byte flags = head[1];
                    ushort sid = BitConverter.ToUInt16(head, 2);
                    byte[] payload = ReadBytes((int)BitConverter.ToUInt32(head, 4) - 16);
                    if ((flags & 0x01) != 0)
                        _sessions[sid] = new Session { Id = sid, Smp = true };
                    else if ((flags & 0x04) != 0)
                        _sessions.Remove(sid);
                    else if ((flags & 0x08) != 0 && _sessions.TryGetValue(sid, out Session s)) {
                        s.Window = BitConverter.ToUInt32(head, 8) + 5;
                        WriteSmp(s, 0x02, null, 0);
                        Packet(s, payload[0], payload[1], payload, 8);
                    }
                } else {
                    if (!ReadFull(head, 1, 7))
                        break;
                    byte[] body = ReadBytes(((head[2] << 8) | head[3]) - 8);
                    Packet(plain, head[0], head[1], body, 0);
                }
            }
        } catch (IOException) {
        } catch (Exception ex) {
            Console.Error.WriteLine("SQL Server stand-in: connection failed: " + ex);
        } finally {
            _client.Close();
        }
    }

    bool ReadFull(byte[] buf, int off, int count) {
        while (count > 0) {
            int n = _stream.Read(buf, off, count);
            if (n <= 0)
                return false;
            off += n;
            count -= n;
        }
        return true;
    }

    byte[] ReadBytes(int count) {
        var buf = new byte[count];
        if (!ReadFull(buf, 0, count))
            throw new IOException("connection closed");
        return buf;
    }

    void Packet(Session s, byte type, byte status, byte[] data, int offset) {
        s.Message.Write(data, offset, data.Length - offset);
        if ((status & 0x01) == 0)
            return;
        byte[] msg = s.Message.ToArray();
        s.Message.SetLength(0);
        var w = new TokenWriter();
        switch (type) {
            case 0x12: PreLogin(msg, w); break;
            case 0x10: Login(msg, w); break;
            case 0x01: Batch(msg, w); break;
            case 0x03: Rpc(msg, w); break;
            case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
            default:
                // Every other request type, such as transaction manager or bulk load requests,
                // gets this error, whereas SQL Server carries them out.
                w.Error(50000, "Request type " + type + " is not supported by the SQL Server stand-in.");
                w.Done(0xFD, 0x02, 0, 0);
                break;
        }
        Send(s, w.ToArray());
    }

    void Send(Session s, byte[] data) {
        int off = 0;
        do {
            int n = Math.Min(PacketSize - 8, data.Length - off);
            var pkt = new byte[n + 8];
            pkt[0] = 0x04;
            pkt[1] = (byte)(off + n >= data.Length ? 1 : 0);
            pkt[2] = (byte)((n + 8) >> 8);
            pkt[3] = (byte)(n + 8);
            pkt[5] = 0x33;
            pkt[6] = ++s.PacketId;
            Buffer.BlockCopy(data, off, pkt, 8, n);
            if (s.Smp)
                WriteSmp(s, 0x08, pkt, s.Seq++);
            else
                _stream.Write(pkt, 0, pkt.Length);
            off += n;
        } while (off < data.Length);
    }

    void WriteSmp(Session s, byte flags, byte[] payload, uint seq) {
        int len = 16 + (payload?.Length ?? 0);
        var buf = new byte[len];
        buf[0] = 0x53;
        buf[1] = flags;
        BitConverter.GetBytes(s.Id).CopyTo(buf, 2);
        BitConverter.GetBytes((uint)len).CopyTo(buf, 4);
        BitConverter.GetBytes(flags == 0x02 ? s.Seq : seq).CopyTo(buf, 8);
        BitConverter.GetBytes(s.Window).CopyTo(buf, 12);
        payload?.CopyTo(buf, 16);
        _stream.Write(buf, 0, len);
    }

    void PreLogin(byte[] msg, TokenWriter w) {
        byte marsRequested = 0;
        for (int p = 0; p < msg.Length && msg[p] != 0xFF; p += 5)
            if (msg[p] == 0x04)
                marsRequested = msg[(msg[p + 1] << 8) | msg[p + 2]];
        _mars = marsRequested == 1;
        byte[][] values = { new byte[] { 12, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { marsRequested } };
        byte[] ids = { 0x00, 0x01, 0x02, 0x04 };
        int dataOff = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++) {
            w.Byte(ids[i]);
            w.BigEndian16(dataOff);
            w.BigEndian16(values[i].Length);
            dataOff += values[i].Length;
        }
        w.Byte(0xFF);
        foreach (byte[] v in values)
            w.Bytes(v);
    }

    /// <summary>
    /// Accepts every login without checking user or password, and echoes the requested database
    /// without checking it exists, where SQL Server would refuse bad credentials or an unknown
    /// database.
    /// </summary>
    void Login(byte[] msg, TokenWriter w) {
        int ib = BitConverter.ToUInt16(msg, 68), cch = BitConverter.ToUInt16(msg, 70);
        string database = cch > 0 ? Encoding.Unicode.GetString(msg, ib, cch * 2) : "master";
        w.EnvChange(1, database, "master");
        w.Byte(0xE3);
        w.UInt16(3 + Collation.Length);
        w.Byte(7);
        w.Byte((byte)Collation.Length);
        w.Bytes(Collation);
        w.Byte(0);
        // Always announces a 4096-byte packet size and ignores the size the client asked for in
        // the login, whereas SQL Server answers with the negotiated size.
        w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        var ack = new TokenWriter();
        ack.Byte(1);
        ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.BVarChar("Microsoft SQL Server");
        ack.Bytes(new byte[] { 12, 0, 0x0F, 0xA0 });
        byte[] a = ack.ToArray();
        w.Byte(0xAD);
        w.UInt16(a.Length);
        w.Bytes(a);
        w.Done(0xFD, 0, 0, 0);
    }

    static int SkipHeaders(byte[] msg) => msg.Length >= 4 ? (int)BitConverter.ToUInt32(msg, 0) : 0;

    void Batch(byte[] msg, TokenWriter w) {
        int p = SkipHeaders(msg);
        Execute(Encoding.Unicode.GetString(msg, p, msg.Length - p), new Dictionary<string, object>(), null, false, w);
    }

    void Rpc(byte[] msg, TokenWriter w) {
        var r = new Reader(msg, SkipHeaders(msg));
        int nameLen = r.U16();
        string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Str(nameLen);
        r.U16();
        var values = new List<(string Name, object Value)>();
        string missing = null;
        try {
            while (r.Pos < msg.Length && msg[r.Pos] != 0x80 && msg[r.Pos] != 0xFF && msg[r.Pos] != 0xFE) {
                string name = r.Str(r.U8());
                byte status = r.U8();
                object value = r.Value();
                if ((status & 0x02) != 0 && missing == null)
                    missing = name;
                values.Add((name, value));
            }
        } catch (Exception ex) {
            w.Error(8016, "The incoming RPC request has a parameter the SQL Server stand-in can't read: " + ex.Message);
            w.Done(0xFE, 0x02, 0, 0);
            return;
        }
        // Only sp_executesql runs; any other procedure name or id is answered with error 2812 even
        // where SQL Server has that procedure.
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || !(values[0].Value is string sql)) {
            w.Error(2812, "Could not find stored procedure '" + proc + "'.");
            w.Done(0xFE, 0x02, 0, 0);
            return;
        }
        var ps = new Dictionary<string, object>();
        for (int i = 2; i < values.Count; i++)
            ps[values[i].Name.ToLowerInvariant()] = values[i].Value;
        if (missing != null)
            missing = "The parameterized query '(" + (values.Count > 1 ? values[1].Value : "") + ")" + sql + "' expects the parameter '" + missing + "', which was not supplied.";
        Execute(sql, ps, missing, true, w);
    }

    void Execute(string sql, Dictionary<string, object> ps, string missing, bool rpc, TokenWriter w) {
        byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
        bool failed = false;
        if (missing != null) {
            w.Error(8178, missing);
            failed = true;
        } else {
            try {
                foreach (Stmt st in TSql.Translate(sql)) {
                    if (st.Error != null)
                        throw new TSqlException(st.ErrorNumber, st.Error);
                    // USE becomes this bare DONE: the database context is not switched and no
                    // ENVCHANGE token is sent, unlike SQL Server.
                    if (st.NoOp) {
                        w.Done(doneToken, 0x01, 0, 0);
                        continue;
                    }
                    if (st.ForEach != null) {
                        var values = new List<object>();
                        Db.Run(st.Sql, ps, (names, decls, rows, affected) => values.AddRange(rows.Select(r => r[0])));
                        foreach (object value in values)
                            Db.Run(string.Format(st.ForEach, TSql.Ident(Convert.ToString(value)!)), ps, (names, decls, rows, affected) => { });
                        w.Done(doneToken, 0x01, 0, 0);
                        continue;
                    }
                    Db.Run(st.Sql, ps, (names, decls, rows, affected) => {
                        if (names == null) {
                            w.Done(doneToken, 0x11, st.Cmd, affected);
                            return;
                        }
                        var types = new ColType[names.Length];
                        for (int i = 0; i < types.Length; i++)
                            types[i] = Db.TypeOf(decls[i], rows, i);
                        w.ColMetadata(names, types, Collation);
                        foreach (object[] row in rows)
                            w.Row(row, types);
                        w.Done(doneToken, 0x11, st.Cmd == 0 ? (byte)0xC1 : st.Cmd, rows.Count);
                    });
                }
            } catch (Exception ex) {
                (int number, string message) = Db.MapError(ex);
                w.Error(number, message);
                failed = true;
            }
        }
        if (rpc) {
            w.Byte(0x79);
            w.Int32(failed ? -6 : 0);
            w.Done(0xFE, (ushort)(failed ? 0x02 : 0), 0, 0);
        } else
            w.Done(0xFD, (ushort)(failed ? 0x02 : 0), 0, 0);
    }

    sealed class Reader {
        readonly byte[] _d;
        public int Pos;
        public Reader(byte[] d, int pos) { _d = d; Pos = pos; }
        public byte U8() => _d[Pos++];
        public int U16() { int v = BitConverter.ToUInt16(_d, Pos); Pos += 2; return v; }
        public string Str(int chars) { string s = Encoding.Unicode.GetString(_d, Pos, chars * 2); Pos += chars * 2; return s; }
        byte[] Take(int n) { var b = new byte[n]; Buffer.BlockCopy(_d, Pos, b, 0, n); Pos += n; return b; }

        byte[] Plp() {
            ulong total = BitConverter.ToUInt64(_d, Pos);
            Pos += 8;
            if (total == ulong.MaxValue)
                return null;
            var ms = new MemoryStream();
            for (int n; (n = (int)BitConverter.ToUInt32(_d, (Pos += 4) - 4)) != 0;)
                ms.Write(Take(n), 0, n);
            return ms.ToArray();
        }

        byte[] VarBytes(bool collation) {
            int max = U16();
            if (collation)
                Pos += 5;
            if (max == 0xFFFF)
                return Plp();
            int len = U16();
            return len == 0xFFFF ? null : Take(len);
        }

        /// <summary>
        /// Reads only int, bit, float, datetime, uniqueidentifier, nvarchar/nchar and
        /// varbinary/binary parameters; any other type, such as decimal, date or varchar, throws
        /// and fails the RPC with 8016, while SQL Server accepts them.
        /// </summary>
        public object Value() {
            byte type = U8();
            switch (type) {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: {
                    U8();
                    int len = U8();
                    if (len == 0)
                        return null;
                    byte[] b = Take(len);
                    switch (type) {
                        case 0x26: return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
                        case 0x68: return b[0] != 0;
                        case 0x6D: return len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                        case 0x24: return new Guid(b);
                        default: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * 10000000.0 / 300));
                    }
                }
                case 0xE7: case 0xEF: { byte[] b = VarBytes(true); return b == null ? null : Encoding.Unicode.GetString(b); }
                case 0xA5: case 0xAD: return VarBytes(false);
                default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }
    }
}

sealed class TokenWriter {
    readonly MemoryStream _ms = new MemoryStream();
    public byte[] ToArray() => _ms.ToArray();
    public void Byte(byte b) => _ms.WriteByte(b);
    public void Bytes(byte[] b) => _ms.Write(b, 0, b.Length);
    public void UInt16(int v) { Byte((byte)v); Byte((byte)(v >> 8)); }
    public void BigEndian16(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }
    public void Int32(int v) => Bytes(BitConverter.GetBytes(v));
    public void UInt32(uint v) => Bytes(BitConverter.GetBytes(v));
    public void Int64(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { UInt16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string newValue, string oldValue) {
        Byte(0xE3);
        UInt16(3 + 2 * (newValue.Length + oldValue.Length));
        Byte(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    public void Done(byte token, ushort status, byte curCmd, long count) {
        Byte(token);
        UInt16(status);
        UInt16(curCmd);
        Int64(count < 0 ? 0 : count);
    }

    public void Error(int number, string message) {
        if (message.Length > 4000)
            message = message.Substring(0, 4000);
        var e = new TokenWriter();
        e.Int32(number);
        e.Byte(1);
        e.Byte(16);
        e.USVarChar(message);
        e.BVarChar("127.0.0.1");
        e.BVarChar("");
        e.Int32(1);
        byte[] b = e.ToArray();
        Byte(0xAA);
        UInt16(b.Length);
        Bytes(b);
    }

    public void ColMetadata(string[] names, ColType[] types, byte[] collation) {
        Byte(0x81);
        UInt16(names.Length);
        for (int i = 0; i < names.Length; i++) {
            UInt32(0);
            // Every column is flagged nullable with user type 0, whatever the SQLite column
            // allows; SQL Server sends each column's real nullability.
            UInt16(0x0001);
            switch (types[i]) {
                case ColType.Int: Byte(0x26); Byte(4); break;
                case ColType.BigInt: Byte(0x26); Byte(8); break;
                case ColType.Bit: Byte(0x68); Byte(1); break;
                case ColType.Float: Byte(0x6D); Byte(8); break;
                case ColType.Date: Byte(0x6F); Byte(8); break;
                case ColType.Guid: Byte(0x24); Byte(16); break;
                case ColType.Str: case ColType.StrMax: Byte(0xE7); UInt16(types[i] == ColType.Str ? 8000 : 0xFFFF); Bytes(collation); break;
                default: Byte(0xA5); UInt16(types[i] == ColType.Bin ? 8000 : 0xFFFF); break;
            }
            BVarChar(names[i]);
        }
    }

    public void Row(object[] row, ColType[] types) {
        Byte(0xD1);
        for (int i = 0; i < row.Length; i++) {
            object v = Db.Convert(row[i], types[i]);
            switch (types[i]) {
                case ColType.Int: case ColType.BigInt: case ColType.Bit: case ColType.Float: case ColType.Date: case ColType.Guid:
                    if (v == null) {
                        Byte(0);
                        break;
                    }
                    byte[] b = v switch {
                        long l when types[i] == ColType.Int => BitConverter.GetBytes((int)l),
                        long l => BitConverter.GetBytes(l),
                        bool x => new[] { (byte)(x ? 1 : 0) },
                        double d => BitConverter.GetBytes(d),
                        Guid g => g.ToByteArray(),
                        DateTime dt => DateBytes(dt),
                        _ => throw new InvalidOperationException()
                    };
                    Byte((byte)b.Length);
                    Bytes(b);
                    break;
                default:
                    byte[] data = v as byte[] ?? (v is string s ? Encoding.Unicode.GetBytes(s) : null);
                    if (types[i] == ColType.Str || types[i] == ColType.Bin)
                        UInt16(data == null ? 0xFFFF : data.Length);
                    else if (data == null)
                        Int64(-1);
                    else {
                        Int64(data.Length);
                        if (data.Length > 0) {
                            Int32(data.Length);
                            Bytes(data);
                        }
                        Int32(0);
                        break;
                    }
                    if (data != null)
                        Bytes(data);
                    break;
            }
        }
    }

    static byte[] DateBytes(DateTime dt) {
        int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
        long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / 10000000);
        if (ticks >= 300L * 86400) {
            days++;
            ticks = 0;
        }
        var b = new byte[8];
        BitConverter.GetBytes(days).CopyTo(b, 0);
        BitConverter.GetBytes((uint)ticks).CopyTo(b, 4);
        return b;
    }
}
