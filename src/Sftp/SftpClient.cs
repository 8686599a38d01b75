using System.Buffers;
using ZaltaBex.Client;
using ZaltaBex.Connection;

namespace ZaltaBex.Sftp;

/// <summary>
/// High-level SFTP client for file transfer operations.
/// </summary>
/// <remarks>
/// <para>
/// <b>Resource Management:</b>
/// This class implements IAsyncDisposable for graceful cleanup.
/// SFTP uses the "sftp" subsystem over an SSH channel.
/// </para>
/// </remarks>
public sealed class SftpClient : IAsyncDisposable
{
    private readonly ISftpSession _session;
    private readonly SftpOperations _operations;
    private readonly SftpCapabilities _capabilities;
    private bool _disposed;

    /// <summary>
    /// Default buffer size for file transfers (32KB).
    /// </summary>
    public const int DefaultBufferSize = 32768;

    /// <summary>
    /// Gets the protocol version negotiated with the SFTP server.
    /// </summary>
    /// <remarks>
    /// Currently only version 3 is supported.
    /// </remarks>
    public int ProtocolVersion => _session.ProtocolVersion;

    /// <summary>
    /// Gets a value indicating whether the SFTP session is connected.
    /// </summary>
    public bool IsConnected => !_disposed && _session.IsOpen;

    /// <summary>
    /// Gets the capabilities of the connected SFTP server.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Query this to discover which SFTP extensions the server supports,
    /// such as file-system statistics and hard links.
    /// </para>
    /// </remarks>
    public SftpCapabilities Capabilities => _capabilities;

    /// <summary>
    /// Internal constructor for creating SftpClient from an established session.
    /// </summary>
    /// <param name="session">The established SFTP session.</param>
    internal SftpClient(ISftpSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _operations = new SftpOperations(session);
        _capabilities = new SftpCapabilities(session);
    }

