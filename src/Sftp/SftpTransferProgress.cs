namespace ZaltaBex.Sftp;

/// <summary>
/// Progress of a file transfer, as reported to an <see cref="IProgress{T}"/>.
/// </summary>
public sealed class SftpTransferProgress
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SftpTransferProgress"/> class.
    /// </summary>
    /// <param name="fileName">The name of the file being transferred.</param>
    /// <param name="bytesTransferred">The bytes of the file transferred so far (including a resumed part).</param>
    /// <param name="totalBytes">The bytes the transfer will have reached when done.</param>
    /// <param name="elapsed">The time since the transfer started.</param>
    public SftpTransferProgress(string fileName, long bytesTransferred, long totalBytes, TimeSpan elapsed)
    {
        FileName = fileName;
        BytesTransferred = bytesTransferred;
        TotalBytes = totalBytes;
        Elapsed = elapsed;
    }

    /// <summary>Gets the name of the file being transferred.</summary>
    public string FileName { get; }

    /// <summary>Gets the bytes transferred so far.</summary>
    public long BytesTransferred { get; }

    /// <summary>Gets the bytes the transfer will have reached when done.</summary>
    public long TotalBytes { get; }

    /// <summary>Gets the time since the transfer started.</summary>
    public TimeSpan Elapsed { get; }
}
