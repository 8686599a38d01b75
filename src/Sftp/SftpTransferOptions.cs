namespace ZaltaBex.Sftp;

/// <summary>
/// SFTP file transfer options.
/// </summary>
public sealed class SftpTransferOptions
{
    /// <summary>
    /// Buffer size for transfers. Default is 32KB.
    /// </summary>
    public int BufferSize { get; set; } = SftpClient.DefaultBufferSize;
    
    /// <summary>
    /// Whether to verify transfer integrity.
    /// </summary>
    public bool VerifySize { get; set; } = true;
    
    /// <summary>
    /// Whether to overwrite existing files.
    /// </summary>
    public bool Overwrite { get; set; } = true;
    
    /// <summary>
    /// Whether to resume interrupted transfers.
    /// </summary>
    public bool Resume { get; set; }
    
    /// <summary>
    /// Offset to resume from (bytes).
    /// </summary>
    public long StartOffset { get; set; }
    
    /// <summary>
    /// Maximum bytes to transfer (null = all).
    /// </summary>
    public long? MaxBytes { get; set; }
    
    /// <summary>
    /// Whether to preserve file timestamps.
    /// </summary>
    public bool PreserveTimestamps { get; set; }
    
    /// <summary>
    /// Whether to preserve file permissions.
    /// </summary>
    public bool PreservePermissions { get; set; }
    
    /// <summary>
    /// Number of parallel requests (1 = sequential).
    /// </summary>
    public int ParallelRequests { get; set; } = 1;
    
    /// <summary>
    /// Bytes between progress callbacks.
    /// </summary>
    public long ProgressInterval { get; set; } = 0;
    
    /// <summary>
    /// Default options for standard file transfers.
    /// </summary>
    public static SftpTransferOptions Default => new();
    
    /// <summary>
    /// Options for resuming interrupted downloads.
    /// </summary>
    public static SftpTransferOptions ResumeDownload(long startOffset) => new()
    {
        Resume = true,
        StartOffset = startOffset,
        Overwrite = false
    };
    
    /// <summary>
    /// Options for resuming interrupted uploads.
    /// </summary>
    public static SftpTransferOptions ResumeUpload(long startOffset) => new()
    {
        Resume = true,
        StartOffset = startOffset
    };
    
    /// <summary>
    /// Options for parallel transfers.
    /// </summary>
    public static SftpTransferOptions Parallel(int requests = 4) => new()
    {
        ParallelRequests = Math.Max(1, requests)
    };
}
