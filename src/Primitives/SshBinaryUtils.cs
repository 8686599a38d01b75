/*
 * Two ref structs read and write SSH binary encodings over a caller's span: big-endian uint32,
 * bytes, booleans, length-prefixed strings, mpints and comma-joined name-lists. Each keeps a
 * position that advances with every read or write and is checked against the span length before
 * use, and running out throws InvalidOperationException. The reader returns slices of the original
 * buffer for string and byte reads, so those spans live only as long as that buffer. The writer
 * never grows, so callers size the buffer in advance and call ToArray to copy out the written
 * part.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;

namespace ZaltaBex.Primitives;

/// <summary>
/// Provides SSH-specific binary read operations.
/// </summary>
internal ref struct SshDataReader
{
    private ReadOnlySpan<byte> _buffer;
    private int _position;

    public SshDataReader(ReadOnlySpan<byte> buffer)
    {
        _buffer = buffer;
        _position = 0;
    }

    public int Position => _position;

    public int Remaining => _buffer.Length - _position;

    public byte ReadByte()
    {
        if (_position >= _buffer.Length)
            throw new InvalidOperationException("Unexpected end of buffer");

        return _buffer[_position++];
    }

    public uint ReadUInt32()
    {
        if (_position + 4 > _buffer.Length)
            throw new InvalidOperationException("Unexpected end of buffer");

        var result = BinaryPrimitives.ReadUInt32BigEndian(_buffer.Slice(_position, 4));
        _position += 4;
        return result;
    }

    public bool ReadBoolean()
    {
        return ReadByte() != 0;
    }

    public string ReadString()
    {
        var length = ReadUInt32();
        // The uint32 prefix can reach 4294967295, and values above int.MaxValue are refused here
        // so the cast below cannot turn negative.
        if (length > int.MaxValue)
            throw new InvalidOperationException("String length too large");

        var lengthInt = (int)length;
        if (_position + lengthInt > _buffer.Length)
            throw new InvalidOperationException("Unexpected end of buffer");

        // The bytes decode as UTF-8, and the host key classes compare algorithm names against this
        // decoded text.
        var result = System.Text.Encoding.UTF8.GetString(_buffer.Slice(_position, lengthInt));
        _position += lengthInt;
        return result;
    }

    public ReadOnlySpan<byte> ReadStringAsSpan()
    {
        var length = ReadUInt32();
        if (length > int.MaxValue)
            throw new InvalidOperationException("String length too large");

        var lengthInt = (int)length;
        if (_position + lengthInt > _buffer.Length)
            throw new InvalidOperationException("Unexpected end of buffer");

        // No copy is made here: the returned span points into the reader's buffer.
        var result = _buffer.Slice(_position, lengthInt);
        _position += lengthInt;
        return result;
    }

    public byte[] ReadStringAsBytes()
    {
        return ReadStringAsSpan().ToArray();
    }

    public BigInteger ReadMpInt()
    {
        var data = ReadStringAsSpan();
        // A zero-length mpint is the SSH encoding of zero.
        if (data.Length == 0)
            return BigInteger.Zero;

        // First byte indicates sign: 0x00 for positive, 0x80 for negative
        if ((data[0] & 0x80) != 0)
            throw new NotSupportedException("Negative mpint values are not supported");

        // Convert to BigInteger (big-endian, unsigned)
        var bytes = new byte[data.Length];
        for (int i = 0; i < data.Length; i++)
        {
            // The input is big-endian, while BigInteger's byte constructor reads little-endian
            // two's complement, so the bytes are reversed. With the top bit known to be clear, the
            // result is non-negative; for example, 00 FF reverses to FF 00 and gives 255.
            bytes[i] = data[data.Length - 1 - i]; // Reverse for BigInteger
        }

        return new BigInteger(bytes);
    }

    public ReadOnlySpan<byte> ReadBytes(int length)
    {
        if (_position + length > _buffer.Length)
            throw new InvalidOperationException("Unexpected end of buffer");

        var result = _buffer.Slice(_position, length);
        _position += length;
        return result;
    }

    public int PeekByte()
    {
        if (_position >= _buffer.Length)
            return -1;

        return _buffer[_position];
    }

    /// <summary>Reads a name-list (RFC 4251 §5): a string of comma-separated names.</summary>
    public string[] ReadNameList()
    {
        var list = ReadString();
        // An empty string gives an empty array rather than one empty name, while "a,b" gives two
        // names.
        return list.Length == 0 ? [] : list.Split(',');
    }

    /// <summary>Reads all bytes not read yet.</summary>
    public ReadOnlySpan<byte> ReadRemainingBytes()
    {
        return ReadBytes(Remaining);
    }
}

/// <summary>
/// Provides SSH-specific binary write operations.
/// </summary>
internal ref struct SshDataWriter
{
    private Span<byte> _buffer;
    private int _position;

    public SshDataWriter(Span<byte> buffer)
    {
        _buffer = buffer;
        _position = 0;
    }

    /// <summary>Number of bytes written so far.</summary>
    public int BytesWritten => _position;

    public ReadOnlySpan<byte> WrittenSpan => _buffer.Slice(0, _position);

    public void WriteByte(byte value)
    {
        if (_position >= _buffer.Length)
            throw new InvalidOperationException("Buffer overflow");

        _buffer[_position++] = value;
    }

    public void WriteUInt32(uint value)
    {
        if (_position + 4 > _buffer.Length)
            throw new InvalidOperationException("Buffer overflow");

        BinaryPrimitives.WriteUInt32BigEndian(_buffer.Slice(_position, 4), value);
        _position += 4;
    }

    public void WriteBoolean(bool value)
    {
        WriteByte((byte)(value ? 1 : 0));
    }

    public void WriteString(string? value)
    {
        if (value == null)
        {
            // A null value is written as an empty string, which is just a zero length prefix.
            WriteUInt32(0);
            return;
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        WriteUInt32((uint)bytes.Length);

        if (_position + bytes.Length > _buffer.Length)
            throw new InvalidOperationException("Buffer overflow");

        bytes.CopyTo(_buffer.Slice(_position));
        _position += bytes.Length;
    }

    public void WriteString(scoped ReadOnlySpan<byte> data)
    {
        WriteUInt32((uint)data.Length);

        if (_position + data.Length > _buffer.Length)
            throw new InvalidOperationException("Buffer overflow");

        data.CopyTo(_buffer.Slice(_position));
        _position += data.Length;
    }

    public void WriteMpInt(BigInteger value)
    {
        if (value.IsZero)
        {
            WriteUInt32(0);
            return;
        }

        // ToByteArray is little-endian two's complement and already adds a 0x00 top byte for
        // positive values whose high bit is set. For example, 128 gives 80 00, which reverses to
        // 00 80 with length 2, while -1 gives FF with length 1.
        var bytes = value.ToByteArray();
        Array.Reverse(bytes); // BigInteger is little-endian, SSH wants big-endian

        // If the most significant bit is set and it's positive, we need to add an extra byte
        if ((bytes[0] & 0x80) != 0 && value.Sign >= 0)
        {
            WriteUInt32((uint)(bytes.Length + 1));
            WriteByte(0);
        }
        else
        {
            WriteUInt32((uint)bytes.Length);
        }

        if (_position + bytes.Length > _buffer.Length)
            throw new InvalidOperationException("Buffer overflow");

        bytes.CopyTo(_buffer.Slice(_position));
        _position += bytes.Length;
    }

    /// <summary>Writes bytes as they are (no length prefix).</summary>
    public void WriteRaw(scoped ReadOnlySpan<byte> data)
    {
        if (_position + data.Length > _buffer.Length)
            throw new InvalidOperationException("Buffer overflow");

        data.CopyTo(_buffer.Slice(_position));
        _position += data.Length;
    }

    /// <summary>Writes a name-list (RFC 4251 §5): the names joined by commas, as a string.</summary>
    public void WriteNameList(string[] names)
    {
        WriteString(string.Join(",", names));
    }

    public byte[] ToArray()
    {
        // Only the written prefix is copied, so the spare bytes in an oversized buffer, as in the
        // RSA blob code, never reach the result.
        return _buffer.Slice(0, _position).ToArray();
    }
}
