/*
 * One method per SFTP version 3 request (draft-ietf-secsh-filexfer-02) and per OpenSSH extension
 * (OpenSSH's PROTOCOL file). Attributes use the version 3 layout. A status reply other than OK
 * becomes an exception: NoSuchFile gives SftpFileNotFoundException, PermissionDenied
 * SftpPermissionDeniedException, FileAlreadyExists SftpPathExistsException, anything else
 * SftpException.FromStatus. OpenSSH's version 3 server reports an existing target (mkdir, rename,
 * symlink, hard link, exclusive open) as a plain SSH_FX_FAILURE, so after such a failure the target
 * is looked up and, when it exists, SftpPathExistsException is thrown. Handles are opaque byte arrays.
 */
using System.Text;
using ZaltaBex.Primitives;

namespace ZaltaBex.Sftp;

/// <summary>
/// The SFTP version 3 requests and OpenSSH extensions over an <see cref="ISftpSession"/>.
/// </summary>
internal sealed class SftpOperations
{
    private const byte FxpOpen = 3, FxpClose = 4, FxpRead = 5, FxpWrite = 6, FxpLStat = 7, FxpFStat = 8, FxpSetStat = 9,
        FxpFSetStat = 10, FxpOpenDir = 11, FxpReadDir = 12, FxpRemove = 13, FxpMkDir = 14, FxpRmDir = 15,
        FxpRealPath = 16, FxpStat = 17, FxpRename = 18, FxpReadLink = 19, FxpSymLink = 20, FxpStatus = 101,
        FxpHandle = 102, FxpData = 103, FxpName = 104, FxpAttrs = 105, FxpExtended = 200, FxpExtendedReply = 201;

    private readonly ISftpSession _session;

