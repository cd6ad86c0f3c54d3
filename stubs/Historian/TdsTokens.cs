// Part of the historian stand-in (stubs/Historian): writes the TDS tokens of its answers and reads the
// parameters of sp_executesql calls.
using System.Globalization;
using System.Text;

namespace Historian;

internal sealed class TdsWriter
{
    private static readonly byte[] Latin1General = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    internal static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
    private readonly MemoryStream m = new MemoryStream();

    public byte[] ToArray() => m.ToArray();

    public void EnvChange(int type, string value, string old)
    {
        Byte(0xE3);
        UShort(3 + 2 * (value.Length + old.Length));
        Byte(type);
        BVarChar(value);
        BVarChar(old);
    }

    public void Collation()
    {
        Byte(0xE3);
        UShort(8);
        Byte(7);
        Byte(5);
        m.Write(Latin1General);
        Byte(0);
    }

    public void LoginAck()
    {
        // The version bytes are fixed, whatever the client asks for, while SQL Server sends the
        // TDS version agreed at login and its own build number.
        const string name = "Microsoft SQL Server";
        Byte(0xAD);
        UShort(10 + 2 * name.Length);
        Byte(1);
        m.Write(new byte[] { 0x74, 0, 0, 4 });
        BVarChar(name);
        m.Write(new byte[] { 15, 0, 0x07, 0xD0 });
    }

    public void Error(int number, byte severity, string message)
    {
        Byte(0xAA);
        UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * "localhost".Length + 1 + 4);
        Int(number);
        Byte(1);
        Byte(severity);
        UShort(message.Length);
        m.Write(Encoding.Unicode.GetBytes(message));
        BVarChar("localhost");
        BVarChar("");
        Int(1);
    }

    public void Done(int token, int status, int command, long count)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        m.Write(BitConverter.GetBytes(count));
    }

    public void ReturnStatus()
    {
        Byte(0x79);
        Int(0);
    }

    public void ResultSet(SqlResultSet set)
    {
        int columns = set.Columns.Count;
        if (columns == 0)
        {
            return;
        }
        var max = new bool[columns];
        Byte(0x81);
        UShort(columns);
        for (int i = 0; i < columns; i++)
        {
            Int(0);
            UShort(0x0001);
            switch (set.Columns[i].Type)
            {
                case SqlType.Int: Byte(0x26); Byte(4); break;
                case SqlType.SmallInt: Byte(0x26); Byte(2); break;
                case SqlType.Float: Byte(0x6D); Byte(8); break;
                case SqlType.DateTime: Byte(0x6F); Byte(8); break;
                case SqlType.Bit: Byte(0x68); Byte(1); break;
                default:
                    // A character column's length comes from the data here: max only when some row
                    // holds more than 4000 characters, and always with the same collation, while
                    // SQL Server announces each column's declared type, length and collation.
                    max[i] = set.Rows.Any(r => Text(r[i])?.Length > 4000);
                    Byte(0xE7);
                    UShort(max[i] ? 0xFFFF : 8000);
                    m.Write(Latin1General);
                    break;
            }
            BVarChar(set.Columns[i].Name);
        }
        foreach (object[] row in set.Rows)
        {
            Byte(0xD1);
            for (int i = 0; i < columns; i++)
            {
                Value(set.Columns[i].Type, row[i], max[i]);
            }
        }
    }

    private void Value(SqlType type, object value, bool max)
    {
        if (value == null || value is DBNull)
        {
            if (type == SqlType.NVarChar)
            {
                m.Write(max ? BitConverter.GetBytes(ulong.MaxValue) : new byte[] { 0xFF, 0xFF });
            }
            else
            {
                Byte(0);
            }
            return;
        }
        IFormatProvider invariant = CultureInfo.InvariantCulture;
        switch (type)
        {
            case SqlType.Int: Byte(4); Int(Convert.ToInt32(value, invariant)); break;
            case SqlType.SmallInt: Byte(2); UShort(Convert.ToInt16(value, invariant)); break;
            case SqlType.Float: Byte(8); m.Write(BitConverter.GetBytes(Convert.ToDouble(value, invariant))); break;
            case SqlType.Bit: Byte(1); Byte(Convert.ToBoolean(value, invariant) ? 1 : 0); break;
            case SqlType.DateTime:
                DateTime t = Convert.ToDateTime(value, invariant);
                int days = (t.Date - SqlEpoch).Days;
                long ticks = (long)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 300L * 86400)
                {
                    days++;
                    ticks -= 300L * 86400;
                }
                Byte(8);
                Int(days);
                Int((int)ticks);
                break;
            default:
                byte[] bytes = Encoding.Unicode.GetBytes(Text(value));
                if (max)
                {
                    m.Write(BitConverter.GetBytes((long)bytes.Length));
                    if (bytes.Length > 0)
                    {
                        Int(bytes.Length);
                        m.Write(bytes);
                    }
                    Int(0);
                }
                else
                {
                    UShort(bytes.Length);
                    m.Write(bytes);
                }
                break;
        }
    }

    public static DateTime FromSqlDateTime(int days, uint ticks) =>
        SqlEpoch.AddDays(days).AddMilliseconds(Math.Round(ticks * 10.0 / 3.0));

    private static string Text(object value) =>
        value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

    private void Byte(int value) => m.WriteByte((byte)value);

    private void UShort(int value)
    {
        Byte(value);
        Byte(value >> 8);
    }

    private void Int(int value) => m.Write(BitConverter.GetBytes(value));

    private void BVarChar(string s)
    {
        Byte(s.Length);
        m.Write(Encoding.Unicode.GetBytes(s));
    }
}

