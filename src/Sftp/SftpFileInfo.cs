/*
 * Wraps a path and its SftpFileAttributes in a read-only, FileInfo-like view. Type checks, sizes,
 * times and owner data all read straight through to the attributes, and several properties are
 * plain aliases. A public constructor derives the name from a full path. An internal constructor
 * joins a parent path with a listing entry's name. DirectoryName and Extension are derived from
 * the stored strings on every access, using '/' as the separator.
 */
using System;

namespace ZaltaBex.Sftp;

/// <summary>
/// Represents metadata for an SFTP file or directory.
/// </summary>
/// <remarks>
/// This class combines the file path with its attributes,
/// providing a .NET-style FileInfo wrapper for SFTP file system entries.
/// </remarks>
public sealed class SftpFileInfo
{
    /// <summary>
    /// Gets the full path of the file or directory.
    /// </summary>
    public string FullName { get; }

    /// <summary>
    /// Gets the name of the file or directory without the parent path.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Alias for Name property to maintain compatibility with code that expects FileName.
    /// </summary>
    public string FileName => Name;

    /// <summary>
    /// Gets the file attributes associated with this file or directory.
    /// </summary>
    public SftpFileAttributes Attributes { get; }

    /// <summary>
    /// Gets a value indicating whether this entry represents a directory.
    /// </summary>
    public bool IsDirectory => Attributes.IsDirectory;

    /// <summary>
    /// Gets a value indicating whether this entry represents a regular file.
    /// </summary>
    public bool IsRegularFile => Attributes.IsRegularFile;

    /// <summary>
    /// Alias for IsRegularFile to maintain compatibility with code that expects IsFile.
    /// </summary>
    public bool IsFile => IsRegularFile;

    /// <summary>
    /// Gets a value indicating whether this entry represents a symbolic link.
    /// </summary>
    public bool IsSymbolicLink => Attributes.IsSymbolicLink;

    /// <summary>
    /// Gets a value indicating whether this file or directory exists.
    /// </summary>
    public bool Exists => true;

    /// <summary>
    /// Gets the size of the file in bytes.
    /// </summary>
    public long Length => Attributes.Size.HasValue ? (long)Attributes.Size.Value : 0;

    /// <summary>
    /// Gets the size of the file in bytes. (Alias for Length)
    /// </summary>
    public long Size => Length;

    /// <summary>
    /// Gets the last access time of the file.
    /// </summary>
    public DateTimeOffset? LastAccessTime => Attributes.AccessTime;

    /// <summary>
    /// Gets the last write time of the file.
    /// </summary>
    public DateTimeOffset? LastWriteTime => Attributes.ModifyTime;

    /// <summary>
    /// Gets the creation time of the file.
    /// </summary>
    public DateTimeOffset? CreationTime => Attributes.CreateTime;

    /// <summary>
    /// Gets the POSIX permissions associated with this file or directory.
    /// </summary>
    /// <returns>The file permissions, or <see cref="SftpPermissions.None"/> if no permissions are set.</returns>
    public SftpPermissions Permissions => Attributes.Permissions.HasValue ? (SftpPermissions)Attributes.Permissions.Value : SftpPermissions.None;

    /// <summary>
    /// Gets the numeric user ID of the file owner (v3 only).
    /// </summary>
    /// <returns>The UID, or null if not available.</returns>
    public uint? Uid => Attributes.Uid;

    /// <summary>
    /// Gets the numeric group ID of the file owner (v3 only).
    /// </summary>
    /// <returns>The GID, or null if not available.</returns>
    public uint? Gid => Attributes.Gid;

    /// <summary>
    /// Gets the user name of the file owner (v4+ only).
    /// </summary>
    /// <returns>The user identifier, or null if not available.</returns>
    public string? Owner => Attributes.Owner;

    /// <summary>
    /// Gets the group name of the file owner (v4+ only).
    /// </summary>
    /// <returns>The group identifier, or null if not available.</returns>
    public string? Group => Attributes.Group;

