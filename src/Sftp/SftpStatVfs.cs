namespace ZaltaBex.Sftp;

/// <summary>
/// File system statistics from the statvfs@openssh.com extension (the fields of POSIX statvfs).
/// </summary>
public sealed class SftpStatVfs
{
    /// <summary>Gets the file system block size (f_bsize).</summary>
    public ulong BlockSize { get; init; }

    /// <summary>Gets the fundamental block size (f_frsize); block counts are in these units.</summary>
    public ulong FragmentSize { get; init; }

    /// <summary>Gets the total number of blocks (f_blocks).</summary>
    public ulong Blocks { get; init; }

    /// <summary>Gets the number of free blocks (f_bfree).</summary>
    public ulong FreeBlocks { get; init; }

    /// <summary>Gets the number of free blocks available to unprivileged users (f_bavail).</summary>
    public ulong AvailableBlocks { get; init; }

    /// <summary>Gets the total number of file nodes (f_files).</summary>
    public ulong Files { get; init; }

    /// <summary>Gets the number of free file nodes (f_ffree).</summary>
    public ulong FreeFiles { get; init; }

    /// <summary>Gets the number of free file nodes available to unprivileged users (f_favail).</summary>
    public ulong AvailableFiles { get; init; }

    /// <summary>Gets the file system id (f_fsid).</summary>
    public ulong FileSystemId { get; init; }

    /// <summary>Gets the mount flags (f_flag): 0x1 read-only, 0x2 no set-uid.</summary>
    public ulong Flags { get; init; }

    /// <summary>Gets the maximum file name length (f_namemax).</summary>
    public ulong MaxNameLength { get; init; }
}
