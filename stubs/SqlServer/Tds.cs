/*
 * Decodes request parameters from TDS payloads and encodes response tokens. TdsReader walks a byte
 * array with a moving Pos and turns each RPC parameter into a Param holding a T-SQL type and a
 * long, double, string or byte-array value. TdsWriter appends tokens to a memory stream, and
 * Session uses Position and Truncate to drop the partial output of a failed statement.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

public sealed class Param
{
    public string Name;
    public object Value;
    public TsqlType Type;
    public bool Output;
}

// A result column: name and the T-SQL type it is sent as.
public sealed class Col
{
    public string Name;
    public TsqlType Type;
    public bool Plp;
}

// Reads a TDS request payload (little-endian).
public sealed class TdsReader
{
    readonly byte[] b;
    public int Pos;

    public TdsReader(byte[] data, int pos = 0)
    {
        b = data;
        Pos = pos;
    }

    public bool End => Pos >= b.Length;

    public byte U8() => b[Pos++];

    public int U16()
    {
        int v = b[Pos] | (b[Pos + 1] << 8);
        Pos += 2;
        return v;
    }

    public int I32()
    {
        int v = BitConverter.ToInt32(b, Pos);
        Pos += 4;
        return v;
    }

    public long I64()
    {
        long v = BitConverter.ToInt64(b, Pos);
        Pos += 8;
        return v;
    }

    public byte[] Bytes(int n)
    {
        var r = new byte[n];
        Array.Copy(b, Pos, r, 0, n);
        Pos += n;
        return r;
    }

    public string Chars(int n)
    {
        string s = Encoding.Unicode.GetString(b, Pos, n * 2);
        Pos += n * 2;
        return s;
    }

    public string BVarChar() => Chars(U8());

    public void SkipAllHeaders()
    {
        if (b.Length >= 4)
        {
            int total = BitConverter.ToInt32(b, 0);
            Pos = total >= 4 && total <= b.Length ? total : 0;
        }
    }

    byte[] Plp()
    {
        ulong total = (ulong)I64();
        if (total == ulong.MaxValue)
        {
            return null;
        }
        var ms = new MemoryStream();
        while (true)
        {
            int len = I32();
            if (len == 0)
            {
                break;
            }
            ms.Write(b, Pos, len);
            Pos += len;
        }
        return ms.ToArray();
    }

    // One RPC parameter: name, status, TYPE_INFO, value.
    public Param ReadParam()
    {
        var p = new Param();
        p.Name = BVarChar();
        p.Output = (U8() & 1) != 0;
        byte type = U8();
        switch (type)
        {
            case 0x26:
            case 0x68:
            case 0x6D:
            case 0x6F:
            case 0x24:
            {
                int max = U8();
                int len = U8();
                p.Type = new TsqlType(type == 0x26 ? (max == 8 ? "bigint" : max == 2 ? "smallint" : max == 1 ? "tinyint" : "int")
                    : type == 0x68 ? "bit" : type == 0x6D ? "float" : type == 0x6F ? "datetime" : "uniqueidentifier");
                if (len == 0)
                {
                    break;
                }
                if (type == 0x26)
                {
                    p.Value = len == 1 ? U8() : len == 2 ? (short)U16() : len == 4 ? I32() : I64();
                    p.Value = Convert.ToInt64(p.Value);
                }
                else if (type == 0x68)
                {
                    p.Value = U8() != 0 ? 1L : 0L;
                }
                else if (type == 0x6D)
                {
                    p.Value = len == 4 ? BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                    p.Value = Convert.ToDouble(p.Value);
                }
                else if (type == 0x6F)
                {
                    if (len == 4)
                    {
                        int days = U16();
                        int mins = U16();
                        p.Value = Conv.DateText(new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins));
                    }
                    else
                    {
                        p.Value = DateTime8();
                    }
                }
                else
                {
                    p.Value = new Guid(Bytes(16)).ToString("D");
                }
                break;
            }
            case 0x6A:
            case 0x6C:
            {
                U8();
                int prec = U8();
                int scale = U8();
                p.Type = new TsqlType("decimal", 0, prec, scale);
                int len = U8();
                if (len == 0)
                {
                    break;
                }
                int sign = U8();
                var mag = new BigInteger(Bytes(len - 1), true);
                decimal d = (decimal)mag / (decimal)BigInteger.Pow(10, scale);
                if (sign == 0)
                {
                    d = -d;
                }
                p.Value = d == decimal.Truncate(d) && Math.Abs(d) < long.MaxValue ? (object)(long)d : (double)d;
                break;
            }
            case 0x28:
            case 0x29:
            case 0x2A:
            case 0x2B:
            {
                int scale = type == 0x28 ? 0 : U8();
                p.Type = new TsqlType(type == 0x28 ? "date" : type == 0x29 ? "time" : type == 0x2A ? "datetime2" : "datetimeoffset");
                int len = U8();
                if (len == 0)
                {
                    break;
                }
                long ticks = 0;
                if (type != 0x28)
                {
                    int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    var tb = Bytes(tl);
                    long units = 0;
                    for (int k = tl - 1; k >= 0; k--)
                    {
                        units = (units << 8) | tb[k];
                    }
                    ticks = units * (long)Math.Pow(10, 7 - scale);
                }
                DateTime dt = DateTime.MinValue;
                if (type != 0x29)
                {
                    var db = Bytes(3);
                    dt = DateTime.MinValue.AddDays(db[0] | (db[1] << 8) | (db[2] << 16));
                }
                if (type == 0x2B)
                {
                    int offset = (short)U16();
                    dt = dt.AddMinutes(offset);
                }
                dt = dt.AddTicks(ticks);
                p.Value = type == 0x28 ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : type == 0x29 ? dt.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture) : Conv.DateText(dt);
                break;
            }
            case 0xE7:
            case 0xEF:
            case 0xA7:
            case 0xAF:
            {
                int max = U16();
                // The five collation bytes are skipped and varchar text is always read as Latin-1,
                // whereas SQL Server decodes it with the collation's code page.
                Bytes(5);
                bool unicode = type == 0xE7 || type == 0xEF;
                p.Type = new TsqlType(unicode ? "nvarchar" : "varchar", max == 0xFFFF ? -1 : unicode ? max / 2 : max);
                byte[] raw;
                if (max == 0xFFFF)
                {
                    raw = Plp();
                }
                else
                {
                    int len = U16();
                    raw = len == 0xFFFF ? null : Bytes(len);
                }
                if (raw != null)
                {
                    p.Value = unicode ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
                }
                break;
            }
            case 0xA5:
            case 0xAD:
            {
                int max = U16();
                p.Type = new TsqlType("varbinary", max == 0xFFFF ? -1 : max);
                if (max == 0xFFFF)
                {
                    p.Value = Plp();
                }
                else
                {
                    int len = U16();
                    p.Value = len == 0xFFFF ? null : Bytes(len);
                }
                break;
            }
            // Parameter types outside this list, such as money, text, ntext, image, xml or
            // table-valued parameters, are refused here, though SQL Server accepts them.
            default:
                throw new SqlError(8009, "The stand-in does not accept parameters of TDS type 0x" + type.ToString("X2") + " (" + p.Name + ").");
        }
        return p;
    }

    string DateTime8()
    {
        int days = I32();
        uint ticks = (uint)I32();
        var d = new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (10000000.0 / 300)));
        return Conv.DateText(d);
    }
}

// Builds the token stream of one TDS response.
public sealed class TdsWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream ms = new MemoryStream();

    public long Position => ms.Length;

    public void Truncate(long pos)
    {
        ms.SetLength(pos);
        ms.Position = pos;
    }

    public byte[] ToArray() => ms.ToArray();

    public void U8(int v)
    {
        ms.WriteByte((byte)v);
    }

    public void U16(int v)
    {
        U8(v);
        U8(v >> 8);
    }

    public void I32(int v)
    {
        ms.Write(BitConverter.GetBytes(v));
    }

    public void I64(long v)
    {
        ms.Write(BitConverter.GetBytes(v));
    }

    public void Bytes(byte[] b)
    {
        ms.Write(b);
    }

    public void BVarChar(string s)
    {
        U8(s.Length);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    public void UsVarChar(string s)
    {
        U16(s.Length);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    void Token(byte token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter();
        body(inner);
        var b = inner.ToArray();
        U8(token);
        U16(b.Length);
        Bytes(b);
    }

    public void EnvChange(int type, string newValue, string oldValue)
    {
        Token(0xE3, w =>
        {
            w.U8(type);
            w.BVarChar(newValue);
            w.BVarChar(oldValue);
        });
    }

    public void EnvChangeBytes(int type, byte[] newValue, byte[] oldValue)
    {
        Token(0xE3, w =>
        {
            w.U8(type);
            w.U8(newValue.Length);
            w.Bytes(newValue);
            w.U8(oldValue.Length);
            w.Bytes(oldValue);
        });
    }

    public void LoginAck()
    {
        Token(0xAD, w =>
        {
            w.U8(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar("Microsoft SQL Server");
            w.Bytes(new byte[] { 11, 0, 0x08, 0x34 });
        });
    }

    public void Done(int token, int status, int cmd, long count)
    {
        U8(token);
        U16(status);
        U16(cmd);
        I64(count);
    }

    public void Error(int number, string message, int cls = 16)
    {
        if (message.Length > 4000)
        {
            message = message.Substring(0, 4000);
        }
        Token(0xAA, w =>
        {
            w.I32(number);
            w.U8(1);
            w.U8(cls);
            w.UsVarChar(message);
            // The server name is fixed, the procedure name is empty and the line number is always
            // 1, whereas SQL Server reports the line within the batch where the error arose.
            w.BVarChar("stand-in");
            w.BVarChar("");
            w.I32(1);
        });
    }

    public void ReturnStatus(int v)
    {
        U8(0x79);
        I32(v);
    }

    public void ColMetadata(List<Col> cols)
    {
        U8(0x81);
        U16(cols.Count);
        foreach (var c in cols)
        {
            I32(0);
            U16(0x0009);
            var t = c.Type;
            int tds = TdsType(t);
            U8(tds);
            if (tds == 0xE7 || tds == 0xA5)
            {
                // Every non-max string or binary column is announced as 8000 bytes, whereas SQL
                // Server reports each column's declared maximum length.
                U16(c.Plp ? 0xFFFF : 8000);
                if (tds == 0xE7)
                {
                    Bytes(Collation);
                }
            }
            else if (tds == 0x6A)
            {
                U8(17);
                U8(Math.Max(1, Math.Min(38, t.Precision)));
                U8(t.Scale);
            }
            else if (tds != 0x28)
            {
                // Time and datetime2 columns are always announced with scale 7, and their values
                // are sent in 5 time bytes whatever the column's declared scale, unlike SQL
                // Server.
                U8(tds == 0x26 ? IntSize(t) : tds == 0x68 ? 1 : tds == 0x6D || tds == 0x6F ? 8 : tds == 0x24 ? 16 : 7);
            }
            BVarChar(c.Name);
        }
    }

    public static int TdsType(TsqlType t)
    {
        if (t.IsInteger)
        {
            return 0x26;
        }
        switch (t.Name)
        {
            case "bit": return 0x68;
            case "decimal":
            case "numeric":
            // Money and smallmoney are sent as decimal rather than the money types SQL Server
            // uses.
            case "money":
            case "smallmoney": return 0x6A;
            case "float":
            case "real": return 0x6D;
            case "uniqueidentifier": return 0x24;
            case "datetime":
            // Smalldatetime goes out as an 8-byte datetime, while SQL Server sends it in 4 bytes.
            case "smalldatetime": return 0x6F;
            case "date": return 0x28;
            case "time": return 0x29;
            case "datetime2":
            // Datetimeoffset is sent as datetime2, so no offset reaches the client, unlike SQL
            // Server, which uses its own type carrying the offset.
            case "datetimeoffset": return 0x2A;
            // Every other non-binary type, varchar and char included, is sent as UTF-16 nvarchar,
            // while SQL Server sends varchar in the column's single-byte code page.
            default: return t.IsBinary ? 0xA5 : 0xE7;
        }
    }

    static int IntSize(TsqlType t) => t.Name == "bigint" ? 8 : t.Name == "smallint" ? 2 : t.Name == "tinyint" ? 1 : 4;

    public void Row(List<Col> cols, object[] row)
    {
        U8(0xD1);
        for (int i = 0; i < cols.Count; i++)
        {
            Value(cols[i], row[i]);
        }
    }

    void Value(Col c, object v)
    {
        var t = c.Type;
        int tds = TdsType(t);
        bool isNull = v == null || v is DBNull;
        if (tds == 0xE7 || tds == 0xA5)
        {
            byte[] data = null;
            if (!isNull)
            {
                data = tds == 0xE7 ? Encoding.Unicode.GetBytes(TextOf(v)) : v as byte[] ?? Encoding.Unicode.GetBytes(TextOf(v));
            }
            if (c.Plp)
            {
                if (data == null)
                {
                    I64(-1);
                    return;
                }
                I64(data.Length);
                if (data.Length > 0)
                {
                    I32(data.Length);
                    Bytes(data);
                }
                I32(0);
                return;
            }
            if (data == null)
            {
                U16(0xFFFF);
                return;
            }
            U16(data.Length);
            Bytes(data);
            return;
        }
        if (isNull)
        {
            U8(0);
            return;
        }
        switch (tds)
        {
            case 0x26:
            {
                long l = (long)Conv.To(v, new TsqlType("bigint"));
                int size = IntSize(t);
                U8(size);
                var b = BitConverter.GetBytes(l);
                ms.Write(b, 0, size);
                break;
            }
            case 0x68:
                U8(1);
                U8((int)(long)Conv.To(v, t));
                break;
            case 0x6A:
            {
                decimal d = v is long l ? l : v is double db ? (decimal)db : decimal.Parse(TextOf(v), NumberStyles.Float, CultureInfo.InvariantCulture);
                d = Math.Round(d, t.Scale, MidpointRounding.AwayFromZero);
                var mag = new BigInteger(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, t.Scale)));
                U8(17);
                U8(d < 0 ? 0 : 1);
                var mb = mag.ToByteArray(true);
                Bytes(mb);
                Bytes(new byte[16 - mb.Length]);
                break;
            }
            case 0x6D:
                U8(8);
                Bytes(BitConverter.GetBytes(Convert.ToDouble(v is string s ? double.Parse(s, CultureInfo.InvariantCulture) : v, CultureInfo.InvariantCulture)));
                break;
            case 0x24:
            {
                if (!Conv.TryGuid(v, out var g))
                {
                    throw new SqlError(8169, "Conversion failed when converting from a character string to uniqueidentifier ('" + v + "').");
                }
                U8(16);
                Bytes(g.ToByteArray());
                break;
            }
            default:
            {
                if (!Conv.TryDate(v, out var d))
                {
                    throw new SqlError(241, "Conversion failed when converting date and/or time from character string ('" + v + "').");
                }
                if (tds == 0x6F)
                {
                    var baseDate = new DateTime(1900, 1, 1);
                    int days = (d.Date - baseDate).Days;
                    long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300L * 86400)
                    {
                        days++;
                        ticks = 0;
                    }
                    U8(8);
                    I32(days);
                    I32((int)ticks);
                    break;
                }
                long tod = d.TimeOfDay.Ticks;
                int dd = (d.Date - DateTime.MinValue).Days;
                U8(tds == 0x28 ? 3 : tds == 0x29 ? 5 : 8);
                if (tds != 0x28)
                {
                    ms.Write(BitConverter.GetBytes(tod), 0, 5);
                }
                if (tds != 0x29)
                {
                    ms.Write(BitConverter.GetBytes(dd), 0, 3);
                }
                break;
            }
        }
    }

    public static string TextOf(object v)
    {
        if (v is double d)
        {
            return d.ToString("R", CultureInfo.InvariantCulture);
        }
        if (v is byte[] b)
        {
            return BitConverter.ToString(b);
        }
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