    /// <summary>
    /// Gets the extended attributes associated with this file or directory.
    /// </summary>
    /// <returns>A dictionary of extension names to data, or null if no extended attributes are present.</returns>
    public Dictionary<string, byte[]>? ExtendedAttributes => Attributes.ExtendedAttributes;

    /// <summary>
    /// Initializes a new instance of the SftpFileInfo class with the specified file path and attributes.
    /// </summary>
    /// <param name="fullPath">The full path of the file or directory.</param>
    /// <param name="attributes">The file attributes.</param>
    public SftpFileInfo(string fullPath, SftpFileAttributes attributes)
    {
        // The path and the attributes are required. The attributes object is shared, not copied,
        // so later changes to it show through this view.
        FullName = fullPath ?? throw new ArgumentNullException(nameof(fullPath));
        Attributes = attributes ?? throw new ArgumentNullException(nameof(attributes));
        // The name is taken from the last path segment, ignoring one trailing slash.
        Name = GetFileName(fullPath);
    }

    /// <summary>
    /// Initializes a new instance of the SftpFileInfo class from a directory entry.
    /// </summary>
    /// <param name="parentPath">The path of the parent directory.</param>
    /// <param name="entry">The directory entry containing the file name and attributes.</param>
    internal SftpFileInfo(string parentPath, SftpDirectoryEntry entry)
    {
        if (entry == null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        // The name comes directly from the entry rather than from parsing the joined path.
        Name = entry.FileName;
        Attributes = entry.Attributes;
        // An empty or "." parent leaves the bare name, and a trailing slash is not doubled.
        // Examples: "/home/u" + "a.txt" gives "/home/u/a.txt", "/" gives "/a.txt", and "." gives
        // "a.txt".
        FullName = string.IsNullOrEmpty(parentPath) || parentPath == "."
            ? entry.FileName
            : parentPath.EndsWith("/") ? parentPath + entry.FileName : parentPath + "/" + entry.FileName;
    }

    /// <summary>
    /// Gets the directory name of the file or directory.
    /// </summary>
    public string? DirectoryName
    {
        get
        {
            // Everything before the last '/' is the directory part.
            int lastSlash = FullName.LastIndexOf('/');
            if (lastSlash <= 0)
            {
                // A slash only at index 0 means the entry sits in the root, as in "/a.txt", which
                // gives "/". With no slash at all, as in "a.txt", the result is null.
                return lastSlash == 0 ? "/" : null;
            }

            // Example: "/home/u/a.txt" gives "/home/u".
            return FullName.Substring(0, lastSlash);
        }
    }

    /// <summary>
    /// Gets the extension of the file (including the dot), or empty string if no extension.
    /// </summary>
    public string Extension
    {
        get
        {
            int lastDot = Name.LastIndexOf('.');
            // A name with no dot, or ending in a dot, has no extension. Example: "name." gives "".
            // A leading dot still counts, so ".bashrc" gives ".bashrc".
            if (lastDot < 0 || lastDot == Name.Length - 1)
            {
                return string.Empty;
            }

            // Only the last dot matters, so "archive.tar.gz" gives ".gz".
            return Name.Substring(lastDot);
        }
    }

    /// <summary>
    /// Returns a string representation of this file or directory.
    /// </summary>
    /// <returns>The full path.</returns>
    public override string ToString() => FullName;

    /// <summary>
    /// Gets the file name from a path by removing the parent directory.
    /// </summary>
    /// <param name="path">The full path.</param>
    /// <returns>The file name without the parent path.</returns>
    private static string GetFileName(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // Remove trailing slash if present (but keep the root "/")
        if (path.EndsWith("/") && path.Length > 1)
        {
            // Exactly one trailing slash is removed, so "/home/u/" yields "u". The root "/" is
            // left as it is.
            path = path.Substring(0, path.Length - 1);
        }

        int lastSlash = path.LastIndexOf('/');
        // For "/", the last slash is at index 0 and the result is the empty string. A path without
        // a slash is returned whole.
        return lastSlash < 0 ? path : path.Substring(lastSlash + 1);
    }
}
