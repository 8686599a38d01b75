/*
 * Writes protocol values into a caller-supplied span, front to back, from a single position that
 * BytesWritten and WrittenSpan expose. Every write checks the remaining capacity before it changes
 * anything, so a failed write throws InvalidOperationException and leaves the written bytes and
 * the position unchanged. The attribute writers compute the flags word from which properties have
 * values, not from SftpFileAttributes.Flags. They then emit the fields in the same order that
 * SftpDataReader parses them. WriteAttributes chooses the version 3 or version 4+ layout from the
 * negotiated version.
 */
using System.Buffers.Binary;
using System.Text;
using ZaltaBex.Primitives;

namespace ZaltaBex.Sftp;

/// <summary>
/// Provides ref struct-based writing of SFTP protocol data types into a byte buffer.
/// Supports binary strings, UTF-8 strings, 32/64-bit unsigned integers, boolean values, and file attributes.
/// All write methods throw when there is insufficient space in the buffer.
/// </summary>
public ref struct SftpDataWriter
{
    /// <summary>
    /// Span over the caller's memory. Bytes are written in place, and the span is never resized.
    /// </summary>
    private readonly Span<byte> _buffer;
    /// <summary>
    /// Count of bytes written so far. It only ever moves forward by the exact size of each value.
    /// </summary>
    private int _position;

    /// <summary>
    /// Initializes a new instance of the SftpDataWriter struct targeting the given buffer.
    /// </summary>
    /// <param name="buffer">The buffer to write into.</param>
    public SftpDataWriter(Span<byte> buffer)
    {
        _buffer = buffer;
        _position = 0;
    }

    /// <summary>
    /// Returns the number of bytes written to the buffer.
    /// </summary>
    public int BytesWritten => _position;

    /// <summary>
    /// Returns a span over only the bytes that have been written so far.
    /// </summary>
    public Span<byte> WrittenSpan => _buffer.Slice(0, _position);

    /// <summary>
    /// Returns the remaining capacity in the buffer.
    /// </summary>
    public int RemainingCapacity => _buffer.Length - _position;

    /// <summary>
    /// Writes a single byte to the buffer.
    /// </summary>
    /// <param name="value">The byte to write.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteByte(byte value)
    {
        if (RemainingCapacity < 1)
        {
            ThrowNotEnoughSpace(1);
        }

        // The capacity check above guarantees the index is within the buffer.
        _buffer[_position++] = value;
    }

    /// <summary>
    /// Writes a boolean value to the buffer (true = 1, false = 0).
    /// </summary>
    /// <param name="value">The boolean value to write.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteBoolean(bool value)
    {
        WriteByte(value ? (byte)1 : (byte)0);
    }

    /// <summary>
    /// Writes a 32-bit unsigned integer to the buffer in big-endian (network) byte order.
    /// </summary>
    /// <param name="value">The 32-bit unsigned integer to write.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteUInt32(uint value)
    {
        if (RemainingCapacity < 4)
        {
            ThrowNotEnoughSpace(4);
        }

        // The slice is exactly four bytes long, so the write cannot touch bytes beyond this field.
        BinaryHelpers.WriteUInt32BigEndian(_buffer.Slice(_position, 4), value);
        _position += 4;
    }

    /// <summary>
    /// Writes a 64-bit unsigned integer to the buffer in big-endian (network) byte order.
    /// </summary>
    /// <param name="value">The 64-bit unsigned integer to write.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteUInt64(ulong value)
    {
        if (RemainingCapacity < 8)
        {
            ThrowNotEnoughSpace(8);
        }

        BinaryHelpers.WriteUInt64BigEndian(_buffer.Slice(_position, 8), value);
        _position += 8;
    }

    /// <summary>
    /// Writes a 64-bit signed integer to the buffer in big-endian (network) byte order.
    /// </summary>
    /// <param name="value">The 64-bit signed integer to write.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteInt64(long value)
    {
        // Two's-complement reinterpretation. For example, -1 is written as eight 0xFF bytes, and
        // ReadInt64 restores it.
        WriteUInt64((ulong)value);
    }

    /// <summary>
    /// Writes raw bytes from the source span to the buffer.
    /// This does NOT include a length prefix - use <see cref="WriteBinaryString"/> for length-prefixed data.
    /// </summary>
    /// <param name="data">The bytes to write.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteBytes(ReadOnlySpan<byte> data)
    {
        // An empty span passes the check and writes nothing.
        if (RemainingCapacity < data.Length)
        {
            ThrowNotEnoughSpace(data.Length);
        }

        data.CopyTo(_buffer.Slice(_position));
        _position += data.Length;
    }

    /// <summary>
    /// Writes a length-prefixed binary string (RFC 4251 SSH_STRING format).
    /// The 4-byte big-endian length prefix is written first, followed by the raw data.
    /// </summary>
    /// <param name="data">The binary data to write.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteBinaryString(ReadOnlySpan<byte> data)
    {
        // The prefix and the data are checked together before anything is written, so a string
        // that does not fit leaves no orphaned length prefix behind.
        int requiredSpace = 4 + data.Length;

        if (RemainingCapacity < requiredSpace)
        {
            ThrowNotEnoughSpace(requiredSpace);
        }

        // The length counts data bytes only, not the 4-byte prefix.
        WriteUInt32((uint)data.Length);
        data.CopyTo(_buffer.Slice(_position));
        _position += data.Length;
    }

    /// <summary>
    /// Writes a length-prefixed UTF-8 string (RFC 4251 SSH_STRING format with UTF-8 encoding).
    /// <para>
    /// <b>Note:</b> SFTP protocol strings are specified in ISO-10646 UTF-8 per RFC draft,
    /// with no defined null-termination. The length prefix is used exclusively.
    /// Empty strings (null or empty) are encoded as a 4-byte zero length prefix (4 bytes total).
    /// </para>
    /// </summary>
    /// <param name="value">The string to write (null is treated as empty string).</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteString(string value)
    {
        // Handle empty or null strings by writing 4 zero bytes (length = 0)
        if (string.IsNullOrEmpty(value))
        {
            // Null and empty strings are written identically, so the reader gets string.Empty back
            // for both.
            WriteUInt32(0); // Length = 0, no data bytes follow
            return;
        }

        Encoding encoding = Encoding.UTF8;
        // The exact UTF-8 size is measured first because the prefix must carry the byte count, not
        // the character count. Example: "é" is 1 character but 2 bytes, so 6 bytes are needed in
        // total.
        int bytesNeeded = encoding.GetByteCount(value);

        int requiredSpace = 4 + bytesNeeded; // Exact: [4-byte length] + N data bytes

        if (RemainingCapacity < requiredSpace)
        {
            ThrowNotEnoughSpace(requiredSpace);
        }

        WriteUInt32((uint)bytesNeeded);

        // After the capacity check the destination has room for exactly bytesNeeded bytes, which
        // is what GetBytes writes.
        encoding.GetBytes(value, _buffer.Slice(_position));

        _position += bytesNeeded; // Advance by exact byte count
    }

    /// <summary>
    /// Writes raw bytes directly to the buffer without a length prefix.
    /// Use this when you need to write data that is not length-prefixed.
    /// </summary>
    /// <param name="data">The raw bytes to write.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteRaw(ReadOnlySpan<byte> data)
    {
        // Behaves exactly like WriteBytes: the bytes are copied with no length prefix.
        if (RemainingCapacity < data.Length)
        {
            ThrowNotEnoughSpace(data.Length);
        }

        data.CopyTo(_buffer.Slice(_position));
        _position += data.Length;
    }

    /// <summary>
    /// Writes SFTP v3 file attributes structure (RFC draft-ietf-secsh-filexfer-02).
    /// This structure includes optional flags followed by size, UID/GID, permissions, times, and extensions.
    /// </summary>
    /// <param name="attrs">The file attributes to write.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteAttributesV3(SftpFileAttributes attrs)
    {
        // The flags are derived from which properties have values. The Flags property on attrs is
        // not consulted, so setting a flag without its value writes nothing for it.
        var flags = SftpFileAttributeFlags.None;

        if (attrs.Size.HasValue)
        {
            flags |= SftpFileAttributeFlags.Size;
        }

        // The version 3 layout has one flag covering both ids. If only one id is set, neither is
        // written.
        if (attrs.Uid.HasValue && attrs.Gid.HasValue)
        {
            flags |= SftpFileAttributeFlags.UidGid;
        }

        if (attrs.Permissions.HasValue)
        {
            flags |= SftpFileAttributeFlags.Permissions;
        }

        // Access and modify times share one flag in this layout. If only one of them is set, no
        // times are written.
        if (attrs.AccessTime.HasValue && attrs.ModifyTime.HasValue)
        {
            flags |= SftpFileAttributeFlags.AccessModifyTime;
        }

        // An empty dictionary counts as absent, so an Extended flag with a zero count is never
        // produced.
        if (attrs.ExtendedAttributes is { Count: > 0 })
        {
            flags |= SftpFileAttributeFlags.Extended;
        }

        // Write flags first
        WriteUInt32((uint)flags);

        // Write fields in protocol order
        if ((flags & SftpFileAttributeFlags.Size) != 0)
            WriteUInt64(attrs.Size!.Value);

        if ((flags & SftpFileAttributeFlags.UidGid) != 0)
        {
            WriteUInt32(attrs.Uid!.Value);
            WriteUInt32(attrs.Gid!.Value);
        }

        if ((flags & SftpFileAttributeFlags.Permissions) != 0)
            WriteUInt32(attrs.Permissions!.Value);

        if ((flags & SftpFileAttributeFlags.AccessModifyTime) != 0)
        {
            // ToUnixTimeSeconds drops fractional seconds before the value is narrowed to 32 bits.
            WriteUInt32((uint)attrs.AccessTime!.Value.ToUnixTimeSeconds());
            WriteUInt32((uint)attrs.ModifyTime!.Value.ToUnixTimeSeconds());
        }

        if ((flags & SftpFileAttributeFlags.Extended) != 0)
        {
            // Pairs are written in the dictionary's enumeration order, each as a UTF-8 name
            // followed by a binary string.
            WriteUInt32((uint)attrs.ExtendedAttributes!.Count);
            foreach (KeyValuePair<string, byte[]> kvp in attrs.ExtendedAttributes)
            {
                WriteString(kvp.Key);
                WriteBinaryString(kvp.Value);
            }
        }
    }

    /// <summary>
    /// Writes SFTP v4+ file attributes structure (RFC draft-ietf-secsh-filexfer-04).
    /// This structure includes the file type field and additional fields per RFC draft-ietf-secsh-filexfer-04.
    /// </summary>
    /// <param name="attrs">The file attributes to write.</param>
    /// <param name="version">The negotiated SFTP protocol version (4 or higher).</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteAttributesV4(SftpFileAttributes attrs, int version)
    {
        // The version 4+ layout also writes a file-type byte after the flags, using Regular when
        // FileType is null. The flags are again derived from values, not from attrs.Flags.
        var flags = SftpFileAttributeFlags.None;

        if (attrs.Size.HasValue)
        {
            flags |= SftpFileAttributeFlags.Size;
        }

        // Allocation size is written only for version 6 and above. A value set for earlier
        // versions is dropped.
        if (version >= 6 && attrs.AllocationSize.HasValue)
        {
            flags |= SftpFileAttributeFlags.AllocationSize;
        }

        // Setting either name is enough for the flag. The missing name is then written as an empty
        // string, because the layout always carries both.
        if (!string.IsNullOrEmpty(attrs.Owner) || !string.IsNullOrEmpty(attrs.Group))
        {
            flags |= SftpFileAttributeFlags.OwnerGroup;
        }

        if (attrs.Permissions.HasValue)
        {
            flags |= SftpFileAttributeFlags.Permissions;
        }

        // Here the AccessModifyTime bit covers only the access time. ModifyTime has its own flag,
        // matching ReadAttributesV4.
        if (attrs.AccessTime.HasValue)
        {
            flags |= SftpFileAttributeFlags.AccessModifyTime;
        }

        if (attrs.CreateTime.HasValue)
        {
            flags |= SftpFileAttributeFlags.CreateTime;
        }

        if (attrs.ModifyTime.HasValue)
        {
            flags |= SftpFileAttributeFlags.ModifyTime;
        }

        // Change time is written only for version 6 and above, matching the reader's version gate.
        if (version >= 6 && attrs.ChangeTime.HasValue)
        {
            flags |= SftpFileAttributeFlags.ChangeTime;
        }

        if (attrs.ExtendedAttributes is { Count: > 0 })
        {
            flags |= SftpFileAttributeFlags.Extended;
        }

        // Write flags first
        WriteUInt32((uint)flags);

        // Write file type (always included in SFTPv4+ per RFC)
        WriteByte((byte)(attrs.FileType ?? SftpFileType.Regular));

        // Write fields in protocol order
        if ((flags & SftpFileAttributeFlags.Size) != 0)
            WriteUInt64(attrs.Size!.Value);

        if (version >= 6 && (flags & SftpFileAttributeFlags.AllocationSize) != 0)
            WriteUInt64(attrs.AllocationSize!.Value);

        if ((flags & SftpFileAttributeFlags.OwnerGroup) != 0)
        {
            // Owner and group must both be present once the flag is set, so a null name becomes an
            // empty string.
            WriteString(attrs.Owner ?? string.Empty);
            WriteString(attrs.Group ?? string.Empty);
        }

        if ((flags & SftpFileAttributeFlags.Permissions) != 0)
            WriteUInt32(attrs.Permissions!.Value);

        // Only whole seconds are written. SubsecondTimes is never set, so the reader expects no
        // nanosecond fields.
        if ((flags & SftpFileAttributeFlags.AccessModifyTime) != 0)
            WriteInt64(attrs.AccessTime!.Value.ToUnixTimeSeconds());

        if ((flags & SftpFileAttributeFlags.CreateTime) != 0)
            WriteInt64(attrs.CreateTime!.Value.ToUnixTimeSeconds());

        if ((flags & SftpFileAttributeFlags.ModifyTime) != 0)
            WriteInt64(attrs.ModifyTime!.Value.ToUnixTimeSeconds());

        // The version check repeats the one used when the flag was set, so the flag and the field
        // stay in step.
        if (version >= 6 && (flags & SftpFileAttributeFlags.ChangeTime) != 0)
            WriteInt64(attrs.ChangeTime!.Value.ToUnixTimeSeconds());

        if ((flags & SftpFileAttributeFlags.Extended) != 0)
        {
            // Extended pairs are written as in the version 3 layout, in dictionary enumeration
            // order.
            WriteUInt32((uint)attrs.ExtendedAttributes!.Count);
            foreach (KeyValuePair<string, byte[]> kvp in attrs.ExtendedAttributes)
            {
                WriteString(kvp.Key);
                WriteBinaryString(kvp.Value);
            }
        }
    }

    /// <summary>
    /// Writes file attributes for any protocol version to the buffer.
    /// Dispatches to <see cref="WriteAttributesV3"/> for version 0-3 or <see cref="WriteAttributesV4"/> for version 4+.
    /// </summary>
    /// <param name="attrs">The file attributes to write.</param>
    /// <param name="protocolVersion">The negotiated SFTP protocol version.</param>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteAttributes(SftpFileAttributes attrs, int protocolVersion)
    {
        // Versions below 4, including 0, use the version 3 layout.
        if (protocolVersion >= 4)
        {
            WriteAttributesV4(attrs, protocolVersion);
        }
        else
        {
            WriteAttributesV3(attrs);
        }
    }

    /// <summary>
    /// Writes an empty file attributes structure (flags = 0x00000000) to indicate no valid attribute fields follow.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when there is not enough space remaining.</exception>
    public void WriteEmptyAttributes()
    {
        // Writes a single zero flags word, 4 bytes, with no fields after it. The version 3 reader
        // turns this into attributes with every field null.
        WriteUInt32(0);
    }

    /// <summary>
    /// Throws an InvalidOperationException when there is not enough space in the buffer.
    /// </summary>
    /// <param name="required">The number of bytes required.</param>
    /// <exception cref="InvalidOperationException">Always thrown with a descriptive message.</exception>
    private void ThrowNotEnoughSpace(int required)
    {
        // RemainingCapacity is read at the point of failure, so the message shows the space that
        // was actually left.
        throw new InvalidOperationException(
            $"Not enough space in buffer. Required: {required} bytes, Available: {RemainingCapacity} bytes.");
    }
}