    /// <summary>
    /// Creates an SFTP client connection on an authenticated SSH client.
    /// </summary>
    /// <param name="sshClient">The authenticated SSH client to use for SFTP.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>An SFTP client for file operations.</returns>
    /// <exception cref="ArgumentNullException">If sshClient is null.</exception>
    /// <exception cref="InvalidOperationException">If SSH client is not authenticated.</exception>
    /// <exception cref="SftpException">If SFTP initialization fails.</exception>
    public static async ValueTask<SftpClient> ConnectAsync(SshClient sshClient, CancellationToken ct = default)
    {
        if (sshClient == null)
        {
            throw new ArgumentNullException(nameof(sshClient));
        }

        if (!sshClient.IsAuthenticated)
        {
            throw new InvalidOperationException("SSH client must be authenticated before creating SFTP client.");
        }

        // Open SFTP subsystem channel
        var channel = await sshClient.OpenSubsystemChannelAsync("sftp", ct).ConfigureAwait(false);

        try
        {
            // Create and initialize SFTP session
            var session = new SftpSession(channel);
            await session.InitializeAsync(ct).ConfigureAwait(false);

            return new SftpClient(session);
        }
        catch
        {
            await channel.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    #region File Stream Operations

    /// <summary>
    /// Opens a remote file and returns a stream for reading and/or writing.
    /// </summary>
    /// <param name="path">The remote file path.</param>
    /// <param name="mode">File open mode (how to open).</param>
    /// <param name="access">File access mode (read/write).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A SftpFileStream for the opened file.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If file does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpPathExistsException">If file exists and FileMode.CreateNew was specified.</exception>
    /// <exception cref="SftpException">If the SFTP operation fails.</exception>
    public async ValueTask<SftpFileStream> OpenFileAsync(
        string path,
        FileMode mode,
        FileAccess access,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // Convert .NET FileMode/FileAccess to SFTP flags
        var flags = ConvertToSftpFlags(mode, access);

        // Open the file
        var handle = await _operations.OpenAsync(path, flags, ct: ct).ConfigureAwait(false);

        // Determine capabilities
        bool canRead = (access & FileAccess.Read) != 0;
        bool canWrite = (access & FileAccess.Write) != 0;

        // Get the initial file size (also for write access: Length, Seek from End and Append need it)
        long initialLength = 0;
        if (mode != FileMode.Truncate && mode != FileMode.CreateNew)
        {
            try
            {
                var attrs = await _operations.FStatAsync(handle, ct).ConfigureAwait(false);
                if (attrs.Size.HasValue)
                {
                    initialLength = (long)attrs.Size.Value;
                }
            }
            catch
            {
                // Ignore stat failures - length will be 0
            }
        }

        var stream = new SftpFileStream(_operations, handle, canRead, canWrite, initialLength, DefaultBufferSize);
        stream.Position = mode == FileMode.Append ? initialLength : 0; // Append writes at the end
        return stream;
    }

    /// <summary>
    /// Opens a remote file for reading with default settings.
    /// </summary>
    /// <param name="path">The remote file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A SftpFileStream opened for reading.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="SftpFileNotFoundException">If file does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    public ValueTask<SftpFileStream> OpenReadAsync(string path, CancellationToken ct = default)
    {
        return OpenFileAsync(path, FileMode.Open, FileAccess.Read, ct);
    }

    /// <summary>
    /// Opens or creates a remote file for writing.
    /// </summary>
    /// <param name="path">The remote file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A SftpFileStream opened for writing.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    public ValueTask<SftpFileStream> OpenWriteAsync(string path, CancellationToken ct = default)
    {
        return OpenFileAsync(path, FileMode.Create, FileAccess.Write, ct);
    }

    /// <summary>
    /// Downloads a remote file to a local path.
    /// </summary>
    /// <param name="remotePath">The remote file path.</param>
    /// <param name="localPath">The local file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If paths are null.</exception>
    /// <exception cref="SftpFileNotFoundException">If remote file does not exist.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask DownloadFileAsync(string remotePath, string localPath, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // Open remote file for reading
        var remoteStream = await OpenReadAsync(remotePath, ct).ConfigureAwait(false);

        try
        {
            // Create local file
            using var localStream = new FileStream(localPath, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.None, DefaultBufferSize, FileOptions.Asynchronous);

            await CopyWithChunksAsync(remoteStream, localStream, DefaultBufferSize, ct).ConfigureAwait(false);
        }
        finally
        {
            await remoteStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Downloads a remote file to a local path with progress reporting.
    /// </summary>
    /// <param name="remotePath">The remote file path.</param>
    /// <param name="localPath">The local file path.</param>
    /// <param name="progress">Progress reporter for transfer updates.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If paths are null.</exception>
    /// <exception cref="SftpFileNotFoundException">If remote file does not exist.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask DownloadFileAsync(
        string remotePath,
        string localPath,
        IProgress<SftpTransferProgress>? progress,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // Open remote file for reading
        var remoteStream = await OpenReadAsync(remotePath, ct).ConfigureAwait(false);

        try
        {
            var totalBytes = remoteStream.Length;
            var fileName = Path.GetFileName(remotePath);

            // Create local file
            using var localStream = new FileStream(localPath, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.None, DefaultBufferSize, FileOptions.Asynchronous);

            await CopyWithProgressAsync(remoteStream, localStream, totalBytes, fileName, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            await remoteStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Uploads a local file to a remote path.
    /// </summary>
    /// <param name="localPath">The local file path.</param>
    /// <param name="remotePath">The remote file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If paths are null.</exception>
    /// <exception cref="FileNotFoundException">If local file does not exist.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask UploadFileAsync(string localPath, string remotePath, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        using var localStream = new FileStream(localPath, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read, DefaultBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);

        // Open remote file for writing
        var remoteStream = await OpenWriteAsync(remotePath, ct).ConfigureAwait(false);

        try
        {
            await CopyWithChunksAsync(localStream, remoteStream, DefaultBufferSize, ct).ConfigureAwait(false);
        }
        finally
        {
            await remoteStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Uploads a local file to a remote path with progress reporting.
    /// </summary>
    /// <param name="localPath">The local file path.</param>
    /// <param name="remotePath">The remote file path.</param>
    /// <param name="progress">Progress reporter for transfer updates.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If paths are null.</exception>
    /// <exception cref="FileNotFoundException">If local file does not exist.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask UploadFileAsync(
        string localPath,
        string remotePath,
        IProgress<SftpTransferProgress>? progress,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();

        using var localStream = new FileStream(localPath, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read, DefaultBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);

        var totalBytes = localStream.Length;
        var fileName = Path.GetFileName(localPath);

        // Open remote file for writing
        var remoteStream = await OpenWriteAsync(remotePath, ct).ConfigureAwait(false);

        try
        {
            await CopyWithProgressAsync(localStream, remoteStream, totalBytes, fileName, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            await remoteStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Downloads a remote file to a local stream.
    /// </summary>
    /// <param name="remotePath">The remote file path.</param>
    /// <param name="destination">The destination stream.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If parameters are null.</exception>
    /// <exception cref="SftpFileNotFoundException">If remote file does not exist.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask DownloadToStreamAsync(string remotePath, Stream destination, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var remoteStream = await OpenReadAsync(remotePath, ct).ConfigureAwait(false);

        try
        {
            await CopyWithChunksAsync(remoteStream, destination, DefaultBufferSize, ct).ConfigureAwait(false);
        }
        finally
        {
            await remoteStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Uploads from a local stream to a remote file.
    /// </summary>
    /// <param name="source">The source stream.</param>
    /// <param name="remotePath">The remote file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If parameters are null.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask UploadFromStreamAsync(Stream source, string remotePath, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var remoteStream = await OpenWriteAsync(remotePath, ct).ConfigureAwait(false);

        try
        {
            await CopyWithChunksAsync(source, remoteStream, DefaultBufferSize, ct).ConfigureAwait(false);
        }
        finally
        {
            await remoteStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads the entire remote file into memory as a byte array.
    /// </summary>
    /// <param name="path">The remote file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The file contents as a byte array.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="SftpFileNotFoundException">If file does not exist.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask<byte[]> ReadAllBytesAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var stream = await OpenReadAsync(path, ct).ConfigureAwait(false);

        try
        {
            var length = stream.Length;
            if (length > int.MaxValue)
            {
                throw new IOException($"File is too large to read into memory: {length} bytes");
            }

            var buffer = new byte[length];
            var offset = 0;

            while (offset < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                offset += read;
            }

            // The size from the server may be missing or too small (it stays 0 when the stat fails): read on to the end
            if (offset == buffer.Length)
            {
                using var rest = new MemoryStream();
                await stream.CopyToAsync(rest, ct).ConfigureAwait(false);
                if (rest.Length > 0)
                {
                    return [.. buffer, .. rest.ToArray()];
                }
            }

            // Trim if needed
            if (offset < buffer.Length)
            {
                var result = new byte[offset];
                Buffer.BlockCopy(buffer, 0, result, 0, offset);
                return result;
            }

            return buffer;
        }
        finally
        {
            await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Writes all bytes to a remote file.
    /// </summary>
    /// <param name="path">The remote file path.</param>
    /// <param name="data">The data to write.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If parameters are null.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask WriteAllBytesAsync(string path, byte[] data, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var stream = await OpenWriteAsync(path, ct).ConfigureAwait(false);

        try
        {
            await stream.WriteAsync(data, 0, data.Length, ct).ConfigureAwait(false);
        }
        finally
        {
            await stream.DisposeAsync();
        }
    }

    #endregion

    #region File Operations

    /// <summary>
    /// Deletes a file on the remote server.
    /// </summary>
    /// <param name="path">Path to the file to delete.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If file does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask DeleteFileAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _operations.RemoveAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Renames a file or directory on the remote server.
    /// </summary>
    /// <param name="oldPath">Current path of the file/directory.</param>
    /// <param name="newPath">New path for the file/directory.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If paths are null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If source does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpPathExistsException">If destination already exists.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask RenameAsync(string oldPath, string newPath, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _operations.RenameAsync(oldPath, newPath, SftpRenameFlags.None, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Renames a file or directory with overwrite option.
    /// </summary>
    /// <param name="oldPath">Current path of the file/directory.</param>
    /// <param name="newPath">New path for the file/directory.</param>
    /// <param name="overwrite">If true, overwrite destination if it exists.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If paths are null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If source does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpPathExistsException">If destination exists and overwrite is false.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask RenameAsync(string oldPath, string newPath, bool overwrite, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var flags = overwrite ? SftpRenameFlags.Overwrite : SftpRenameFlags.None;
        await _operations.RenameAsync(oldPath, newPath, flags, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets attributes for a file or directory by path.
    /// </summary>
    /// <param name="path">Path to the file or directory.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>File attributes.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If file does not exist.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask<SftpFileAttributes> GetAttributesAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        return await _operations.StatAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets attributes for a symbolic link (does NOT follow the link).
    /// </summary>
    /// <param name="path">Path to the symbolic link.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>File attributes of the link itself.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If link does not exist.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask<SftpFileAttributes> GetLinkAttributesAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        return await _operations.LStatAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets attributes for a file or directory.
    /// </summary>
    /// <param name="path">Path to the file or directory.</param>
    /// <param name="attrs">Attributes to set.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If parameters are null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If file does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask SetAttributesAsync(
        string path,
        SftpFileAttributes attrs,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _operations.SetStatAsync(path, attrs, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks if a file or directory exists at the specified path.
    /// </summary>
    /// <param name="path">Path to check.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if the path exists; otherwise false.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask<bool> ExistsAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        try
        {
            await _operations.StatAsync(path, ct).ConfigureAwait(false);
            return true;
        }
        catch (SftpFileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a path on the server to its absolute form.
    /// </summary>
    /// <param name="path">The path to resolve.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The resolved absolute path.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If path does not exist.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask<string> GetRealPathAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        return await _operations.RealPathAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the current working directory on the remote server.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The absolute path of the current working directory.</returns>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public ValueTask<string> GetWorkingDirectoryAsync(CancellationToken ct = default)
    {
        // In SFTP, "." represents the initial working directory
        // However, this is not guaranteed to be the actual CWD
        return GetRealPathAsync(".", ct);
    }

    /// <summary>
    /// Gets detailed information about a file or directory.
    /// </summary>
    /// <param name="path">Path to the file or directory.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>File information including path and attributes.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If file does not exist.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask<SftpFileInfo> GetFileInfoAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var attrs = await _operations.StatAsync(path, ct).ConfigureAwait(false);
        return new SftpFileInfo(path, attrs);
    }

    #endregion

    #region Directory Operations

    /// <summary>
    /// Creates a new directory on the remote server.
    /// </summary>
    /// <param name="path">Path for the new directory.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpPathExistsException">If directory already exists.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask CreateDirectoryAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _operations.MkDirAsync(path, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a new directory with specified permissions.
    /// </summary>
    /// <param name="path">Path for the new directory.</param>
    /// <param name="permissions">Unix-style permissions (e.g., 0755).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpPathExistsException">If directory already exists.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask CreateDirectoryAsync(string path, uint permissions, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var attrs = SftpFileAttributes.FromPermissions(permissions);
        await _operations.MkDirAsync(path, attrs, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes a directory on the remote server.
    /// </summary>
    /// <param name="path">Path to the directory to delete (must be empty).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If directory does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails (e.g., directory not empty).</exception>
    public async ValueTask DeleteDirectoryAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _operations.RmDirAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the contents of a directory.
    /// </summary>
    /// <param name="path">Path to the directory to list.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Collection of directory entries.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If directory does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask<IReadOnlyList<SftpDirectoryEntry>> ListDirectoryAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var handle = await _operations.OpenDirAsync(path, ct).ConfigureAwait(false);

        var entries = new List<SftpDirectoryEntry>();

        try
        {
            SftpDirectoryEntry[]? batch;
            while ((batch = await _operations.ReadDirAsync(handle, ct).ConfigureAwait(false)) != null)
            {
                entries.AddRange(batch);
            }
        }
        finally
        {
            // Always close the handle, even if an exception occurred
            await _operations.CloseAsync(handle, ct).ConfigureAwait(false);
        }

        return entries;
    }

    /// <summary>
    /// Lists directory contents using streaming (memory efficient for large directories).
    /// </summary>
    /// <param name="path">Path to the directory to list.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Async enumerable of directory entries.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If directory does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async IAsyncEnumerable<SftpDirectoryEntry> EnumerateDirectoryAsync(
        string path,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var handle = await _operations.OpenDirAsync(path, ct).ConfigureAwait(false);

        try
        {
            SftpDirectoryEntry[]? batch;
            while ((batch = await _operations.ReadDirAsync(handle, ct).ConfigureAwait(false)) != null)
            {
                foreach (var entry in batch)
                {
                    yield return entry;
                }
            }
        }
        finally
        {
            // Always close the handle, even if enumeration is cancelled
            await _operations.CloseAsync(handle, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists directory contents with full file information (path + attributes).
    /// </summary>
    /// <param name="path">Path to the directory to list.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Collection of SftpFileInfo with complete path and attribute information.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If directory does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask<IReadOnlyList<SftpFileInfo>> ListDirectoryInfoAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        var entries = await ListDirectoryAsync(path, ct).ConfigureAwait(false);

        var infos = new List<SftpFileInfo>(entries.Count);
        foreach (var entry in entries)
        {
            infos.Add(new SftpFileInfo(path, entry));
        }

        return infos;
    }

    /// <summary>
    /// Lists directory contents with full file information using streaming.
    /// </summary>
    /// <param name="path">Path to the directory to list.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Async enumerable of SftpFileInfo.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If directory does not exist.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async IAsyncEnumerable<SftpFileInfo> EnumerateDirectoryInfoAsync(
        string path,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        ThrowIfDisposed();

        await foreach (var entry in EnumerateDirectoryAsync(path, ct).ConfigureAwait(false))
        {
            yield return new SftpFileInfo(path, entry);
        }
    }

    #endregion

    #region Advanced Operations

    /// <summary>
    /// Creates a symbolic link on the remote server.
    /// </summary>
    /// <param name="linkPath">Path where the symbolic link will be created.</param>
    /// <param name="targetPath">Target path that the link points to.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If parameters are null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpPathExistsException">If link path already exists.</exception>
    /// <exception cref="SftpPermissionDeniedException">If permission is denied.</exception>
    /// <exception cref="SftpException">If the operation fails.</exception>
    public async ValueTask CreateSymbolicLinkAsync(string linkPath, string targetPath, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _operations.SymLinkAsync(linkPath, targetPath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the target of a symbolic link.
    /// </summary>
    /// <param name="path">Path to the symbolic link.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The target path that the link points to.</returns>
    /// <exception cref="ArgumentNullException">If path is null.</exception>
    /// <exception cref="ObjectDisposedException">If client is disposed.</exception>
    /// <exception cref="SftpFileNotFoundException">If link does not exist.</exception>
    /// <exception cref="SftpException">If the operation fails (e.g., not a symbolic link).</exception>
    public async ValueTask<string> ReadSymbolicLinkAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        return await _operations.ReadLinkAsync(path, ct).ConfigureAwait(false);
    }

    #endregion

    #region Enhanced Transfer Operations

    /// <summary>
    /// Downloads a remote file to a local path with transfer options.
    /// </summary>
    /// <param name="remotePath">The remote file path.</param>
    /// <param name="localPath">The local file path.</param>
    /// <param name="options">Transfer options controlling behavior.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If paths are null.</exception>
    /// <exception cref="SftpFileNotFoundException">If remote file does not exist.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask DownloadFileAsync(
        string remotePath,
        string localPath,
        SftpTransferOptions options,
        IProgress<SftpTransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();

        options ??= SftpTransferOptions.Default;

        // Open remote file
        var remoteStream = await OpenReadAsync(remotePath, ct).ConfigureAwait(false);

        try
        {
            var totalBytes = remoteStream.Length;
            var fileName = Path.GetFileName(remotePath);
            long startOffset = options.StartOffset;

            // Handle resume
            if (options.Resume && File.Exists(localPath))
            {
                var localInfo = new FileInfo(localPath);
                startOffset = Math.Max(startOffset, localInfo.Length);
            }

            // Determine file mode
            var mode = startOffset > 0 ? System.IO.FileMode.Append :
                       options.Overwrite ? System.IO.FileMode.Create : System.IO.FileMode.CreateNew;

            // Create local file
            using var localStream = new FileStream(localPath, mode,
                System.IO.FileAccess.Write, System.IO.FileShare.None, options.BufferSize, FileOptions.Asynchronous);

            // Seek to resume position
            if (startOffset > 0)
            {
                remoteStream.Seek(startOffset, SeekOrigin.Begin);
            }

            // Calculate actual transfer size
            var transferSize = options.MaxBytes.HasValue && options.MaxBytes.Value > 0
                ? Math.Min(options.MaxBytes.Value, totalBytes - startOffset)
                : totalBytes - startOffset;

            await CopyWithProgressAsync(remoteStream, localStream, transferSize, fileName,
                progress, ct, startOffset, options.BufferSize).ConfigureAwait(false);
            await localStream.DisposeAsync().ConfigureAwait(false); // closed first: an open file could refuse, or a later flush change, the times set below

            // Preserve timestamps if requested
            if (options.PreserveTimestamps)
            {
                try
                {
                    var attrs = await _operations.StatAsync(remotePath, ct).ConfigureAwait(false);
                    if (attrs.ModifyTime.HasValue)
                    {
                        File.SetLastWriteTimeUtc(localPath, attrs.ModifyTime.Value.UtcDateTime);
                    }
                    if (attrs.AccessTime.HasValue)
                    {
                        File.SetLastAccessTimeUtc(localPath, attrs.AccessTime.Value.UtcDateTime);
                    }
                }
                catch
                {
                    // Ignore timestamp preservation failures
                }
            }
        }
        finally
        {
            await remoteStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Uploads a local file to a remote path with transfer options.
    /// </summary>
    /// <param name="localPath">The local file path.</param>
    /// <param name="remotePath">The remote file path.</param>
    /// <param name="options">Transfer options controlling behavior.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If paths are null.</exception>
    /// <exception cref="FileNotFoundException">If local file does not exist.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask UploadFileAsync(
        string localPath,
        string remotePath,
        SftpTransferOptions options,
        IProgress<SftpTransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();

        options ??= SftpTransferOptions.Default;

        using var localStream = new FileStream(localPath, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read, options.BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);

        var localSize = localStream.Length;
        var fileName = Path.GetFileName(localPath);
        long startOffset = options.StartOffset;

        // Handle resume - check if remote file exists and get its size
        if (options.Resume)
        {
            try
            {
                var attrs = await _operations.StatAsync(remotePath, ct).ConfigureAwait(false);
                if (attrs.Size.HasValue)
                {
                    startOffset = Math.Max(startOffset, (long)attrs.Size.Value);
                }
            }
            catch (SftpFileNotFoundException)
            {
                // File doesn't exist, start from beginning
                startOffset = 0;
            }
        }

        // Open/create remote file using low-level API
        var flags = startOffset > 0
            ? SftpOpenFlags.Write | SftpOpenFlags.Append  // Resume: don't truncate
            : SftpOpenFlags.Write | SftpOpenFlags.Create | (options.Overwrite ? SftpOpenFlags.Truncate : SftpOpenFlags.Exclusive);  // New upload
        var handle = await _operations.OpenAsync(remotePath, flags, null, ct).ConfigureAwait(false);

        try
        {
            var remoteStream = new SftpFileStream(_operations, handle,
                canRead: false, canWrite: true, length: startOffset, DefaultBufferSize);

            // Seek to resume position
            if (startOffset > 0)
            {
                localStream.Seek(startOffset, SeekOrigin.Begin);
            }

            // Calculate actual transfer size
            var transferSize = options.MaxBytes.HasValue && options.MaxBytes.Value > 0
                ? Math.Min(options.MaxBytes.Value, localSize - startOffset)
                : localSize - startOffset;

            await CopyWithProgressAsync(localStream, remoteStream, transferSize, fileName,
                progress, ct, startOffset, options.BufferSize).ConfigureAwait(false);

            // Preserve timestamps if requested
            if (options.PreserveTimestamps)
            {
                var localInfo = new FileInfo(localPath);
                var attrs = SftpFileAttributes.FromTimestamps(
                    new DateTimeOffset(localInfo.LastAccessTimeUtc),
                    new DateTimeOffset(localInfo.LastWriteTimeUtc));
                await _operations.FSetStatAsync(handle, attrs, ct).ConfigureAwait(false);
            }

            // Close the file handle explicitly instead of using remoteStream.DisposeAsync()
            await remoteStream.CloseAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Close handle on error
            await _operations.CloseAsync(handle, ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Downloads multiple remote files to a local directory.
    /// </summary>
    /// <param name="remotePaths">The remote file paths.</param>
    /// <param name="localDirectory">The local directory path.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If parameters are null.</exception>
    /// <exception cref="SftpFileNotFoundException">If a remote file does not exist.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask DownloadFilesAsync(
        IEnumerable<string> remotePaths,
        string localDirectory,
        IProgress<SftpTransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();

        Directory.CreateDirectory(localDirectory);

        foreach (var remotePath in remotePaths)
        {
            var fileName = Path.GetFileName(remotePath);
            var localPath = Path.Combine(localDirectory, fileName);
            await DownloadFileAsync(remotePath, localPath, progress, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uploads multiple local files to a remote directory.
    /// </summary>
    /// <param name="localPaths">The local file paths.</param>
    /// <param name="remoteDirectory">The remote directory path.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If parameters are null.</exception>
    /// <exception cref="FileNotFoundException">If a local file does not exist.</exception>
    /// <exception cref="SftpException">If the transfer fails.</exception>
    public async ValueTask UploadFilesAsync(
        IEnumerable<string> localPaths,
        string remoteDirectory,
        IProgress<SftpTransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // Ensure remote directory exists
        try
        {
            await CreateDirectoryAsync(remoteDirectory, ct).ConfigureAwait(false);
        }
        catch (SftpPathExistsException)
        {
            // Directory already exists, that's fine
        }

        foreach (var localPath in localPaths)
        {
            var fileName = Path.GetFileName(localPath);
            var remotePath = remoteDirectory.EndsWith("/")
                ? remoteDirectory + fileName
                : remoteDirectory + "/" + fileName;
            await UploadFileAsync(localPath, remotePath, progress, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Synchronizes a local directory to a remote directory.
    /// </summary>
    /// <param name="localDirectory">The local directory path.</param>
    /// <param name="remoteDirectory">The remote directory path.</param>
    /// <param name="deleteExtra">If true, delete remote files not in local directory.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">If parameters are null.</exception>
    /// <exception cref="DirectoryNotFoundException">If local directory does not exist.</exception>
    /// <exception cref="SftpException">If the sync fails.</exception>
    public async ValueTask SyncToRemoteAsync(
        string localDirectory,
        string remoteDirectory,
        bool deleteExtra = false,
        IProgress<SftpTransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // Ensure remote directory exists
        try
        {
            await CreateDirectoryAsync(remoteDirectory, ct).ConfigureAwait(false);
        }
        catch (SftpPathExistsException)
        {
            // Directory already exists, that's fine
        }

        // Get list of remote files
        var remoteFiles = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            var remoteEntries = await ListDirectoryAsync(remoteDirectory, ct).ConfigureAwait(false);
            foreach (var entry in remoteEntries)
            {
                if (entry.FileName != "." && entry.FileName != "..")
                {
                    remoteFiles.Add(entry.FileName);
                }
            }
        }
        catch (SftpFileNotFoundException)
        {
            // Remote directory doesn't exist, will be created
        }

        // Upload/update local files
        foreach (var localPath in Directory.EnumerateFiles(localDirectory))
        {
            var fileName = Path.GetFileName(localPath);
            var remotePath = remoteDirectory.EndsWith("/")
                ? remoteDirectory + fileName
                : remoteDirectory + "/" + fileName;

            bool needUpload = true;
            if (remoteFiles.Contains(fileName))
            {
                // Check if needs update by comparing file sizes and timestamps
                try
                {
                    var remoteAttrs = await _operations.StatAsync(remotePath, ct).ConfigureAwait(false);
                    var localInfo = new FileInfo(localPath);

                    if (remoteAttrs.Size.HasValue && (long)remoteAttrs.Size.Value == localInfo.Length)
                    {
                        // Size matches, check timestamp
                        if (remoteAttrs.ModifyTime.HasValue)
                        {
                            var timeDiff = Math.Abs((remoteAttrs.ModifyTime.Value - new DateTimeOffset(localInfo.LastWriteTimeUtc)).TotalSeconds);
                            if (timeDiff < 2) // 2 second tolerance
                            {
                                needUpload = false;
                            }
                        }
                    }
                }
                catch
                {
                    // Can't compare, will upload
                }
            }

            if (needUpload)
            {
                // Keep the local modification time, which the next sync compares
                await UploadFileAsync(localPath, remotePath, new SftpTransferOptions { PreserveTimestamps = true }, progress, ct).ConfigureAwait(false);
            }

            remoteFiles.Remove(fileName);
        }

        // Delete extra remote files
        if (deleteExtra)
        {
            foreach (var fileName in remoteFiles)
            {
                if (fileName != "." && fileName != "..")
                {
                    var remotePath = remoteDirectory.EndsWith("/")
                        ? remoteDirectory + fileName
                        : remoteDirectory + "/" + fileName;
                    try
                    {
                        await DeleteFileAsync(remotePath, ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Ignore deletion failures
                    }
                }
            }
        }
    }

    #endregion

    #region Extension Operations

    /// <summary>
    /// Gets filesystem statistics for the specified path.
    /// </summary>
    /// <param name="path">The path to get filesystem info for.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Filesystem statistics.</returns>
    /// <exception cref="SftpException">If statvfs extension is not supported.</exception>
    public async ValueTask<SftpStatVfs> GetFilesystemInfoAsync(string path, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        return await _operations.StatVfsAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a hard link to an existing file.
    /// </summary>
    /// <param name="existingPath">Path to the existing file.</param>
    /// <param name="newPath">Path for the new hard link.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="SftpException">If hardlink extension is not supported.</exception>
    public async ValueTask CreateHardLinkAsync(string existingPath, string newPath, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _operations.HardLinkAsync(existingPath, newPath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Renames a file or directory atomically with POSIX semantics.
    /// </summary>
    /// <param name="oldPath">Current path.</param>
    /// <param name="newPath">New path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="SftpException">If posix-rename extension is not supported.</exception>
    public async ValueTask PosixRenameAsync(string oldPath, string newPath, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _operations.PosixRenameAsync(oldPath, newPath, ct).ConfigureAwait(false);
    }

    #endregion

    #region Helper Methods

    private static async ValueTask CopyWithChunksAsync(
        Stream source,
        Stream destination,
        int bufferSize,
        CancellationToken ct)
    {
        var buffer = new byte[bufferSize];
        int bytesRead;

        while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer, 0, bytesRead, ct).ConfigureAwait(false);
        }
    }

    private static async ValueTask CopyWithProgressAsync(
        Stream source,
        Stream destination,
        long totalBytes,
        string fileName,
        IProgress<SftpTransferProgress>? progress,
        CancellationToken ct)
    {
        await CopyWithProgressAsync(source, destination, totalBytes, fileName, progress, ct, 0, DefaultBufferSize).ConfigureAwait(false);
    }

    private static async ValueTask CopyWithProgressAsync(
        Stream source,
        Stream destination,
        long totalBytes,
        string fileName,
        IProgress<SftpTransferProgress>? progress,
        CancellationToken ct,
        long startOffset,
        int bufferSize)
    {
        var buffer = new byte[bufferSize];
        var bytesTransferred = startOffset;
        var actualTotal = totalBytes + startOffset; // Account for resume
        var startTime = DateTime.UtcNow;
        int bytesRead;

        // A total of 0 may be a size the server did not give: copy to the end of the source then
        var remaining = totalBytes == 0 ? long.MaxValue : totalBytes;
        while (remaining > 0 &&
               (bytesRead = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, remaining), ct).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer, 0, bytesRead, ct).ConfigureAwait(false);
            bytesTransferred += bytesRead;
            remaining -= bytesRead;

            if (progress != null)
            {
                var elapsed = DateTime.UtcNow - startTime;
                var transferProgress = new SftpTransferProgress(fileName, bytesTransferred, actualTotal, elapsed);
                progress.Report(transferProgress);
            }
        }
    }

    private static SftpOpenFlags ConvertToSftpFlags(FileMode mode, FileAccess access)
    {
        var flags = SftpOpenFlags.None;

        if ((access & FileAccess.Read) != 0)
        {
            flags |= SftpOpenFlags.Read;
        }

        if ((access & FileAccess.Write) != 0)
        {
            flags |= SftpOpenFlags.Write;
        }

        switch (mode)
        {
            case FileMode.CreateNew:
                flags |= SftpOpenFlags.Create | SftpOpenFlags.Exclusive;
                break;
            case FileMode.Create:
                flags |= SftpOpenFlags.Create | SftpOpenFlags.Truncate;
                break;
            case FileMode.OpenOrCreate:
                flags |= SftpOpenFlags.Create;
                break;
            case FileMode.Truncate:
                flags |= SftpOpenFlags.Truncate;
                break;
            case FileMode.Append:
                flags |= SftpOpenFlags.Append | SftpOpenFlags.Create;
                break;
        }

        return flags;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SftpClient));
        }
    }

    #endregion

    /// <summary>
    /// Disposes the SFTP client and releases all resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        await _session.DisposeAsync().ConfigureAwait(false);
    }
}