    /// <summary>
    /// Initializes a new instance over an initialised session.
    /// </summary>
    /// <param name="session">The SFTP session.</param>
    public SftpOperations(ISftpSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>Opens a file (SSH_FXP_OPEN) and returns its handle.</summary>
    public async ValueTask<byte[]> OpenAsync(string path, SftpOpenFlags flags, SftpFileAttributes? attrs = null, CancellationToken ct = default)
    {
        var reply = await SendAsync(FxpOpen, FxpHandle, path, MaxStringSize(path) + 4 + MaxAttributesSize(attrs), (ref SftpDataWriter w) =>
        {
            w.WriteString(path);
            w.WriteUInt32((uint)flags);
            w.WriteAttributesV3(attrs ?? new SftpFileAttributes());
        }, ct, (flags & SftpOpenFlags.Exclusive) != 0 ? path : null).ConfigureAwait(false);
        return new SftpDataReader(reply!.AsSpan(5)).ReadBinaryStringAsArray();
    }

    /// <summary>Opens a directory for listing (SSH_FXP_OPENDIR) and returns its handle.</summary>
    public async ValueTask<byte[]> OpenDirAsync(string path, CancellationToken ct)
    {
        var reply = await PathAsync(FxpOpenDir, FxpHandle, path, ct).ConfigureAwait(false);
        return new SftpDataReader(reply!.AsSpan(5)).ReadBinaryStringAsArray();
    }

    /// <summary>Reads the next batch of directory entries (SSH_FXP_READDIR); null at the end of the listing.</summary>
    public async ValueTask<SftpDirectoryEntry[]?> ReadDirAsync(byte[] handle, CancellationToken ct)
    {
        var reply = await HandleAsync(FxpReadDir, FxpName, handle, ct).ConfigureAwait(false);
        if (reply is null)
        {
            return null;
        }

        var reader = new SftpDataReader(reply.AsSpan(5));
        var entries = new SftpDirectoryEntry[reader.ReadUInt32()];
        for (int i = 0; i < entries.Length; i++)
        {
            entries[i] = new SftpDirectoryEntry(reader.ReadString(), reader.ReadString(), reader.ReadAttributesV3());
        }

        return entries;
    }

    /// <summary>Closes a file or directory handle (SSH_FXP_CLOSE).</summary>
    public async ValueTask CloseAsync(byte[] handle, CancellationToken ct) =>
        await HandleAsync(FxpClose, FxpStatus, handle, ct).ConfigureAwait(false);

    /// <summary>
    /// Reads up to <paramref name="buffer"/>.Length bytes at <paramref name="offset"/> (SSH_FXP_READ); 0 at end of file.
    /// </summary>
    public async ValueTask<int> ReadAsync(byte[] handle, long offset, Memory<byte> buffer, CancellationToken ct)
    {
        var reply = await SendAsync(FxpRead, FxpData, null, 16 + handle.Length, (ref SftpDataWriter w) =>
        {
            w.WriteBinaryString(handle);
            w.WriteUInt64((ulong)offset);
            w.WriteUInt32((uint)buffer.Length);
        }, ct).ConfigureAwait(false);
        if (reply is null)
        {
            return 0;
        }

        var data = new SftpDataReader(reply.AsSpan(5)).ReadBinaryString();
        data.CopyTo(buffer.Span);
        return data.Length;
    }

    /// <summary>Writes data at <paramref name="offset"/> (SSH_FXP_WRITE).</summary>
    public async ValueTask WriteAsync(byte[] handle, long offset, ReadOnlyMemory<byte> data, CancellationToken ct) =>
        await SendAsync(FxpWrite, FxpStatus, null, 16 + handle.Length + data.Length, (ref SftpDataWriter w) =>
        {
            w.WriteBinaryString(handle);
            w.WriteUInt64((ulong)offset);
            w.WriteBinaryString(data.Span);
        }, ct).ConfigureAwait(false);

    /// <summary>Gets the attributes of an open handle (SSH_FXP_FSTAT).</summary>
    public async ValueTask<SftpFileAttributes> FStatAsync(byte[] handle, CancellationToken ct) =>
        Attributes(await HandleAsync(FxpFStat, FxpAttrs, handle, ct).ConfigureAwait(false));

    /// <summary>Sets the attributes of an open handle (SSH_FXP_FSETSTAT).</summary>
    public async ValueTask FSetStatAsync(byte[] handle, SftpFileAttributes attrs, CancellationToken ct) =>
        await SendAsync(FxpFSetStat, FxpStatus, null, 4 + handle.Length + MaxAttributesSize(attrs), (ref SftpDataWriter w) =>
        {
            w.WriteBinaryString(handle);
            w.WriteAttributesV3(attrs);
        }, ct).ConfigureAwait(false);

    /// <summary>Gets the attributes of a path, following symbolic links (SSH_FXP_STAT).</summary>
    public async ValueTask<SftpFileAttributes> StatAsync(string path, CancellationToken ct) =>
        Attributes(await PathAsync(FxpStat, FxpAttrs, path, ct).ConfigureAwait(false));

    /// <summary>Gets the attributes of a path without following symbolic links (SSH_FXP_LSTAT).</summary>
    public async ValueTask<SftpFileAttributes> LStatAsync(string path, CancellationToken ct) =>
        Attributes(await PathAsync(FxpLStat, FxpAttrs, path, ct).ConfigureAwait(false));

    /// <summary>Sets the attributes of a path (SSH_FXP_SETSTAT).</summary>
    public async ValueTask SetStatAsync(string path, SftpFileAttributes attrs, CancellationToken ct) =>
        await SendAsync(FxpSetStat, FxpStatus, path, MaxStringSize(path) + MaxAttributesSize(attrs), (ref SftpDataWriter w) =>
        {
            w.WriteString(path);
            w.WriteAttributesV3(attrs);
        }, ct).ConfigureAwait(false);

    /// <summary>Removes a file (SSH_FXP_REMOVE).</summary>
    public async ValueTask RemoveAsync(string path, CancellationToken ct) =>
        await PathAsync(FxpRemove, FxpStatus, path, ct).ConfigureAwait(false);

    /// <summary>
    /// Renames a file or directory (SSH_FXP_RENAME). Version 3 fails when the target exists, so
    /// <see cref="SftpRenameFlags.Overwrite"/> uses posix-rename@openssh.com when the server offers it.
    /// </summary>
    public async ValueTask RenameAsync(string oldPath, string newPath, SftpRenameFlags flags, CancellationToken ct)
    {
        if ((flags & SftpRenameFlags.Overwrite) != 0 && _session.SupportsExtension("posix-rename@openssh.com"))
        {
            await PosixRenameAsync(oldPath, newPath, ct).ConfigureAwait(false);
            return;
        }

        await TwoPathsAsync(FxpRename, null, oldPath, newPath, ct, newPath).ConfigureAwait(false);
    }

    /// <summary>Resolves a path to its canonical absolute form (SSH_FXP_REALPATH).</summary>
    public async ValueTask<string> RealPathAsync(string path, CancellationToken ct) =>
        FirstName(await PathAsync(FxpRealPath, FxpName, path, ct).ConfigureAwait(false));

    /// <summary>Creates a directory (SSH_FXP_MKDIR).</summary>
    public async ValueTask MkDirAsync(string path, SftpFileAttributes? attrs = null, CancellationToken ct = default) =>
        await SendAsync(FxpMkDir, FxpStatus, path, MaxStringSize(path) + MaxAttributesSize(attrs), (ref SftpDataWriter w) =>
        {
            w.WriteString(path);
            w.WriteAttributesV3(attrs ?? new SftpFileAttributes());
        }, ct, path).ConfigureAwait(false);

    /// <summary>Removes an empty directory (SSH_FXP_RMDIR).</summary>
    public async ValueTask RmDirAsync(string path, CancellationToken ct) =>
        await PathAsync(FxpRmDir, FxpStatus, path, ct).ConfigureAwait(false);

    /// <summary>
    /// Creates a symbolic link at <paramref name="linkPath"/> to <paramref name="targetPath"/> (SSH_FXP_SYMLINK).
    /// OpenSSH's sftp-server takes the two paths in reversed order: target first, then link (OpenSSH PROTOCOL, 4.1).
    /// </summary>
    public async ValueTask SymLinkAsync(string linkPath, string targetPath, CancellationToken ct) =>
        await TwoPathsAsync(FxpSymLink, null, targetPath, linkPath, ct, linkPath).ConfigureAwait(false);

    /// <summary>Reads the target of a symbolic link (SSH_FXP_READLINK).</summary>
    public async ValueTask<string> ReadLinkAsync(string path, CancellationToken ct) =>
        FirstName(await PathAsync(FxpReadLink, FxpName, path, ct).ConfigureAwait(false));

    /// <summary>Gets file system statistics (statvfs@openssh.com).</summary>
    public async ValueTask<SftpStatVfs> StatVfsAsync(string path, CancellationToken ct)
    {
        const string name = "statvfs@openssh.com";
        var reply = await SendAsync(FxpExtended, FxpExtendedReply, path, MaxStringSize(name) + MaxStringSize(path), (ref SftpDataWriter w) =>
        {
            w.WriteString(name);
            w.WriteString(path);
        }, ct).ConfigureAwait(false);
        var reader = new SftpDataReader(reply!.AsSpan(5));
        return new SftpStatVfs
        {
            BlockSize = reader.ReadUInt64(),
            FragmentSize = reader.ReadUInt64(),
            Blocks = reader.ReadUInt64(),
            FreeBlocks = reader.ReadUInt64(),
            AvailableBlocks = reader.ReadUInt64(),
            Files = reader.ReadUInt64(),
            FreeFiles = reader.ReadUInt64(),
            AvailableFiles = reader.ReadUInt64(),
            FileSystemId = reader.ReadUInt64(),
            Flags = reader.ReadUInt64(),
            MaxNameLength = reader.ReadUInt64(),
        };
    }

    /// <summary>Creates a hard link <paramref name="newPath"/> to <paramref name="existingPath"/> (hardlink@openssh.com).</summary>
    public async ValueTask HardLinkAsync(string existingPath, string newPath, CancellationToken ct) =>
        await TwoPathsAsync(FxpExtended, "hardlink@openssh.com", existingPath, newPath, ct, newPath).ConfigureAwait(false);

    /// <summary>Renames with POSIX semantics, replacing an existing target (posix-rename@openssh.com).</summary>
    public async ValueTask PosixRenameAsync(string oldPath, string newPath, CancellationToken ct) =>
        await TwoPathsAsync(FxpExtended, "posix-rename@openssh.com", oldPath, newPath, ct).ConfigureAwait(false);

    /// <summary>
    /// Sends a request and checks the reply. Returns the reply (type, id, fields) when it has the expected type,
    /// or null for an OK status when a status is expected and for an EOF status to READ/READDIR.
    /// Any other status becomes an exception; <paramref name="existsPath"/> names the path whose existence turns
    /// SSH_FX_FAILURE into <see cref="SftpPathExistsException"/>.
    /// </summary>
    private async ValueTask<byte[]?> SendAsync(byte type, byte expected, string? path, int capacity, SftpBodyWriter body,
        CancellationToken ct, string? existsPath = null)
    {
        var reply = await _session.RequestAsync(type, capacity, body, ct).ConfigureAwait(false);
        if (reply[0] != FxpStatus)
        {
            return reply[0] == expected
                ? reply
                : throw new SftpException($"Unexpected SFTP reply type {reply[0]} to request type {type}.", SftpStatusCode.BadMessage);
        }

        var code = (SftpStatusCode)BinaryHelpers.ReadUInt32BigEndian(reply.AsSpan(5));
        if ((code == SftpStatusCode.Ok && expected == FxpStatus) || (code == SftpStatusCode.Eof && type is FxpRead or FxpReadDir))
        {
            return null;
        }

        string? message = StatusMessage(reply);
        if (code == SftpStatusCode.Failure && existsPath != null && await ExistsAsync(existsPath, ct).ConfigureAwait(false))
        {
            throw new SftpPathExistsException(existsPath);
        }

        throw path is null ? SftpException.FromStatus(code, message) : code switch
        {
            SftpStatusCode.NoSuchFile => new SftpFileNotFoundException(path),
            SftpStatusCode.PermissionDenied => new SftpPermissionDeniedException(path),
            SftpStatusCode.FileAlreadyExists => new SftpPathExistsException(path),
            _ => SftpException.FromStatus(code, message),
        };
    }

    /// <summary>A request whose body is one path.</summary>
    private ValueTask<byte[]?> PathAsync(byte type, byte expected, string path, CancellationToken ct) =>
        SendAsync(type, expected, path, MaxStringSize(path), (ref SftpDataWriter w) => w.WriteString(path), ct);

    /// <summary>A request whose body is one handle.</summary>
    private ValueTask<byte[]?> HandleAsync(byte type, byte expected, byte[] handle, CancellationToken ct) =>
        SendAsync(type, expected, null, 4 + handle.Length, (ref SftpDataWriter w) => w.WriteBinaryString(handle), ct);

    /// <summary>A request (or, with <paramref name="extension"/>, an extended request) whose body is two paths, answered by a status.</summary>
    private ValueTask<byte[]?> TwoPathsAsync(byte type, string? extension, string first, string second, CancellationToken ct,
        string? existsPath = null) =>
        SendAsync(type, FxpStatus, first, (extension is null ? 0 : MaxStringSize(extension)) + MaxStringSize(first) + MaxStringSize(second), (ref SftpDataWriter w) =>
        {
            if (extension != null)
            {
                w.WriteString(extension);
            }

            w.WriteString(first);
            w.WriteString(second);
        }, ct, existsPath);

    /// <summary>Returns whether the path exists (without following a final symbolic link).</summary>
    private async ValueTask<bool> ExistsAsync(string path, CancellationToken ct)
    {
        try
        {
            await LStatAsync(path, ct).ConfigureAwait(false);
            return true;
        }
        catch (SftpException)
        {
            return false;
        }
    }

    private static SftpFileAttributes Attributes(byte[]? reply) => new SftpDataReader(reply!.AsSpan(5)).ReadAttributesV3();

    private static string FirstName(byte[]? reply)
    {
        var reader = new SftpDataReader(reply!.AsSpan(9)); // after type, id and the entry count
        return reader.ReadString();
    }

    private static string? StatusMessage(byte[] reply)
    {
        var reader = new SftpDataReader(reply.AsSpan(9)); // after type, id and the status code
        return reader.Remaining >= 4 ? reader.ReadString() : null;
    }

    /// <summary>Upper bound of the encoded size of a string.</summary>
    private static int MaxStringSize(string value) => 4 + Encoding.UTF8.GetMaxByteCount(value.Length);

    /// <summary>Upper bound of the encoded size of version 3 attributes.</summary>
    private static int MaxAttributesSize(SftpFileAttributes? attrs) =>
        36 + (attrs?.ExtendedAttributes?.Sum(e => MaxStringSize(e.Key) + 4 + e.Value.Length) ?? 0);
}