internal sealed class TdsReader
{
    private static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252);
    private readonly byte[] d;
    private int p;

    public TdsReader(byte[] data, int position)
    {
        d = data;
        p = position;
    }

    public bool More => p < d.Length && d[p] != 0xFF && d[p] != 0x80;

    public KeyValuePair<string, object> Parameter()
    {
        int length = d[p++];
        string name = Encoding.Unicode.GetString(d, p, length * 2);
        p += length * 2 + 1;
        return new KeyValuePair<string, object>(name, Value());
    }

    private object Value()
    {
        byte type = d[p++];
        switch (type)
        {
            case 0x30: return Fixed(0x26, 1);
            case 0x32: return Fixed(0x68, 1);
            case 0x34: return Fixed(0x26, 2);
            case 0x38: return Fixed(0x26, 4);
            case 0x7F: return Fixed(0x26, 8);
            case 0x3B: return Fixed(0x6D, 4);
            case 0x3E: return Fixed(0x6D, 8);
            case 0x3A: return Fixed(0x6F, 4);
            case 0x3D: return Fixed(0x6F, 8);
            case 0x26: case 0x68: case 0x6D: case 0x6F:
                p++;
                return Fixed(type, d[p++]);
            case 0x28:
                return Fixed(0x28, d[p++]);
            case 0x2A:
                int scale = d[p++];
                int size = d[p++];
                if (size == 0)
                {
                    return null;
                }
                long time = 0;
                for (int i = size - 4; i >= 0; i--)
                {
                    time = time << 8 | d[p + i];
                }
                p += size - 3;
                return ((DateTime)Fixed(0x28, 3)).AddTicks(time * (long)Math.Pow(10, 7 - scale));
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0x23: case 0x63:
                bool text = type == 0x23 || type == 0x63;
                int max = text ? -1 : U16();
                p += text ? 9 : 5;
                byte[] bytes;
                if (max == 0xFFFF)
                {
                    bytes = Plp();
                }
                else
                {
                    int length = text ? I32() : U16();
                    bytes = Take(!text && length == 0xFFFF ? -1 : length);
                }
                return bytes == null ? null : (type == 0xE7 || type == 0xEF || type == 0x63 ? Encoding.Unicode : Ansi).GetString(bytes);
            default:
                // Any parameter type code not listed above is refused with error 8016, where SQL
                // Server accepts every parameter type it defines, such as decimal,
                // uniqueidentifier and varbinary.
                throw new SqlErrorException(8016, $"The parameter type 0x{type:X2} is not supported.");
        }
    }

    private object Fixed(int kind, int length)
    {
        if (length == 0)
        {
            return null;
        }
        int at = p;
        p += length;
        switch (kind)
        {
            case 0x26:
                return length == 1 ? d[at] : length == 2 ? BitConverter.ToInt16(d, at)
                    : length == 4 ? BitConverter.ToInt32(d, at) : (object)BitConverter.ToInt64(d, at);
            case 0x68: return d[at] != 0;
            case 0x6D: return length == 4 ? BitConverter.ToSingle(d, at) : (object)BitConverter.ToDouble(d, at);
            case 0x28: return DateTime.MinValue.AddDays(d[at] | d[at + 1] << 8 | d[at + 2] << 16);
            default:
                return length == 4 ? TdsWriter.SqlEpoch.AddDays(BitConverter.ToUInt16(d, at)).AddMinutes(BitConverter.ToUInt16(d, at + 2))
                    : TdsWriter.FromSqlDateTime(BitConverter.ToInt32(d, at), BitConverter.ToUInt32(d, at + 4));
        }
    }

    private byte[] Plp()
    {
        if (BitConverter.ToUInt64(d, p) == ulong.MaxValue)
        {
            p += 8;
            return null;
        }
        p += 8;
        var all = new MemoryStream();
        for (int chunk = I32(); chunk > 0; chunk = I32())
        {
            all.Write(Take(chunk));
        }
        return all.ToArray();
    }

    private byte[] Take(int length)
    {
        if (length < 0)
        {
            return null;
        }
        byte[] bytes = d.AsSpan(p, length).ToArray();
        p += length;
        return bytes;
    }

    private int U16()
    {
        int value = d[p] | d[p + 1] << 8;
        p += 2;
        return value;
    }

    private int I32()
    {
        p += 4;
        return BitConverter.ToInt32(d, p - 4);
    }
}
