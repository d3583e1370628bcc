// Stand-in for SQL Server used by tests and the example: one TDS connection (PRELOGIN, LOGIN7, SQL batch,
// sp_executesql RPC, transaction manager requests) served by its own SQLite connection.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStub;

public sealed class TdsSession(TcpClient client, string folder)
{
    record Parameter(string Name, byte Status, object? Value);

    static long transactionCounter;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Error numbers are picked from fragments of the SQLite message. Any other failure is reported
    /// as 50000 rather than the number SQL Server would give.
    /// </summary>
    static readonly (string Fragment, int Number)[] ErrorNumbers =
    [
        ("syntax error", 102), ("no such table", 208), ("no such column", 207), ("UNIQUE constraint", 2627),
        ("NOT NULL constraint", 515), ("FOREIGN KEY constraint", 547), ("Must add values", 137),
        ("no transaction is active", 3902),
    ];

    readonly NetworkStream stream = client.GetStream();
    readonly TdsWriter w = new();
    SqliteConnection? db;
    byte[]? transaction;

    public void Run()
    {
        try
        {
            while (ReadMessage() is (var type, var status, var data))
            {
                try
                {
                    // Only an open transaction is rolled back. SQL Server's reset also clears the
                    // rest of the session state, such as temporary tables and SET options.
                    if ((status & 0x08) != 0 && transaction != null) // RESETCONNECTION of a pooled connection
                    {
                        Transaction("ROLLBACK");
                        w.Truncate(0);
                    }
                    Dispatch(type, data);
                }
                catch (Exception e) when (e is not IOException)
                {
                    w.Truncate(0);
                    w.Error(50000, e.Message);
                    w.WriteDone(TdsWriter.Done, TdsWriter.DoneError, 0, 0);
                }
                w.Send(stream);
            }
        }
        catch (Exception e) when (e is not IOException)
        {
            Console.Error.WriteLine($"SqlServerStub: connection dropped: {e}");
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    (byte Type, byte Status, byte[] Data)? ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        for (bool first = true; first || (header[1] & 0x01) == 0; first = false)
        {
            if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8)
            {
                return null;
            }
            (type, status) = first ? (header[0], header[1]) : (type, status);
            var chunk = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(chunk);
            body.Write(chunk);
        }
        return (type, status, body.ToArray());
    }

    void Dispatch(byte type, byte[] data)
    {
        switch (type)
        {
            case 0x12: // PRELOGIN: VERSION 16.0, ENCRYPTION = NOT_SUP, INSTOPT = 0, MARS = 0
                w.Bytes([0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                    16, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00]);
                break;
            case 0x10:
                Login(data);
                break;
            case 0x01: // SQL batch: ALL_HEADERS, then the text
                int start = BinaryPrimitives.ReadInt32LittleEndian(data);
                RunSql(Encoding.Unicode.GetString(data, start, data.Length - start), [], TdsWriter.Done);
                if (!w.HasDone)
                {
                    w.WriteDone(TdsWriter.Done, 0, 0, 0);
                }
                break;
            case 0x03:
                Rpc(new Reader(data, BinaryPrimitives.ReadInt32LittleEndian(data)));
                break;
            case 0x0E:
                TransactionRequest(new Reader(data, BinaryPrimitives.ReadInt32LittleEndian(data)));
                break;
            case 0x06: // attention: everything is already answered
                w.WriteDone(TdsWriter.Done, TdsWriter.DoneAttention, 0, 0);
                break;
            default:
                throw new NotSupportedException($"TDS message type 0x{type:X2} is not supported.");
        }
    }

