// Part of the SQL Server stand-in (see Program.cs): TDS packets and the tokens of the answers.
using System.Text;

namespace SqlServerStandIn;

/// <summary>The type of a result column, as SqlDataReader reads it.</summary>
public enum ColumnKind { BigInt, Float, NVarChar }

public sealed record Column(string Name, ColumnKind Kind);

/// <summary>An error that goes back to the client as an ERROR token.</summary>
public sealed class SqlError : Exception
{
    public readonly int Number;
    public readonly byte Class;

    public SqlError(int number, byte errorClass, string message) : base(message)
    {
        Number = number;
        Class = errorClass;
    }
}

/// <summary>Reads whole messages from the client and sends answers cut into packets.</summary>
public sealed class TdsStream
{
    public const byte Response = 0x04;
    private const int PacketSize = 4096;
    private readonly Stream stream;
    public int Spid;

    public TdsStream(Stream stream) => this.stream = stream;

    /// <summary>The next message: its packet type and the data of all its packets; null at the end.</summary>
    public (byte Type, byte[] Data)? Read()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header)) return null;
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body)) return null;
            data.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], data.ToArray());
        }
    }

    private bool ReadExactly(byte[] buffer)
    {
        try
        {
            stream.ReadExactly(buffer);
            return true;
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException)
        {
            return false;
        }
    }

    public void Send(byte type, byte[] data)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            var packet = new byte[length + 8];
            packet[0] = type;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[4] = (byte)(Spid >> 8);
            packet[5] = (byte)Spid;
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        } while (offset < data.Length);
        stream.Flush();
    }
}

/// <summary>Writes the tokens of an answer.</summary>
public sealed class TokenWriter
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    /// <summary>Latin1_General, case-insensitive: LCID 0x0409 and sort id 52.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly MemoryStream buffer = new();
    private readonly BinaryWriter writer;

    public TokenWriter() => writer = new BinaryWriter(buffer, Encoding.Unicode);

    public byte[] ToArray() => buffer.ToArray();

    public static byte[] Unicode(string text) => Encoding.Unicode.GetBytes(text);

    private void BVarChar(BinaryWriter to, string text)
    {
        to.Write((byte)text.Length);
        to.Write(Unicode(text));
    }

    /// <summary>A token whose content starts with its length as an unsigned short.</summary>
    private void WithLength(byte token, Action<BinaryWriter> content)
    {
        var part = new MemoryStream();
        content(new BinaryWriter(part));
        writer.Write(token);
        writer.Write((ushort)part.Length);
        writer.Write(part.ToArray());
    }

    public void EnvChange(byte type, string newValue, string oldValue) =>
        WithLength(0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });

    public void CollationChange() =>
        WithLength(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });

    public void LoginAck(string version)
    {
        var parts = version.Split('.').Select(int.Parse).Concat(new[] { 0, 0, 0, 0 }).ToArray();
        WithLength(0xAD, w =>
        {
            w.Write((byte)1);
            // TDS 7.4 is always acknowledged, whatever the client asked for, where SQL Server
            // answers with the version it agrees to.
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(w, "Microsoft SQL Server");
            w.Write(new[] { (byte)parts[0], (byte)parts[1], (byte)(parts[2] >> 8), (byte)parts[2] });
        });
    }

    /// <summary>An ERROR token (class 11 and above) or an INFO token.</summary>
    public void Message(int number, byte errorClass, string text)
    {
        WithLength(errorClass > 10 ? (byte)0xAA : (byte)0xAB, w =>
        {
            w.Write(number);
            w.Write((byte)1);
            w.Write(errorClass);
            w.Write((ushort)text.Length);
            w.Write(Unicode(text));
            BVarChar(w, "stand-in");
            BVarChar(w, "");
            w.Write(1);
        });
    }

    public void DoneToken(byte token, ushort status, ushort command, long rows)
    {
        writer.Write(token);
        writer.Write(status);
        writer.Write(command);
        writer.Write(rows);
    }

    public void ReturnStatus(int value)
    {
        writer.Write((byte)0x79);
        writer.Write(value);
    }

    public void ColumnMetadata(IReadOnlyList<Column> columns)
    {
        writer.Write((byte)0x81);
        writer.Write((ushort)columns.Count);
        foreach (var column in columns)
        {
            writer.Write(0u);
            // Every column is flagged nullable, where SQL Server sends each column's real
            // nullability.
            writer.Write((ushort)0x0001);
            switch (column.Kind)
            {
                case ColumnKind.BigInt: writer.Write(new byte[] { 0x26, 8 }); break;
                case ColumnKind.Float: writer.Write(new byte[] { 0x6D, 8 }); break;
                default:
                    writer.Write((byte)0xE7);
                    // Text columns always go out as nvarchar(4000) with the fixed collation,
                    // whatever type or collation the table declares.
                    writer.Write((ushort)8000);
                    writer.Write(Collation);
                    break;
            }
            BVarChar(writer, column.Name);
        }
    }

    public void Row(IReadOnlyList<Column> columns, object[] values)
    {
        writer.Write((byte)0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            object value = values[i];
            if (columns[i].Kind == ColumnKind.NVarChar)
            {
                if (value is DBNull)
                {
                    writer.Write((ushort)0xFFFF);
                    continue;
                }
                var bytes = Unicode(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                if (bytes.Length > 8000) throw new SqlError(8152, 16, "String or binary data would be truncated: the stand-in sends at most 4000 characters.");
                writer.Write((ushort)bytes.Length);
                writer.Write(bytes);
            }
            else if (value is DBNull)
                writer.Write((byte)0);
            else
            {
                writer.Write((byte)8);
                if (columns[i].Kind == ColumnKind.BigInt) writer.Write(Convert.ToInt64(value));
                else writer.Write(Convert.ToDouble(value));
            }
        }
    }
}

