/*
 * Holds the fields of one attribute block. Each field is nullable, so null means the field was not
 * sent. SftpDataReader fills both Flags and the values. SftpDataWriter reads only the values and
 * computes its own flags. The type checks prefer the version 4+ FileType. When it is absent they
 * fall back to the file-type bits (mode & 0xF000) of Permissions, and PermissionBits keeps only
 * the low 12 bits. The factory methods set one value together with its matching flag.
 */
namespace ZaltaBex.Sftp;

/// <summary>
/// Represents SFTP file attributes for protocol version 3 and for version 4 and later.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Protocol Versions:</strong>
/// </para>
/// <list type="bullet">
/// <item><description>v3: 32-bit flags with size, UID/GID, permissions, times, and extensions</description></item>
/// <item><description>v4+: Additional file type, owner/group, and separate time fields</description></item>
/// <item><description>v5+: Subsecond timestamps</description></item>
/// <item><description>v6+: Allocation size and change time</description></item>
/// </list>
/// </remarks>
public sealed class SftpFileAttributes
{
    /// <summary>
    /// Gets or sets the validity flags determining which fields are present in the attribute structure.
    /// </summary>
    /// <value>
    /// Flags indicating which attribute fields are valid and should be serialized/deserialized.
    /// </value>
    public SftpFileAttributeFlags Flags { get; set; }

    /// <summary>
    /// Gets or sets the file type (v4+ only).
    /// </summary>
    /// <value>
    /// The file type, or null if not present.
    /// </value>
    public SftpFileType? FileType { get; set; }

    /// <summary>
    /// Gets or sets the file size in bytes.
    /// </summary>
    /// <value>
    /// The total size of the file in bytes. May be null if size is not known or unavailable.
    /// </value>
    public ulong? Size { get; set; }

    /// <summary>
    /// Gets or sets the allocated size in bytes (v6+ only).
    /// </summary>
    /// <value>
    /// The actual allocated disk space for the file, which may differ from logical size.
    /// </value>
    public ulong? AllocationSize { get; set; }

    /// <summary>
    /// Gets or sets the numeric user ID (v3 only).
    /// </summary>
    /// <value>
    /// The POSIX UID of the file owner. Valid only when <see cref="SftpFileAttributeFlags.UidGid"/> flag is set.
    /// </value>
    public uint? Uid { get; set; }

    /// <summary>
    /// Gets or sets the numeric group ID (v3 only).
    /// </summary>
    /// <value>
    /// The POSIX GID of the file owner. Valid only when <see cref="SftpFileAttributeFlags.UidGid"/> flag is set.
    /// </value>
    public uint? Gid { get; set; }

    /// <summary>
    /// Gets or sets the user name (v4+ only).
    /// </summary>
    /// <value>
    /// The owner name. Valid only when <see cref="SftpFileAttributeFlags.OwnerGroup"/> flag is set.
    /// </value>
    public string? Owner { get; set; }

    /// <summary>
    /// Gets or sets the group name (v4+ only).
    /// </summary>
    /// <value>
    /// The group name. Valid only when <see cref="SftpFileAttributeFlags.OwnerGroup"/> flag is set.
    /// </value>
    public string? Group { get; set; }

    /// <summary>
    /// Gets or sets the POSIX permissions.
    /// </summary>
    /// <value>
    /// The file permissions as POSIX bits. Valid only when <see cref="SftpFileAttributeFlags.Permissions"/> flag is set.
    /// </value>
    public uint? Permissions { get; set; }

    /// <summary>
    /// Gets or sets the last access timestamp.
    /// </summary>
    /// <value>
    /// The last time the file was accessed. Valid only when <see cref="SftpFileAttributeFlags.AccessModifyTime"/> flag is set.
    /// </value>
    public DateTimeOffset? AccessTime { get; set; }

    /// <summary>
    /// Gets or sets the last modification timestamp.
    /// </summary>
    /// <value>
    /// The last time the file content was modified.
    /// </value>
    public DateTimeOffset? ModifyTime { get; set; }

    /// <summary>
    /// Gets or sets the creation timestamp (v4+ only).
    /// </summary>
    /// <value>
    /// The time the file was created. Valid only when <see cref="SftpFileAttributeFlags.CreateTime"/> flag is set.
    /// </value>
    public DateTimeOffset? CreateTime { get; set; }

    /// <summary>
    /// Gets or sets the attribute modification timestamp (v6+ only).
    /// </summary>
    /// <value>
    /// The time the file's attributes were last modified. Valid only when <see cref="SftpFileAttributeFlags.ChangeTime"/> flag is set.
    /// </value>
    public DateTimeOffset? ChangeTime { get; set; }

    /// <summary>
    /// Gets or sets extended attribute extensions.
    /// </summary>
    /// <value>
    /// A dictionary mapping extension names to their raw binary data. Valid only when <see cref="SftpFileAttributeFlags.Extended"/> flag is set.
    /// </value>
    public Dictionary<string, byte[]>? ExtendedAttributes { get; set; }