    /// <summary>
    /// The user name and password in LOGIN7 are never read, so any login succeeds, whereas SQL
    /// Server authenticates it.
    /// </summary>
    void Login(byte[] data)
    {
        int packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8)), 512, 32767);
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(68));
        int length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(70));
        string database = Encoding.Unicode.GetString(data, offset, length * 2);
        database = database.Length == 0 ? "master" : database;
        string file = Path.Combine(folder, string.Concat(database.Split(Path.GetInvalidFileNameChars())) + ".db");
        // SQLite creates the file when it does not exist, so any database name opens, whereas SQL
        // Server refuses a login to a database it does not have.
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        db.Open();
        Exec("PRAGMA busy_timeout = 10000; PRAGMA journal_mode = WAL; PRAGMA foreign_keys = ON;");
        w.EnvChange(1, database, "master");
        w.CollationChange();
        w.LoginAck();
        w.EnvChange(4, packetSize.ToString(Inv), "4096");
        w.WriteDone(TdsWriter.Done, 0, 0, 0);
        w.Send(stream);
        w.PacketSize = packetSize;
    }

    void Exec(string sql)
    {
        using var command = db!.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    void Transaction(string verb)
    {
        if (verb == "BEGIN")
        {
            Exec("BEGIN");
            transaction = BitConverter.GetBytes(Interlocked.Increment(ref transactionCounter));
            w.EnvChange(8, transaction, []);
        }
        else
        {
            Exec(verb);
            w.EnvChange(verb == "COMMIT" ? 9 : 10, [], transaction ?? new byte[8]);
            transaction = null;
        }
    }

    void TransactionRequest(Reader r)
    {
        int request = r.UShort();
        if (request == 5)
        {
            Transaction("BEGIN");
        }
        else if (request is 7 or 8)
        {
            r.Span(r.Byte() * 2); // transaction name
            bool beginAnother = !r.AtEnd && (r.Byte() & 0x01) != 0;
            Transaction(request == 7 ? "COMMIT" : "ROLLBACK");
            if (beginAnother)
            {
                Transaction("BEGIN");
            }
        }
        else
        {
            throw new NotSupportedException($"Transaction manager request {request} is not supported.");
        }
        w.WriteDone(TdsWriter.Done, 0, 0, 0);
    }

    void Rpc(Reader r)
    {
        int nameLength = r.UShort();
        string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
        r.UShort(); // option flags
        var parameters = new List<Parameter>();
        while (!r.AtEnd && r.Peek() is not (0x80 or 0xFF)) // only the first RPC of a batch is run
        {
            parameters.Add(new Parameter(r.Chars(r.Byte()), r.Byte(), r.Value()));
        }
        var missing = parameters.Skip(2).FirstOrDefault(p => (p.Status & 0x02) != 0);
        bool ok = false;
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.FirstOrDefault()?.Value is not string sql)
        {
            w.Error(2812, $"Could not find stored procedure '{proc}'.");
        }
        else if (missing != null)
        {
            w.Error(8178, $"The parameterized query '({parameters[1].Value}){sql}' expects the parameter '{missing.Name}', which was not supplied.");
        }
        else
        {
            ok = RunSql(sql, parameters.Skip(2).ToDictionary(p => p.Name.ToLowerInvariant(), p => p.Value), TdsWriter.DoneInProc);
        }
        // The return status is always 0 and no RETURNVALUE tokens follow, so output parameters of
        // sp_executesql are never sent back, unlike SQL Server.
        w.ReturnStatus(0);
        w.WriteDone(TdsWriter.DoneProc, ok ? 0 : TdsWriter.DoneError, 0, 0);
    }

    bool RunSql(string sql, Dictionary<string, object?> parameters, byte doneToken) =>
        SqlRewriter.Split(sql).All(statement => RunStatement(statement, parameters, doneToken));

    bool RunStatement(Statement st, Dictionary<string, object?> parameters, byte doneToken)
    {
        long mark = w.Mark;
        try
        {
            // A nested BEGIN TRAN fails here because SQLite refuses a BEGIN inside a transaction,
            // while SQL Server counts nesting levels. A transaction name after TRAN, COMMIT or
            // ROLLBACK is ignored.
            if ((st.Verb == "BEGIN" && st.Next is "" or "TRAN" or "TRANSACTION") || st.Verb is "COMMIT" or "ROLLBACK")
            {
                Transaction(st.Verb);
                w.WriteDone(doneToken, 0, 0, 0);
                return true;
            }
            using var command = db!.CreateCommand();
            command.CommandText = st.Sql;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            using var reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                int cmd = st.Verb switch { "INSERT" => 0xC3, "UPDATE" => 0xC5, "DELETE" => 0xC4, _ => 0 };
                w.WriteDone(doneToken, cmd == 0 ? 0 : TdsWriter.DoneCount, cmd, Math.Max(reader.RecordsAffected, 0));
                return true;
            }
            var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }
            var columns = Enumerable.Range(0, reader.FieldCount)
                .Select(i => ColumnFor(reader.GetName(i), declared[i], rows.Select(row => row[i]))).ToList();
            w.ColMetadata(columns);
            rows.ForEach(row => w.Row(columns, row));
            w.WriteDone(doneToken, TdsWriter.DoneCount, 0xC1, rows.Count);
            return true;
        }
        catch (Exception e) when (e is not IOException)
        {
            w.Truncate(mark);
            w.Error(ErrorNumbers.Where(x => e.Message.Contains(x.Fragment)).Select(x => x.Number).FirstOrDefault(50000), e.Message);
            w.WriteDone(doneToken, TdsWriter.DoneError, 0, 0);
            return false;
        }
    }

    // The SQL Server type of a result column: from the declared SQLite column type, else from the values.
    static Column ColumnFor(string name, string declared, IEnumerable<object?> values)
    {
        var present = values.Where(v => v != null).ToList();
        bool fitsInt = present.All(v => v is not long n || n == (int)n);
        string type = declared.Split('(', ' ')[0].ToUpperInvariant();
        var kind = type switch
        {
            "BIGINT" => ColumnKind.BigInt,
            "INT" or "MEDIUMINT" => fitsInt ? ColumnKind.Int : ColumnKind.BigInt,
            "SMALLINT" or "TINYINT" => ColumnKind.Int,
            "BIT" or "BOOLEAN" => ColumnKind.Bit,
            "DECIMAL" or "NUMERIC" or "MONEY" or "SMALLMONEY" => ColumnKind.Decimal,
            "DATETIME" or "DATETIME2" or "DATE" or "SMALLDATETIME" => ColumnKind.DateTime,
            "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "NTEXT" => ColumnKind.Text,
            "VARBINARY" or "BINARY" or "IMAGE" => ColumnKind.Binary,
            _ => present.FirstOrDefault() switch // INTEGER, REAL, TEXT, BLOB and expressions
            {
                long => fitsInt ? ColumnKind.Int : ColumnKind.BigInt,
                string => ColumnKind.Text,
                byte[] => ColumnKind.Binary,
                _ => type == "TEXT" ? ColumnKind.Text : ColumnKind.Int,
            },
        };
        int scale = kind == ColumnKind.Decimal ? present.Select(v => (int)Convert.ToDecimal(v, Inv).Scale).DefaultIfEmpty(0).Max() : 0;
        return new Column(name, kind, (byte)scale);
    }

    // Reads RPC request data: names, TYPE_INFO and values of parameters (MS-TDS 2.2.6.6).
    sealed class Reader(byte[] data, int position)
    {
        int pos = position;

        public bool AtEnd => pos >= data.Length;

        public byte Peek() => data[pos];

        public byte Byte() => data[pos++];

        public ReadOnlySpan<byte> Span(int n)
        {
            pos += n;
            return data.AsSpan(pos - n, n);
        }

        public ushort UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Span(2));

        public string Chars(int n) => Encoding.Unicode.GetString(Span(n * 2));

        public object? Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26 or 0x68 or 0x6F: // INTN, BITN, DATETIMN
                    Byte();
                    return Fixed(type, Span(Byte()));
                case 0x6A or 0x6C: // DECIMALN, NUMERICN
                    Span(2);
                    byte scale = Byte();
                    var d = Span(Byte());
                    Span<byte> m = stackalloc byte[16];
                    d[Math.Min(1, d.Length)..].CopyTo(m);
                    // Decimal and numeric parameters reach SQLite as double, so digits beyond
                    // double precision are lost, unlike SQL Server's exact decimal.
                    return d.Length == 0 ? null : (double)new decimal(I32(m), I32(m[4..]), I32(m[8..]), d[0] == 0, scale);
                case 0x2A: // DATETIME2N
                    int digits = Byte();
                    var t = Span(Byte());
                    long units = 0;
                    for (int i = t.Length - 4; i >= 0; i--)
                    {
                        units = units << 8 | t[i];
                    }
                    return t.Length == 0 ? null : Format(Date(t[^3..]).AddTicks(units * (long)Math.Pow(10, 7 - digits)));
                case 0xE7 or 0xEF or 0xA5 or 0xAD: // NVARCHAR, NCHAR, VARBINARY, BINARY
                    bool plp = UShort() == 0xFFFF;
                    Span(type is 0xA5 or 0xAD ? 0 : 5); // collation
                    int length = plp ? 0 : UShort();
                    byte[]? bytes = plp ? Plp() : length == 0xFFFF ? null : Span(length).ToArray();
                    return bytes == null || type is 0xA5 or 0xAD ? bytes : Encoding.Unicode.GetString(bytes);
                default:
                    // Parameter types other than those listed, such as float or uniqueidentifier,
                    // are refused here, while SQL Server accepts them.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by SqlServerStub.");
            }
        }

        static object? Fixed(byte type, ReadOnlySpan<byte> v) => v.Length == 0 ? null : type switch
        {
            0x26 => (object)(v.Length switch { 1 => v[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(v), 4 => I32(v), _ => BinaryPrimitives.ReadInt64LittleEndian(v) }),
            0x68 => v[0] != 0 ? 1L : 0L,
            _ => Format(new DateTime(1900, 1, 1).AddDays(I32(v)).AddTicks((long)Math.Round(I32(v[4..]) * 100000.0 / 3))),
        };

        byte[]? Plp()
        {
            if (BinaryPrimitives.ReadUInt64LittleEndian(Span(8)) == ulong.MaxValue)
            {
                return null;
            }
            var body = new MemoryStream();
            for (int n; (n = I32(Span(4))) != 0;)
            {
                body.Write(Span(n));
            }
            return body.ToArray();
        }

        static int I32(ReadOnlySpan<byte> v) => BinaryPrimitives.ReadInt32LittleEndian(v);

        static DateTime Date(ReadOnlySpan<byte> v) => DateTime.MinValue.AddDays(v[0] | v[1] << 8 | v[2] << 16);

        static string Format(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Inv);
    }
}
