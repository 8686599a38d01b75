/*
 * Reads protocol values from a byte span, front to back, one value per call, advancing a single
 * shared position. Every read first checks the remaining byte count. When there are too few bytes
 * it throws InvalidOperationException and leaves the position unchanged. Strings and byte runs
 * carry a 4-byte length prefix. ReadBinaryString returns a slice of the caller's buffer;
 * ReadBinaryStringAsArray and ReadString copy it. The attribute readers build an
 * SftpFileAttributes from a flags word followed by the fields that flag bits announce.
 * ReadAttributes chooses the version 3 layout or the version 4+ layout from the negotiated
 * version.
 */
using System.Buffers.Binary;
using System.Text;
using ZaltaBex.Primitives;

namespace ZaltaBex.Sftp;

/// <summary>
/// Provides ref struct-based reading of SFTP protocol data types from a byte buffer.
/// Supports binary strings, UTF-8 strings, 32/64-bit unsigned integers, boolean values, and file attributes.
/// </summary>
public ref struct SftpDataReader
{
    /// <summary>
    /// The span is borrowed, not copied, so the caller's buffer must stay unchanged while the
    /// reader or any span it returned is still in use.
    /// </summary>
    private readonly ReadOnlySpan<byte> _data;
    /// <summary>
    /// Index of the next unread byte. Each read checks Remaining before it advances, so the value
    /// stays between 0 and _data.Length.
    /// </summary>
    private int _position;

    /// <summary>
    /// Initializes a new instance of the SftpDataReader struct over the given data.
    /// </summary>
    /// <param name="data">The data buffer to read from.</param>
    public SftpDataReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _position = 0;
    }

    /// <summary>
    /// Returns the current read position within the buffer.
    /// </summary>
    public int Position => _position;

    /// <summary>
    /// Returns the remaining bytes available to read from the buffer.
    /// </summary>
    public int Remaining => _data.Length - _position;

    /// <summary>
    /// Reads a single byte from the buffer.
    /// </summary>
    /// <returns>The byte value at the current position.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there are not enough bytes remaining.</exception>
    public byte ReadByte()
    {
        // The bounds check comes first so that a short buffer produces the library's own
        // InvalidOperationException, not an indexing exception.
        if (Remaining < 1)
        {
            ThrowNotEnoughData(1);
        }

        return _data[_position++];
    }

    /// <summary>
    /// Reads a boolean value from the buffer (non-zero = true).
    /// </summary>
    /// <returns>True if the byte is non-zero; otherwise, false.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there are not enough bytes remaining.</exception>
    public bool ReadBoolean()
    {
        return ReadByte() != 0;
    }

    /// <summary>
    /// Reads a 32-bit unsigned integer from the buffer in big-endian (network) byte order.
    /// </summary>
    /// <returns>The 32-bit unsigned integer value.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there are not enough bytes remaining.</exception>
    public uint ReadUInt32()
    {
        // Checking before slicing means Slice never receives an out-of-range length, and a failed
        // read leaves the position where it was.
        if (Remaining < 4)
        {
            ThrowNotEnoughData(4);
        }

        // The slice is exactly four bytes long, so only the bytes of this field are decoded.
        uint value = BinaryHelpers.ReadUInt32BigEndian(_data.Slice(_position, 4));
        _position += 4;
        return value;
    }

    /// <summary>
    /// Reads a 64-bit unsigned integer from the buffer in big-endian (network) byte order.
    /// </summary>
    /// <returns>The 64-bit unsigned integer value.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there are not enough bytes remaining.</exception>
    public ulong ReadUInt64()
    {
        if (Remaining < 8)
        {
            ThrowNotEnoughData(8);
        }

        ulong value = BinaryHelpers.ReadUInt64BigEndian(_data.Slice(_position, 8));
        _position += 8;
        return value;
    }

    /// <summary>
    /// Reads a 64-bit signed integer from the buffer in big-endian (network) byte order.
    /// </summary>
    /// <returns>The 64-bit signed integer value.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there are not enough bytes remaining.</exception>
    public long ReadInt64()
    {
        // The cast keeps all 64 bits and reinterprets them as two's complement. For example,
        // 0xFFFFFFFFFFFFFFFF becomes -1, so times before 1970 survive the round trip.
        return (long)ReadUInt64();
    }

    /// <summary>
    /// Reads a length-prefixed binary string (RFC 4251 SSH_STRING format).
    /// The 4-byte big-endian length prefix is read first, followed by the raw data.
    /// </summary>
    /// <returns>A read-only span containing the binary string data.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the length exceeds int capacity or there are not enough bytes remaining.</exception>
    public ReadOnlySpan<byte> ReadBinaryString()
    {
        // The length prefix is consumed even when the check below later fails. In that case the
        // position has already moved 4 bytes.
        uint length = ReadUInt32();

        // Casting a length above int.MaxValue to int would give a negative number, so such lengths
        // are rejected before the cast.
        if (length > int.MaxValue)
        {
            ThrowStringTooLarge(length);
        }

        int intLength = (int)length;

        // Example: a prefix of 10 with only 6 bytes left fails here, reporting 10 required and 6
        // available.
        if (Remaining < intLength)
        {
            ThrowNotEnoughData(intLength);
        }

        // The result aliases the underlying buffer. Later reads do not overwrite it, but it is
        // only valid as long as that buffer is.
        ReadOnlySpan<byte> result = _data.Slice(_position, intLength);
        _position += intLength;
        return result;
    }

    /// <summary>
    /// Reads a length-prefixed binary string and returns it as a byte array.
    /// Unlike <see cref="ReadBinaryString"/>, this returns an array instead of a span.
    /// </summary>
    /// <returns>A new byte array containing the binary string data.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the length exceeds int capacity or there are not enough bytes remaining.</exception>
    public byte[] ReadBinaryStringAsArray()
    {
        // Copies the slice so the bytes outlive the buffer, which the extended-attribute
        // dictionaries need.
        return ReadBinaryString().ToArray();
    }

    /// <summary>
    /// Reads a length-prefixed UTF-8 string (RFC 4251 SSH_STRING format with UTF-8 encoding).
    /// <para>
    /// <b>Note:</b> SFTP protocol strings are specified in ISO-10646 UTF-8 per RFC draft,
    /// with no defined null-termination. The length prefix is used exclusively.
    /// Empty strings (length 0) are decoded as <see cref="string.Empty"/>.
    /// </para>
    /// </summary>
    /// <returns>A new string decoded as UTF-8 data.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the length exceeds int capacity or there are not enough bytes remaining.</exception>
    public string ReadString()
    {
        ReadOnlySpan<byte> data = ReadBinaryString();

        // A zero-length string returns string.Empty without calling the decoder.
        if (data.Length == 0)
        {
            return string.Empty;
        }

        // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing, so
        // malformed names still decode.
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Reads a SFTP v3 file attributes structure (RFC draft-ietf-secsh-filexfer-02).
    /// This structure includes optional flags followed by size, UID/GID, permissions, times, and extensions.
    /// </summary>
    /// <returns>A <see cref="SftpFileAttributes"/> object populated with the attributes present in the data.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there are not enough bytes remaining.</exception>
    public SftpFileAttributes ReadAttributesV3()
    {
        var attrs = new SftpFileAttributes();
        // The flags word decides which fields follow. Example: Size plus Permissions consumes 4 +
        // 8 + 4 = 16 bytes in total. The flags are also stored on the result.
        SftpFileAttributeFlags flags = (SftpFileAttributeFlags)ReadUInt32();
        attrs.Flags = flags;

        // Read the fields present according to the flags, in protocol order.
        if ((flags & SftpFileAttributeFlags.Size) != 0)
            attrs.Size = ReadUInt64();

        // In this layout, user and group are two numeric 32-bit ids read back to back.
        if ((flags & SftpFileAttributeFlags.UidGid) != 0)
        {
            attrs.Uid = ReadUInt32();
            attrs.Gid = ReadUInt32();
        }

        // Any file-type bits in the mode stay in this value. IsDirectory and the related
        // properties read them when no FileType is set.
        if ((flags & SftpFileAttributeFlags.Permissions) != 0)
            attrs.Permissions = ReadUInt32();

        // The version 3 layout stores access and modify times as unsigned 32-bit seconds, always
        // as a pair under one flag.
        if ((flags & SftpFileAttributeFlags.AccessModifyTime) != 0)
        {
            uint accessTime = ReadUInt32();
            uint modifyTime = ReadUInt32();
            // Any uint32 seconds value lies within DateTimeOffset's range, so these conversions
            // cannot throw.
            attrs.AccessTime = DateTimeOffset.FromUnixTimeSeconds(accessTime);
            attrs.ModifyTime = DateTimeOffset.FromUnixTimeSeconds(modifyTime);
        }

        // Each extended pair is a name string followed by a binary data string.
        if ((flags & SftpFileAttributeFlags.Extended) != 0)
        {
            uint count = ReadUInt32();
            // The initial capacity is clamped by GetExtendedCapacity, so a huge announced count
            // cannot force a large allocation before any pair is read.
            attrs.ExtendedAttributes = new Dictionary<string, byte[]>(GetExtendedCapacity(count));
            for (uint i = 0; i < count; i++)
            {
                // If the announced count exceeds what the data holds, a later ReadString throws
                // for lack of data.
                string typeName = ReadString();
                byte[] data = ReadBinaryStringAsArray();
                // The indexer overwrites entries, so when a name is repeated the last value wins.
                attrs.ExtendedAttributes[typeName] = data;
            }
        }

        // Fields whose flag bit is clear stay null on the result.
        return attrs;
    }

    /// <summary>
    /// Reads a SFTP v4+ file attributes structure (RFC draft-ietf-secsh-filexfer-04).
    /// This structure includes additional file type, allocation size, owner/group, and time field differences.
    /// </summary>
    /// <param name="version">The negotiated SFTP protocol version (4 or higher).</param>
    /// <returns>A <see cref="SftpFileAttributes"/> object populated with the attributes present in the data.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there are not enough bytes remaining.</exception>
    public SftpFileAttributes ReadAttributesV4(int version)
    {
        var attrs = new SftpFileAttributes();
        // In this layout, a single file-type byte directly follows the flags word and is always
        // consumed, whatever the flags say.
        SftpFileAttributeFlags flags = (SftpFileAttributeFlags)ReadUInt32();
        attrs.Flags = flags;

        // The file type is always present as a single byte following the flags word
        attrs.FileType = (SftpFileType)ReadByte();

        // Read the fields present according to the flags, in protocol order.
        if ((flags & SftpFileAttributeFlags.Size) != 0)
            attrs.Size = ReadUInt64();

        // Allocation size is parsed only for version 6 and above. For lower versions this bit is
        // ignored and no bytes are consumed for it.
        if (version >= 6 && (flags & SftpFileAttributeFlags.AllocationSize) != 0)
            attrs.AllocationSize = ReadUInt64();

        // Owner and group are UTF-8 name strings in this layout, not numeric ids, and are always
        // read as a pair.
        if ((flags & SftpFileAttributeFlags.OwnerGroup) != 0)
        {
            attrs.Owner = ReadString();
            attrs.Group = ReadString();
        }

        if ((flags & SftpFileAttributeFlags.Permissions) != 0)
            attrs.Permissions = ReadUInt32();

        if ((flags & SftpFileAttributeFlags.AccessModifyTime) != 0)
        {
            // The seconds are signed 64-bit. A value outside DateTimeOffset's range makes
            // FromUnixTimeSeconds throw ArgumentOutOfRangeException, not
            // InvalidOperationException.
            long accessTime = ReadInt64();
            uint accessNanoseconds = 0;

            // Per RFC: if SubsecondTimes flag, read extra uint32 for access time sub-second nanoseconds (always read to keep stream synchronised)
            if ((flags & SftpFileAttributeFlags.SubsecondTimes) != 0)
            {
                // The nanosecond field is present whenever the flag is set (version 4 defines it too).
                // Reading it whenever it is present keeps the following fields aligned.
                accessNanoseconds = ReadUInt32();
            }

            attrs.AccessTime = DateTimeOffset.FromUnixTimeSeconds(accessTime);
            // Nanoseconds become ticks by integer division by 100, because one tick is 100 ns. For
            // example, 500,000,000 ns becomes 5,000,000 ticks, which is 0.5 s. Anything below 100
            // ns is truncated.
            attrs.AccessTime = attrs.AccessTime.Value.AddTicks(accessNanoseconds / 100);
        }

        // The create time uses the same seconds-plus-optional-nanoseconds encoding as the access
        // time, under its own flag.
        if ((flags & SftpFileAttributeFlags.CreateTime) != 0)
        {
            long createTime = ReadInt64();
            uint createNanoseconds = 0;

            // Per RFC: if SubsecondTimes flag, read extra uint32 for create time sub-second nanoseconds (always read to keep stream synchronised)
            if ((flags & SftpFileAttributeFlags.SubsecondTimes) != 0)
            {
                createNanoseconds = ReadUInt32();
            }

            attrs.CreateTime = DateTimeOffset.FromUnixTimeSeconds(createTime);
            attrs.CreateTime = attrs.CreateTime.Value.AddTicks(createNanoseconds / 100);
        }

        // In this layout the modify time has its own flag, separate from the access time.
        if ((flags & SftpFileAttributeFlags.ModifyTime) != 0)
        {
            long modifyTime = ReadInt64();
            uint modifyNanoseconds = 0;

            // Per RFC: if SubsecondTimes flag, read extra uint32 for modify sub-second nanoseconds (always read to keep stream synchronised)
            if ((flags & SftpFileAttributeFlags.SubsecondTimes) != 0)
            {
                modifyNanoseconds = ReadUInt32();
            }

            attrs.ModifyTime = DateTimeOffset.FromUnixTimeSeconds(modifyTime);
            attrs.ModifyTime = attrs.ModifyTime.Value.AddTicks(modifyNanoseconds / 100);
        }

        // ChangeTime: only present for v6+ AND when ChangeTime flag is set
        if (version >= 6 && (flags & SftpFileAttributeFlags.ChangeTime) != 0)
        {
            // The version check is already part of the enclosing condition, so the nanosecond
            // check below tests only the flag.
            long changeTime = ReadInt64();
            uint changeNanoseconds = 0;

            // If SubsecondTimes flag is set, read extra uint32 for change sub-second nanoseconds (always read to keep stream synchronised)
            if ((flags & SftpFileAttributeFlags.SubsecondTimes) != 0)
            {
                changeNanoseconds = ReadUInt32();
            }

            attrs.ChangeTime = DateTimeOffset.FromUnixTimeSeconds(changeTime);
            attrs.ChangeTime = attrs.ChangeTime.Value.AddTicks(changeNanoseconds / 100);
        }

        if ((flags & SftpFileAttributeFlags.Extended) != 0)
        {
            // The extended pairs are parsed the same way as in the version 3 layout, including the
            // capacity clamp and last-wins handling of repeated names.
            uint count = ReadUInt32();
            attrs.ExtendedAttributes = new Dictionary<string, byte[]>(GetExtendedCapacity(count));
            for (uint i = 0; i < count; i++)
            {
                string typeName = ReadString();
                byte[] data = ReadBinaryStringAsArray();
                attrs.ExtendedAttributes[typeName] = data;
            }
        }

        return attrs;
    }

    /// <summary>
    /// Reads a file attributes structure for any protocol version.
    /// Dispatches to <see cref="ReadAttributesV3"/> for version 0-3 or <see cref="ReadAttributesV4"/> for version 4+.
    /// </summary>
    /// <param name="protocolVersion">The negotiated SFTP protocol version.</param>
    /// <returns>A <see cref="SftpFileAttributes"/> object populated with the attributes present in the data.</returns>
    /// <exception cref="InvalidOperationException">Thrown when there are not enough bytes remaining.</exception>
    public SftpFileAttributes ReadAttributes(int protocolVersion)
    {
        // Any version below 4, including 0 and negative values, uses the version 3 layout.
        return protocolVersion >= 4 ? ReadAttributesV4(protocolVersion) : ReadAttributesV3();
    }

    /// <summary>
    /// Skips the specified number of bytes in the buffer.
    /// </summary>
    /// <param name="count">The number of bytes to skip.</param>
    /// <exception cref="InvalidOperationException">Thrown when there are not enough bytes remaining.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when count is negative.</exception>
    public void Skip(int count)
    {
        // A negative count would move the position backwards, so it is rejected before the bounds
        // check.
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "Count cannot be negative.");
        }

        if (Remaining < count)
        {
            ThrowNotEnoughData(count);
        }

        _position += count;
    }

    /// <summary>
    /// Returns a read-only span containing all remaining unread bytes in the buffer.
    /// The position is advanced to the end of the buffer.
    /// </summary>
    /// <returns>A read-only span of the remaining data.</returns>
    public ReadOnlySpan<byte> ReadRemaining()
    {
        // At the end of the buffer this returns an empty span. Afterwards Remaining is 0, and any
        // further read throws.
        ReadOnlySpan<byte> remaining = _data.Slice(_position);
        _position = _data.Length;
        return remaining;
    }

    /// <summary>
    /// Returns the initial dictionary capacity for an extended attribute count,
    /// limited by the number of pairs (at least 8 bytes each) that the remaining data can hold.
    /// </summary>
    /// <param name="count">The announced number of extended attribute pairs.</param>
    /// <returns>A non-negative capacity.</returns>
    private int GetExtendedCapacity(uint count)
    {
        // Each pair needs at least 8 bytes, two empty length prefixes. Example: an announced count
        // of 1,000,000 with 80 bytes left gives a capacity of 10.
        return (int)Math.Min(count, (uint)(Remaining / 8));
    }

    /// <summary>
    /// Throws an InvalidOperationException when there are not enough bytes remaining.
    /// </summary>
    /// <param name="required">The number of bytes required.</param>
    /// <exception cref="InvalidOperationException">Always thrown with a descriptive message.</exception>
    private void ThrowNotEnoughData(int required)
    {
        // Remaining is read when the exception is built, so the message shows the bytes that were
        // actually left.
        throw new InvalidOperationException(
            $"Not enough data to read. Required: {required} bytes, Available: {Remaining} bytes.");
    }

    /// <summary>
    /// Throws an InvalidOperationException when a string length exceeds the maximum supported size.
    /// </summary>
    /// <param name="length">The oversized length value.</param>
    /// <exception cref="InvalidOperationException">Always thrown with a descriptive message.</exception>
    private void ThrowStringTooLarge(uint length)
    {
        throw new InvalidOperationException(
            $"String length {length} exceeds maximum supported size.");
    }
}
