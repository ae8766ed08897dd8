// Stand-in for SQL Server for local runs and tests: speaks TDS to Microsoft.Data.SqlClient and runs the statements on SQLite; not a SQL Server.
// This file: one client connection, the TDS 7.4 protocol (MS-TDS) without TLS.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

/// <summary>
/// Serves one client connection: each TDS message is read whole and answered into an in-memory
/// reply, which is then sent as packets of the negotiated size. The login opens a catalog's SQLite
/// file, and batches and sp_executesql calls run through Sql.Run. Any other failure is reported as
/// an error token.
/// </summary>
sealed class TdsSession(TcpClient client, string dataDir)
{
    // Message types, tokens and DONE status bits of MS-TDS.
    const byte SqlBatch = 1, Rpc = 3, Attention = 6, Login7 = 16, PreLogin = 18, Reply = 4;
    const byte ColMetadata = 0x81, Row = 0xD1, Error = 0xAA, EnvChange = 0xE3, LoginAck = 0xAD, ReturnStatus = 0x79;
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort More = 0x01, Failed = 0x02, Count = 0x10, Attn = 0x20;
    const ushort SelectCmd = 0xC1;
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS

    readonly Stream net = new BufferedStream(client.GetStream());
    readonly BinaryWriter w = new(new MemoryStream()); // the reply being built
    SqliteConnection? db;
    int packetSize = 4096;
    int packetStart; // where in the reply the packet being filled starts
    readonly List<int> packetEnds = [];
    MemoryStream reply => (MemoryStream)w.BaseStream;