    /// <summary>
    /// Gets a value indicating whether this file entry represents a directory.
    /// </summary>
    /// <remarks>
    /// Determined from <see cref="SftpFileAttributes.FileType"/> (v4+) or by checking the Unix directory
    /// file mode bits in <see cref="SftpFileAttributes.Permissions"/> (v3 fallback).
    /// </remarks>
    /// <returns>True if this is a directory; otherwise, false.</returns>
    public bool IsDirectory
    {
        get
        {
            // When present, FileType takes priority over Permissions, even if the two disagree.
            if (FileType.HasValue)
            {
                return FileType.Value == SftpFileType.Directory;
            }

            if (Permissions.HasValue)
            {
                // The mode bits 0x4000 mark a directory. Example: 0x41ED & 0xF000 = 0x4000, so
                // this returns true, while PermissionBits of the same value is 0x1ED (octal 755).
                return (Permissions.Value & 0xF000) == 0x4000;
            }

            // With neither a file type nor a permissions value, the type is unknown and all three
            // checks return false.
            return false;
        }
    }

    /// <summary>
    /// Gets a value indicating whether this file entry represents a regular file.
    /// </summary>
    /// <remarks>
    /// Determined from <see cref="SftpFileAttributes.FileType"/> (v4+) or by checking the Unix regular file
    /// file mode bits in <see cref="SftpFileAttributes.Permissions"/> (v3 fallback).
    /// </remarks>
    /// <returns>True if this is a regular file; otherwise, false.</returns>
    public bool IsRegularFile
    {
        get
        {
            if (FileType.HasValue)
            {
                return FileType.Value == SftpFileType.Regular;
            }

            if (Permissions.HasValue)
            {
                // The mode bits 0x8000 mark a regular file. Example: 0x81A4 & 0xF000 = 0x8000.
                return (Permissions.Value & 0xF000) == 0x8000;
            }

            return false;
        }
    }

    /// <summary>
    /// Gets a value indicating whether this file entry represents a symbolic link.
    /// </summary>
    /// <remarks>
    /// Determined from <see cref="SftpFileAttributes.FileType"/> (v4+) or by checking the Unix symlink
    /// file mode bits in <see cref="SftpFileAttributes.Permissions"/> (v3 fallback).
    /// </remarks>
    /// <returns>True if this is a symbolic link; otherwise, false.</returns>
    public bool IsSymbolicLink
    {
        get
        {
            if (FileType.HasValue)
            {
                return FileType.Value == SftpFileType.Symlink;
            }

            if (Permissions.HasValue)
            {
                // The mode bits 0xA000 mark a symbolic link. Because all 4 type bits are compared,
                // 0xA000 cannot also match the 0x8000 regular-file test.
                return (Permissions.Value & 0xF000) == 0xA000;
            }

            return false;
        }
    }

    /// <summary>
    /// Gets the permission bits of the POSIX mode.
    /// </summary>
    /// <value>
    /// The file permissions extracted from the POSIX permission bits (mode &amp; 0x0FFF).
    /// </value>
    public SftpPermissions PermissionBits => Permissions.HasValue ? (SftpPermissions)(Permissions.Value & 0x0FFF) : SftpPermissions.None;

    /// <summary>
    /// Initializes a new instance of the SftpFileAttributes class.
    /// </summary>
    public SftpFileAttributes()
    {
    }

    /// <summary>
    /// Creates file attributes with the specified size and no other attributes.
    /// </summary>
    /// <param name="size">The file size in bytes.</param>
    /// <returns>A new <see cref="SftpFileAttributes"/> instance with the specified size.</returns>
    public static SftpFileAttributes FromSize(ulong size)
    {
        // The flag is set to match the value. The writer ignores Flags, but code that inspects
        // them stays consistent.
        return new SftpFileAttributes
        {
            Flags = SftpFileAttributeFlags.Size,
            Size = size
        };
    }

    /// <summary>
    /// Creates file attributes with the specified permissions and no other attributes.
    /// </summary>
    /// <param name="permissions">The POSIX permissions.</param>
    /// <returns>A new <see cref="SftpFileAttributes"/> instance with the specified permissions.</returns>
    public static SftpFileAttributes FromPermissions(uint permissions)
    {
        return new SftpFileAttributes
        {
            Flags = SftpFileAttributeFlags.Permissions,
            Permissions = permissions
        };
    }

    /// <summary>
    /// Creates file attributes with the specified times and no other attributes.
    /// </summary>
    /// <param name="accessTime">The last access time.</param>
    /// <param name="modifyTime">The last modification time.</param>
    /// <returns>A new <see cref="SftpFileAttributes"/> instance with the specified times.</returns>
    public static SftpFileAttributes FromTimestamps(DateTimeOffset accessTime, DateTimeOffset modifyTime)
    {
        // Both times are set, because the version 3 writer emits the time pair only when both are
        // present.
        return new SftpFileAttributes
        {
            Flags = SftpFileAttributeFlags.AccessModifyTime,
            AccessTime = accessTime,
            ModifyTime = modifyTime
        };
    }
}