/// <summary>Reads the little-endian fields of a client message.</summary>
public sealed class TdsReader
{
    private readonly byte[] data;
    public int Position;

    public TdsReader(byte[] data, int position = 0)
    {
        this.data = data;
        Position = position;
    }

    public bool AtEnd => Position >= data.Length;

    public byte Byte() => data[Position++];

    public ushort UShort() => (ushort)(data[Position++] | (data[Position++] << 8));

    public int Int()
    {
        int value = BitConverter.ToInt32(data, Position);
        Position += 4;
        return value;
    }

    public byte[] Bytes(int count)
    {
        var bytes = data.AsSpan(Position, count).ToArray();
        Position += count;
        return bytes;
    }

    public string Unicode(int characters) => Encoding.Unicode.GetString(Bytes(characters * 2));

    public string BVarChar() => Unicode(Byte());

    /// <summary>Skips the ALL_HEADERS that start a batch or an RPC.</summary>
    public void SkipAllHeaders() => Position += BitConverter.ToInt32(data, Position);

    /// <summary>Reads a TYPE_INFO of the kinds the client sends: int, float and nvarchar up to 4000 characters.</summary>
    public (byte Type, int Length) TypeInfo()
    {
        byte type = Byte();
        if (type is 0x26 or 0x6D)
            return (type, Byte());
        int length = type == 0xE7 ? UShort() : 0xFFFF;
        if (length == 0xFFFF)
            throw new SqlError(8016, 16, $"The stand-in does not read TDS type 0x{type:X2} of length {length}.");
        Position += 5;
        return (type, length);
    }

    /// <summary>Reads a value of a type read by TypeInfo; DBNull for NULL.</summary>
    public object Value((byte Type, int Length) type)
    {
        if (type.Type == 0xE7)
        {
            int byteCount = UShort();
            return byteCount == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(Bytes(byteCount));
        }
        int size = Byte();
        if (size == 0) return DBNull.Value;
        var bytes = Bytes(size);
        if (type.Type == 0x6D) return size == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes);
        return size switch { 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) };
    }
}
