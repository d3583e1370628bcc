// Stand-in for SQL Server used by tests and the example: builds TDS response tokens (LOGINACK, ENVCHANGE,
// COLMETADATA, ROW, DONE, ERROR, ...) in memory and sends them as tabular-result packets.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStub;

public enum ColumnKind { Int, BigInt, Bit, Decimal, DateTime, Text, Binary }

public record Column(string Name, ColumnKind Kind, byte Scale);

public sealed class TdsWriter
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    readonly MemoryStream buffer = new();
    readonly List<long> breaks = [];
    long lastDone = -1;

    public long Mark => buffer.Length;

    public int PacketSize { get; set; } = 4096;

    public bool HasDone => lastDone >= 0;

    public void Truncate(long mark)
    {
        buffer.SetLength(mark);
        breaks.RemoveAll(b => b >= mark);
        lastDone = lastDone >= mark ? -1 : lastDone;
    }

    void Byte(int b) => buffer.WriteByte((byte)b);

    public void Bytes(ReadOnlySpan<byte> b) => buffer.Write(b);

    void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));

    void Int(int v) => Bytes(BitConverter.GetBytes(v));

    void Long(long v) => Bytes(BitConverter.GetBytes(v));

    void BVarChar(string s)
    {
        s = s.Length > 255 ? s[..255] : s;
        Byte(s.Length);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    // Token with a USHORT length after the token byte; the length is patched in by the returned action.
    Action Token(byte token)
    {
        Byte(token);
        long at = buffer.Length;
        UShort(0);
        return () => BinaryPrimitives.WriteUInt16LittleEndian(buffer.GetBuffer().AsSpan((int)at), (ushort)(buffer.Length - at - 2));
    }

    public void LoginAck()
    {
        // The interface, TDS version and server version are fixed here, whereas SQL Server reports
        // the TDS version it negotiated and its own product version.
        var end = Token(0xAD);
        Byte(1);
        Bytes([0x74, 0x00, 0x00, 0x04]);
        BVarChar("Microsoft SQL Server");
        Bytes([16, 0, 0, 0]);
        end();
    }

    public void EnvChange(int type, string newValue, string oldValue) =>
        EnvChange(type, Encoding.Unicode.GetBytes(newValue), Encoding.Unicode.GetBytes(oldValue), 2);

    public void EnvChange(int type, byte[] newValue, byte[] oldValue, int unit = 1)
    {
        var end = Token(0xE3);
        Byte(type);
        Byte(newValue.Length / unit);
        Bytes(newValue);
        Byte(oldValue.Length / unit);
        Bytes(oldValue);
        end();
    }

    public void CollationChange() => EnvChange(7, Collation, []);

    public void Error(int number, string message)
    {
        message = message.Length > 4000 ? message[..4000] : message;
        var end = Token(0xAA);
        Int(number);
        Byte(1);
        Byte(16);
        UShort(message.Length);
        Bytes(Encoding.Unicode.GetBytes(message));
        BVarChar("SqlServerStub");
        BVarChar("");
        Int(1);
        end();
    }

    public void ReturnStatus(int value)
    {
        Byte(0x79);
        Int(value);
    }

    public void WriteDone(byte token, int status, int curCmd, long count)
    {
        Byte(token);
        lastDone = buffer.Length;
        UShort(status | DoneMore);
        UShort(curCmd);
        Long(count);
    }

    public void ColMetadata(IReadOnlyList<Column> columns)
    {
        Byte(0x81);
        UShort(columns.Count);
        foreach (var c in columns)
        {
            Int(0);
            // Every column is declared nullable with user type 0, whereas SQL Server reports each
            // column's actual nullability and type.
            UShort(1); // nullable
            switch (c.Kind)
            {
                case ColumnKind.Bit: Bytes([0x68, 1]); break;
                case ColumnKind.Decimal: Bytes([0x6A, 17, 38, c.Scale]); break;
                case ColumnKind.DateTime: Bytes([0x2A, 7]); break;
                // Text is always described as nvarchar(max) with one fixed collation, and decimals
                // always with precision 38, whereas SQL Server describes each column by its
                // declared type, length and collation.
                case ColumnKind.Text: Bytes([0xE7, 0xFF, 0xFF]); Bytes(Collation); break;
                case ColumnKind.Binary: Bytes([0xA5, 0xFF, 0xFF]); break;
                default: Bytes([0x26, (byte)IntSize(c.Kind)]); break;
            }
            BVarChar(c.Name);
        }
    }

    static int IntSize(ColumnKind kind) => kind == ColumnKind.Int ? 4 : 8;

    public void Row(IReadOnlyList<Column> columns, object?[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            Value(columns[i], values[i]);
        }
    }

    void Value(Column c, object? v)
    {
        if (v == null)
        {
            Bytes(c.Kind is ColumnKind.Text or ColumnKind.Binary ? BitConverter.GetBytes(-1L) : [0]); // PLP or length 0
            return;
        }
        switch (c.Kind)
        {
            case ColumnKind.Bit:
                Byte(1);
                Byte(Convert.ToDouble(v, Inv) != 0 ? 1 : 0);
                break;
            case ColumnKind.Decimal:
                var d = Math.Round(Convert.ToDecimal(v, Inv), c.Scale);
                var bits = decimal.GetBits(d);
                var magnitude = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                magnitude *= BigInteger.Pow(10, c.Scale - d.Scale);
                Byte(17);
                Byte(d < 0 ? 0 : 1);
                var digits = new byte[16];
                magnitude.TryWriteBytes(digits, out _, isUnsigned: true);
                Bytes(digits);
                break;
            case ColumnKind.DateTime:
                var dt = v as DateTime? ?? DateTime.Parse((string)v, Inv);
                Byte(8);
                Bytes(BitConverter.GetBytes(dt.TimeOfDay.Ticks).AsSpan(0, 5));
                Bytes(BitConverter.GetBytes((dt.Date - DateTime.MinValue).Days).AsSpan(0, 3));
                break;
            case ColumnKind.Text:
                Plp(Encoding.Unicode.GetBytes(v as string ?? Convert.ToString(v, Inv)!), 2);
                break;
            case ColumnKind.Binary:
                Plp(v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, Inv)!), 1);
                break;
            default:
                int size = IntSize(c.Kind);
                long n = Convert.ToInt64(v, Inv);
                if (size < 8 && n != (int)n)
                {
                    throw new OverflowException($"Arithmetic overflow converting {n} for column '{c.Name}'.");
                }
                Byte(size);
                Bytes(BitConverter.GetBytes(n).AsSpan(0, size));
                break;
        }
    }

    // Each PLP value starts a packet and each chunk fills one, so that no chunk or length spans two packets.
    void Plp(byte[] data, int unit)
    {
        breaks.Add(buffer.Length);
        Long(data.Length);
        for (int offset = 0, n; offset < data.Length; offset += n)
        {
            n = Math.Min(data.Length - offset, (PacketSize - 8 - (int)(buffer.Length - breaks[^1]) - 4) / unit * unit);
            Int(n);
            Bytes(data.AsSpan(offset, n));
            if (offset + n < data.Length) breaks.Add(buffer.Length);
        }
        Int(0);
    }

    // Sends everything written so far as one message, in one write so that the client reads whole packets;
    // the last DONE token loses its MORE bit.
    public void Send(Stream stream)
    {
        if (buffer.Length == 0)
        {
            return;
        }
        var data = buffer.GetBuffer();
        if (lastDone >= 0)
        {
            data[lastDone] &= unchecked((byte)~DoneMore);
        }
        int length = (int)buffer.Length, offset = 0;
        byte packetId = 1;
        var message = new MemoryStream();
        do
        {
            long next = breaks.FirstOrDefault(b => b > offset, length);
            int n = (int)Math.Min(PacketSize - 8, Math.Min(next, length) - offset);
            bool last = offset + n == length;
            // The SPID and window bytes are left at zero, whereas SQL Server puts the session's
            // SPID in each packet header.
            message.Write([0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0]);
            message.Write(data, offset, n);
            offset += n;
        }
        while (offset < length);
        stream.Write(message.GetBuffer(), 0, (int)message.Length);
        stream.Flush();
        buffer.SetLength(0);
        breaks.Clear();
        lastDone = -1;
    }
}
