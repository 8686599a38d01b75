/*
 * Holds one listing entry: a name, a server-formatted long line, and the parsed attributes. Its
 * type checks, size and modify time read straight through to those attributes, and ToString
 * prefers the server's long line.
 */
namespace ZaltaBex.Sftp;

/// <summary>
/// Represents an entry in an SFTP directory listing.
/// </summary>
public sealed class SftpDirectoryEntry
{
    /// <summary>
    /// Gets the file name without path components.
    /// </summary>
    public string FileName { get; }

    /// <summary>
    /// Gets the OpenSSH-style long listing (e.g., "drwxr-xr-x 2 user group 4096 date filename").
    /// </summary>
    public string LongName { get; }

    /// <summary>
    /// Gets the file attributes for this entry.
    /// </summary>
    public SftpFileAttributes Attributes { get; }

    /// <summary>
    /// Gets a value indicating whether this entry is a directory.
    /// </summary>
    public bool IsDirectory => Attributes.IsDirectory;

    /// <summary>
    /// Gets a value indicating whether this entry is a regular file.
    /// </summary>
    public bool IsRegularFile => Attributes.IsRegularFile;

    /// <summary>
    /// Gets a value indicating whether this entry is a symbolic link.
    /// </summary>
    public bool IsSymbolicLink => Attributes.IsSymbolicLink;

    /// <summary>
    /// Gets the file size in bytes. Returns <c>0</c> if the size attribute is not set.
    /// </summary>
    public long Size => Attributes.Size.HasValue ? (long)Attributes.Size.Value : 0;

    /// <summary>
    /// Gets the last modification timestamp, or <c>null</c> if not available.
    /// </summary>
    public DateTimeOffset? ModifyTime => Attributes.ModifyTime;

    /// <summary>
    /// Initializes a new instance of the <see cref="SftpDirectoryEntry"/> class.
    /// </summary>
    /// <param name="fileName">The file name without path components.</param>
    /// <param name="longName">The OpenSSH-style long listing.</param>
    /// <param name="attributes">The file attributes.</param>
    /// <exception cref="ArgumentNullException"><paramref name="fileName"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="attributes"/> is <c>null</c>.</exception>
    internal SftpDirectoryEntry(string fileName, string longName, SftpFileAttributes attributes)
    {
        // The file name and the attributes are required. The long name is allowed to be null,
        // which ToString handles.
        FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        // The long name is stored unchanged; null and empty values are both kept as given.
        LongName = longName;
        Attributes = attributes ?? throw new ArgumentNullException(nameof(attributes));
    }

    /// <summary>
    /// Returns a string representation of the directory entry (long name if available, or filename).
    /// </summary>
    /// <returns>The long name if available; otherwise the file name.</returns>
    public override string ToString()
    {
        if (!string.IsNullOrEmpty(LongName))
        {
            return LongName;
        }

        // Without a long name, a short line is built. The type character is d for directories, l
        // for links and - otherwise, and a size of "?" means the size is unknown.
        string typeChar = IsDirectory ? "d" : (IsSymbolicLink ? "l" : "-");
        string sizeStr = Attributes.Size.HasValue ? Attributes.Size.Value.ToString() : "?";
        // The size is right-aligned in 10 characters. Example: a 1234-byte file named a.txt gives
        // "-       1234 a.txt".
        return $"{typeChar} {sizeStr,10} {FileName}";
    }
}
