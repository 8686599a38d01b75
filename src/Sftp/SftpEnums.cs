/*
 * The numeric codes of the SFTP protocol (draft-ietf-secsh-filexfer-02 for version 3; the later
 * drafts add the status codes above 8 and the attribute bits above 0x8). Values are the wire values.
 */
namespace ZaltaBex.Sftp;

/// <summary>
/// SFTP status codes carried by SSH_FXP_STATUS replies.
/// </summary>
public enum SftpStatusCode
{
    /// <summary>SSH_FX_OK: the operation succeeded.</summary>
    Ok = 0,
    /// <summary>SSH_FX_EOF: end of file, or no more directory entries.</summary>
    Eof = 1,
    /// <summary>SSH_FX_NO_SUCH_FILE: the file does not exist.</summary>
    NoSuchFile = 2,
    /// <summary>SSH_FX_PERMISSION_DENIED: the user lacks the permission.</summary>
    PermissionDenied = 3,
    /// <summary>SSH_FX_FAILURE: a failure with no more specific code.</summary>
    Failure = 4,
    /// <summary>SSH_FX_BAD_MESSAGE: a badly formatted packet or protocol incompatibility.</summary>
    BadMessage = 5,
    /// <summary>SSH_FX_NO_CONNECTION: there is no connection to the server.</summary>
    NoConnection = 6,
    /// <summary>SSH_FX_CONNECTION_LOST: the connection to the server was lost.</summary>
    ConnectionLost = 7,
    /// <summary>SSH_FX_OP_UNSUPPORTED: the server does not support the operation.</summary>
    OpUnsupported = 8,
    /// <summary>SSH_FX_INVALID_HANDLE: the handle is not valid.</summary>
    InvalidHandle = 9,
    /// <summary>SSH_FX_NO_SUCH_PATH: the path does not exist.</summary>
    NoSuchPath = 10,
    /// <summary>SSH_FX_FILE_ALREADY_EXISTS: the file already exists.</summary>
    FileAlreadyExists = 11,
    /// <summary>SSH_FX_WRITE_PROTECT: the file is on write-protected media.</summary>
    WriteProtect = 12,
    /// <summary>SSH_FX_NO_MEDIA: there is no media in the drive.</summary>
    NoMedia = 13,
    /// <summary>SSH_FX_NO_SPACE_ON_FILESYSTEM: the file system is full.</summary>
    NoSpaceOnFilesystem = 14,
    /// <summary>SSH_FX_QUOTA_EXCEEDED: the user's quota is exceeded.</summary>
    QuotaExceeded = 15,
    /// <summary>SSH_FX_UNKNOWN_PRINCIPAL: an unknown owner or group.</summary>
    UnknownPrincipal = 16,
    /// <summary>SSH_FX_LOCK_CONFLICT: the file is locked.</summary>
    LockConflict = 17,
    /// <summary>SSH_FX_DIR_NOT_EMPTY: the directory is not empty.</summary>
    DirNotEmpty = 18,
    /// <summary>SSH_FX_NOT_A_DIRECTORY: the path is not a directory.</summary>
    NotADirectory = 19,
    /// <summary>SSH_FX_INVALID_FILENAME: the file name is not valid.</summary>
    InvalidFilename = 20,
    /// <summary>SSH_FX_LINK_LOOP: too many symbolic links.</summary>
    LinkLoop = 21,
    /// <summary>SSH_FX_CANNOT_DELETE: the file cannot be deleted.</summary>
    CannotDelete = 22,
    /// <summary>SSH_FX_INVALID_PARAMETER: a parameter is out of range.</summary>
    InvalidParameter = 23,
    /// <summary>SSH_FX_FILE_IS_A_DIRECTORY: the path is a directory.</summary>
    FileIsADirectory = 24,
}

/// <summary>
/// Bits of the attribute flags word: each announces a field of the attribute block.
/// </summary>
[Flags]
public enum SftpFileAttributeFlags : uint
{
    /// <summary>No field present.</summary>
    None = 0,
    /// <summary>SSH_FILEXFER_ATTR_SIZE.</summary>
    Size = 0x00000001,
    /// <summary>SSH_FILEXFER_ATTR_UIDGID (version 3).</summary>
    UidGid = 0x00000002,
    /// <summary>SSH_FILEXFER_ATTR_PERMISSIONS.</summary>
    Permissions = 0x00000004,
    /// <summary>SSH_FILEXFER_ATTR_ACMODTIME (version 3; ACCESSTIME in version 4 and later).</summary>
    AccessModifyTime = 0x00000008,
    /// <summary>SSH_FILEXFER_ATTR_CREATETIME (version 4 and later).</summary>
    CreateTime = 0x00000010,
    /// <summary>SSH_FILEXFER_ATTR_MODIFYTIME (version 4 and later).</summary>
    ModifyTime = 0x00000020,
    /// <summary>SSH_FILEXFER_ATTR_OWNERGROUP (version 4 and later).</summary>
    OwnerGroup = 0x00000080,
    /// <summary>SSH_FILEXFER_ATTR_SUBSECOND_TIMES (version 5 and later).</summary>
    SubsecondTimes = 0x00000100,
    /// <summary>SSH_FILEXFER_ATTR_ALLOCATION_SIZE (version 6).</summary>
    AllocationSize = 0x00000400,
    /// <summary>SSH_FILEXFER_ATTR_CTIME (version 6).</summary>
    ChangeTime = 0x00008000,
    /// <summary>SSH_FILEXFER_ATTR_EXTENDED.</summary>
    Extended = 0x80000000,
}

/// <summary>
/// File types of the version 4 and later attribute block.
/// </summary>
public enum SftpFileType : byte
{
    /// <summary>SSH_FILEXFER_TYPE_REGULAR.</summary>
    Regular = 1,
    /// <summary>SSH_FILEXFER_TYPE_DIRECTORY.</summary>
    Directory = 2,
    /// <summary>SSH_FILEXFER_TYPE_SYMLINK.</summary>
    Symlink = 3,
}

/// <summary>
/// POSIX permission bits (mode &amp; 0x0FFF).
/// </summary>
[Flags]
public enum SftpPermissions : uint
{
    /// <summary>No permission bits.</summary>
    None = 0,
}

/// <summary>
/// Version 3 open flags (pflags) of SSH_FXP_OPEN.
/// </summary>
[Flags]
internal enum SftpOpenFlags : uint
{
    /// <summary>No flag.</summary>
    None = 0,
    /// <summary>SSH_FXF_READ: open for reading.</summary>
    Read = 0x01,
    /// <summary>SSH_FXF_WRITE: open for writing.</summary>
    Write = 0x02,
    /// <summary>SSH_FXF_APPEND: every write goes to the end of the file.</summary>
    Append = 0x04,
    /// <summary>SSH_FXF_CREAT: create the file if it does not exist.</summary>
    Create = 0x08,
    /// <summary>SSH_FXF_TRUNC: truncate an existing file to zero length.</summary>
    Truncate = 0x10,
    /// <summary>SSH_FXF_EXCL: fail if the file exists (needs Create).</summary>
    Exclusive = 0x20,
}

/// <summary>
/// Rename options.
/// </summary>
[Flags]
internal enum SftpRenameFlags
{
    /// <summary>Fail when the target exists.</summary>
    None = 0,
    /// <summary>Replace an existing target.</summary>
    Overwrite = 1,
}
