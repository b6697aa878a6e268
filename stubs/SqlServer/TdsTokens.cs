// STAND-IN (SQL Server, see TdsServer.cs): reading RPC parameter values and writing TDS tokens.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace ZalneVo.Stubs.SqlServer;

public enum SqlType { Int, BigInt, Bit, Float, DateTime, NVarChar }

public record Column(string Name, SqlType Type);

internal sealed class TdsReader(byte[] data, int position)
{
    private static readonly DateTime Epoch = new(1900, 1, 1);
    private int _pos = position;

    public bool End => _pos >= data.Length;
    public byte Byte() => data[_pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(_pos)); _pos += 2; return v; }
    public string Utf16(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

    private byte[] Take(int count)
    {
        var bytes = data.AsSpan(_pos, count).ToArray();
        _pos += count;
        return bytes;
    }

    /// <summary>TYPE_INFO followed by the value, for the types SqlClient sends.</summary>
    public object? TypedValue()
    {
        var type = Byte();
        // Only these four fixed-length types, NVARCHAR and VARCHAR are read; decimal, Guid, binary
        // or datetime2 parameters throw, which SQL Server accepts.
        if (type is 0x26 or 0x68 or 0x6D or 0x6F)   // INTN, BITN, FLTN, DATETIMN
        {
            Byte();
            var length = Byte();
            if (length == 0) return null;
            var v = Take(length);
            return type switch
            {
                0x26 => length switch
                {
                    1 => v[0],
                    2 => BinaryPrimitives.ReadInt16LittleEndian(v),
                    4 => BinaryPrimitives.ReadInt32LittleEndian(v),
                    _ => BinaryPrimitives.ReadInt64LittleEndian(v)
                },
                0x68 => v[0] != 0,
                0x6D => length == 8 ? BitConverter.ToDouble(v) : BitConverter.ToSingle(v),
                _ => length == 8
                    ? Epoch.AddDays(BinaryPrimitives.ReadInt32LittleEndian(v)).AddMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(v.AsSpan(4)) / 0.3)
                    : Epoch.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(v)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(2)))
            };
        }
        if (type is not (0xE7 or 0xA7)) throw new NotSupportedException($"Tipo TDS no soportado 0x{type:X2}");

        var encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
        var max = UShort();
        Take(5);                                       // collation
        if (max != 0xFFFF)
        {
            var length = UShort();
            return length == 0xFFFF ? null : encoding.GetString(Take(length));
        }
        var total = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        if (total == ulong.MaxValue) return null;
        var text = new MemoryStream();
        for (var chunk = BinaryPrimitives.ReadInt32LittleEndian(Take(4)); chunk > 0; chunk = BinaryPrimitives.ReadInt32LittleEndian(Take(4)))
            text.Write(Take(chunk));
        return encoding.GetString(text.ToArray());
    }
}

internal sealed class TokenWriter
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly MemoryStream _out = new();

    public int Length => (int)_out.Length;
    public byte[] ToArray() => _out.ToArray();
    public void Byte(byte b) => _out.WriteByte(b);
    public void Bytes(byte[] b) => _out.Write(b);
    public void UShort(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); _out.Write(b); }
    public void Int(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _out.Write(b); }
    public void Long(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); _out.Write(b); }
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { UShort((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool bytesValue = false)
    {
        Byte(0xE3);
        UShort((ushort)(3 + newValue.Length + oldValue.Length));
        Byte(type);
        Byte((byte)(bytesValue ? newValue.Length : newValue.Length / 2));
        Bytes(newValue);
        Byte((byte)(bytesValue ? oldValue.Length : oldValue.Length / 2));
        Bytes(oldValue);
    }

    public void Done(byte token, ushort status, long count)
    {
        Byte(token);
        UShort(status);
        UShort(0);
        Long(count);
    }

    public void ReturnStatus(int value) { Byte(0x79); Int(value); }

    public void Error(int number, string message)
    {
        var body = new TokenWriter();
        body.Int(number);
        body.Byte(1);
        body.Byte(16);
        body.UsVarChar(message);
        body.BVarChar("ZalneVoSql");
        body.BVarChar("");
        // The line number is always 1 and the procedure name empty, where SQL Server gives the
        // line of the failing statement.
        body.Int(1);
        Byte(0xAA);
        UShort((ushort)body.Length);
        Bytes(body.ToArray());
    }

    public void Columns(IReadOnlyList<Column> columns)
    {
        Byte(0x81);
        UShort((ushort)columns.Count);
        foreach (var column in columns)
        {
            // Every column is reported nullable with user type 0, whatever its declaration, where
            // SQL Server reports each column's real nullability.
            Int(0);
            UShort(0x0001);                             // nullable
            switch (column.Type)
            {
                case SqlType.Int: Byte(0x26); Byte(4); break;
                case SqlType.BigInt: Byte(0x26); Byte(8); break;
                case SqlType.Bit: Byte(0x68); Byte(1); break;
                case SqlType.Float: Byte(0x6D); Byte(8); break;
                case SqlType.DateTime: Byte(0x6F); Byte(8); break;
                // Every text column goes as NVARCHAR(MAX) with one fixed collation, whatever
                // length or collation it was declared with.
                default: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
            }
            BVarChar(column.Name);
        }
    }

    public void Row(IReadOnlyList<Column> columns, object?[] values)
    {
        Byte(0xD1);
        for (var i = 0; i < columns.Count; i++)
        {
            var v = values[i];
            var type = columns[i].Type;
            if (v == null && type != SqlType.NVarChar) { Byte(0); continue; }
            switch (type)
            {
                case SqlType.Int: Byte(4); Int(Convert.ToInt32(v, CultureInfo.InvariantCulture)); break;
                case SqlType.BigInt: Byte(8); Long(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                case SqlType.Bit: Byte(1); Byte(Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0 ? (byte)1 : (byte)0); break;
                // Float values always go as 8 bytes, so a REAL column comes back as float rather
                // than SQL Server's 4-byte real.
                case SqlType.Float: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); break;
                case SqlType.DateTime:
                    var date = v as DateTime? ?? DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
                    Byte(8);
                    Int((date.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    if (v == null) { Long(-1); break; }
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                    Long(text.Length);
                    if (text.Length > 0) { Int(text.Length); Bytes(text); }
                    Int(0);
                    break;
            }
        }
    }
}