    public void Run()
    {
        client.NoDelay = true;
        try
        {
            while (ReadMessage() is { } message)
            {
                var (type, data) = message;
                try { Handle(type, data); }
                catch (Exception e) when (e is not IOException)
                {
                    WriteError(e.Message);
                    WriteDone(type == Rpc ? DoneProc : Done, Failed, 0, 0);
                }
                Send();
            }
        }
        catch (IOException) { } // the client went away
        catch (Exception e) { Console.Error.WriteLine($"connection dropped: {e.Message}"); } // e.g. a malformed packet
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    void Handle(byte type, byte[] d)
    {
        switch (type)
        {
            case PreLogin:
                // VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, THREADID, MARS; then their data.
                (byte Token, byte[] Data)[] options = [(0, [16, 0, 0x0F, 0xA0, 0, 0]), (1, [2]), (2, [0]), (3, []), (4, [0])];
                var offset = options.Length * 5 + 1;
                foreach (var (token, data) in options)
                {
                    w.Write(token);
                    w.Write(BinaryPrimitives.ReverseEndianness((ushort)offset));
                    w.Write(BinaryPrimitives.ReverseEndianness((ushort)data.Length));
                    offset += data.Length;
                }
                w.Write((byte)0xFF);
                foreach (var (_, data) in options) w.Write(data);
                break;
            // The login checks no user name or password, unlike SQL Server, and an empty database
            // name means master, which here is just another SQLite file.
            case Login7:
                var requested = BitConverter.ToInt32(d, 8);
                var database = Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, 68), BitConverter.ToUInt16(d, 70) * 2);
                if (database == "") database = "master";
                db?.Dispose();
                db = Sql.Open(dataDir, database);
                WriteEnvChange(1, database, "master");
                w.Write(EnvChange); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
                var name = "Microsoft SQL Server";
                w.Write(LoginAck); w.Write((ushort)(10 + name.Length * 2));
                w.Write((byte)1); w.Write([0x74, 0x00, 0x00, 0x04]); WriteBVarChar(name); w.Write([16, 0, 0x0F, 0xA0]);
                var size = requested == 0 ? 4096 : Math.Clamp(requested, 512, 32767);
                WriteEnvChange(4, size.ToString(), packetSize.ToString());
                WriteDone(Done, 0, 0, 0);
                packetSize = size;
                break;
            case SqlBatch:
                var at = BitConverter.ToInt32(d, 0); // ALL_HEADERS
                Execute(Encoding.Unicode.GetString(d, at, d.Length - at), [], false);
                break;
            case Rpc:
                RunRpc(d);
                break;
            case Attention:
                WriteDone(Done, Attn, 0, 0);
                break;
            default:
                throw new NotSupportedException($"TDS message type {type} is not supported by this stand-in");
        }
    }

    /// <summary>sp_executesql: statement, declarations, then the named parameter values.</summary>
    void RunRpc(byte[] d)
    {
        var p = BitConverter.ToInt32(d, 0); // ALL_HEADERS
        var nameLength = BitConverter.ToUInt16(d, p);
        p += 2;
        string proc;
        if (nameLength == 0xFFFF)
        {
            var id = BitConverter.ToUInt16(d, p);
            proc = id == 10 ? "sp_executesql" : $"procedure id {id}";
            p += 2;
        }
        else
        {
            proc = Encoding.Unicode.GetString(d, p, nameLength * 2);
            p += nameLength * 2;
        }
        p += 2; // option flags
        var values = new List<(string Name, object? Value)>();
        while (p < d.Length && d[p] is not (0x80 or 0xFF)) // a batch flag would start the next RPC: not supported
        {
            var name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
            p += 1 + d[p] * 2 + 1; // name, status flags
            values.Add((name, ReadValue(d, ref p)));
        }
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !proc.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"{proc} is not supported by this stand-in: only sp_executesql");
        if (values.Count == 0 || values[0].Value is not string statement)
            throw new ArgumentException("sp_executesql needs a statement");
        Execute(statement, values.Skip(2).ToList(), true);
    }

    void Execute(string sql, List<(string, object?)> parameters, bool inProc)
    {
        var done = inProc ? DoneInProc : Done;
        foreach (var r in Sql.Run(db ?? throw new InvalidOperationException("not logged in"), sql, parameters))
        {
            if (r.Rows is null)
            {
                WriteDone(done, (ushort)(More | (r.Affected >= 0 ? Count : 0)), 0, Math.Max(r.Affected, 0));
                continue;
            }
            WriteColumns(r.Names!, r.Kinds!);
            foreach (var row in r.Rows) WriteRow(row, r.Kinds!);
            WriteDone(done, More | Count, SelectCmd, r.Rows.Count);
        }
        if (inProc)
        {
            w.Write(ReturnStatus); w.Write(0);
            WriteDone(DoneProc, 0, 0, 0);
        }
        else WriteDone(Done, 0, 0, 0);
    }

    void WriteColumns(string[] names, Kind[] kinds)
    {
        w.Write(ColMetadata);
        w.Write((ushort)names.Length);
        for (var i = 0; i < names.Length; i++)
        {
            w.Write(0); // user type
            w.Write((ushort)1); // flags: nullable
            switch (kinds[i])
            {
                case Kind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case Kind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                case Kind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                case Kind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                case Kind.Binary: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break; // varbinary(max)
                // Text and binary columns are always sent as nvarchar(max) and varbinary(max), so
                // a client sees no declared length, unlike SQL Server, which reports the column's
                // own type and size.
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break; // nvarchar(max)
            }
            WriteBVarChar(names[i].Length > 128 ? names[i][..128] : names[i]);
        }
    }

    void WriteRow(object[] row, Kind[] kinds)
    {
        w.Write(Row);
        for (var i = 0; i < row.Length; i++)
        {
            var v = row[i];
            var kind = kinds[i];
            if (v is DBNull)
            {
                if (kind is Kind.Text or Kind.Binary) w.Write(ulong.MaxValue); // PLP NULL
                else w.Write((byte)0);
                continue;
            }
            switch (kind)
            {
                case Kind.Bit: w.Write((byte)1); w.Write((byte)((long)v != 0 ? 1 : 0)); break;
                case Kind.Int: w.Write((byte)4); w.Write((int)(long)v); break;
                case Kind.BigInt: w.Write((byte)8); w.Write((long)v); break;
                case Kind.Float: w.Write((byte)8); w.Write(Convert.ToDouble(v)); break;
                default:
                    WritePlp(kind == Kind.Binary ? (byte[])v : Encoding.Unicode.GetBytes(Sql.AsText(v)));
                    break;
            }
        }
    }

    /// <summary>A PLP value whose chunks end where a packet ends, as SQL Server sends them: SqlClient can fail reading a chunk that spans packets.</summary>
    void WritePlp(byte[] bytes)
    {
        if (RoomInPacket() < 8 + 4 + 2) EndPacket();
        w.Write((ulong)bytes.Length);
        for (var done = 0; done < bytes.Length;)
        {
            if (RoomInPacket() < 4 + 2) EndPacket();
            var n = Math.Min(bytes.Length - done, RoomInPacket() - 4);
            w.Write(n);
            w.Write(bytes, done, n);
            done += n;
        }
        if (RoomInPacket() < 4) EndPacket();
        w.Write(0); // terminator
    }

    /// <summary>Bytes left in the packet being filled; packets start every packetSize - 8 bytes of reply, or at a forced end.</summary>
    int RoomInPacket()
    {
        w.Flush();
        while (reply.Length - packetStart >= packetSize - 8) packetStart += packetSize - 8;
        return packetSize - 8 - (int)(reply.Length - packetStart);
    }

    void EndPacket()
    {
        w.Flush();
        packetStart = (int)reply.Length;
        packetEnds.Add(packetStart);
    }

    /// <summary>An RPC parameter's TYPE_INFO and value, as a value SQLite can bind.</summary>
    static object? ReadValue(byte[] d, ref int p)
    {
        var type = d[p++];
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D or 0x24 or 0x6F: // INTN, BITN, FLTN, GUID, DATETIMN
            {
                p++; // max length
                int n = d[p++];
                var v = d.AsSpan(p, n);
                p += n;
                if (n == 0) return null;
                return type switch
                {
                    0x68 => v[0] != 0,
                    0x26 => n switch { 1 => (long)v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
                    0x6D => n == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
                    0x24 => new Guid(v).ToString(),
                    _ => n == 4
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v[2..]))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v[4..]) * 10 / 3.0)),
                };
            }
            case 0x6A or 0x6C: // DECIMALN, NUMERICN: max length, precision, scale; value: sign, magnitude
            {
                var scale = d[p + 2];
                p += 3;
                int n = d[p++];
                if (n == 0) return null;
                var m = new byte[16];
                Array.Copy(d, p + 1, m, 0, Math.Min(n - 1, 12));
                var value = new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), d[p] == 0, scale);
                p += n;
                // Decimal and numeric parameters are bound as double and lose digits beyond double
                // precision, where SQL Server keeps the exact value.
                return (double)value;
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // N/VAR/CHAR, VAR/BINARY: max length [collation]; value: length or PLP
            {
                var max = BitConverter.ToUInt16(d, p);
                p += 2;
                if (type is not (0xA5 or 0xAD)) p += 5;
                byte[]? bytes;
                if (max == 0xFFFF) bytes = ReadPlp(d, ref p);
                else
                {
                    var n = BitConverter.ToUInt16(d, p);
                    p += 2;
                    bytes = n == 0xFFFF ? null : d[p..(p += n)];
                }
                return bytes is null ? null : Decode(type, bytes);
            }
            case 0x63 or 0x23 or 0x22: // NTEXT, TEXT, IMAGE: max length [collation]; value: 4-byte length
            {
                p += type == 0x22 ? 4 : 9;
                var n = BitConverter.ToInt32(d, p);
                p += 4;
                return n == -1 ? null : Decode(type, d[p..(p += n)]);
            }
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2} is not supported by this stand-in");
        }
    }

    static object Decode(byte type, byte[] bytes) => type switch
    {
        0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(bytes),
        0xA7 or 0xAF or 0x23 => Encoding.Latin1.GetString(bytes),
        _ => bytes,
    };

    static byte[]? ReadPlp(byte[] d, ref int p)
    {
        var total = BitConverter.ToUInt64(d, p);
        p += 8;
        if (total == ulong.MaxValue) return null;
        var data = new MemoryStream();
        for (int n; (n = BitConverter.ToInt32(d, p)) != 0; p += n)
        {
            p += 4;
            data.Write(d, p, n);
        }
        p += 4;
        return data.ToArray();
    }

    void WriteDone(byte token, ushort status, ushort command, long rows)
    {
        w.Write(token); w.Write(status); w.Write(command); w.Write(rows);
    }

    void WriteError(string message)
    {
        const string server = "SqlServerStandIn";
        if (message.Length > 4000) message = message[..4000];
        w.Write(Error);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        // Every error goes out as number 50000, state 1, class 16, whatever its cause, where SQL
        // Server sends the number and severity of the actual error.
        w.Write(50000); w.Write((byte)1); w.Write((byte)16); // number, state, class
        w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
        WriteBVarChar(server);
        WriteBVarChar(""); // procedure
        w.Write(1); // line
    }

    void WriteEnvChange(byte type, string newValue, string oldValue)
    {
        w.Write(EnvChange);
        w.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
        w.Write(type);
        WriteBVarChar(newValue);
        WriteBVarChar(oldValue);
    }

    void WriteBVarChar(string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    /// <summary>One client message, its packets joined; null once the client has gone. Header status bits but end-of-message (e.g. reset connection) are ignored.</summary>
    (byte Type, byte[] Data)? ReadMessage()
    {
        var header = new byte[8];
        var data = new MemoryStream();
        do
        {
            if (!ReadExactly(header)) return null;
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(body)) return null;
            data.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], data.ToArray());
    }

    bool ReadExactly(byte[] buffer)
    {
        try { net.ReadExactly(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    /// <summary>Sends the reply built so far as tabular-result packets of the agreed size (shorter where EndPacket said so).</summary>
    void Send()
    {
        w.Flush();
        var data = reply.GetBuffer();
        var length = (int)reply.Length;
        byte id = 1;
        var pos = 0;
        do
        {
            var end = Math.Min(pos + packetSize - 8, length);
            foreach (var forced in packetEnds) if (forced > pos) end = Math.Min(end, forced);
            var n = end - pos;
            var last = end == length;
            net.Write([Reply, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, id++, 0]);
            net.Write(data, pos, n);
            pos += n;
        } while (pos < length);
        net.Flush();
        reply.SetLength(0);
        packetStart = 0;
        packetEnds.Clear();
    }
}
