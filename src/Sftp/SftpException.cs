/*
 * Carries a protocol status code alongside the exception message, plus an optional raw server
 * message. FromStatus turns a status code and a server message into a readable message. Three
 * subclasses add the affected path for the not-found, permission-denied and already-exists cases.
 */
namespace ZaltaBex.Sftp;

/// <summary>
/// Represents an error that occurs during SFTP operations.
/// </summary>
/// <remarks>
/// This exception is thrown when SFTP operations fail, such as file not found, permission denied, or protocol errors.
/// </remarks>
public class SftpException : Exception
{
    /// <summary>
    /// Gets the SFTP status code that caused this exception.
    /// </summary>
    public SftpStatusCode StatusCode { get; }

    /// <summary>
    /// Gets the error message from the server, if available.
    /// </summary>
    public string? ServerMessage { get; }

    /// <summary>
    /// Initializes a new instance of the SftpException class with a specified error message.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public SftpException(string message) : base(message)
    {
        // With no status code supplied, the generic Failure code is used.
        StatusCode = SftpStatusCode.Failure;
    }

    /// <summary>
    /// Initializes a new instance of the SftpException class with a specified error message and SFTP status code.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="statusCode">The SFTP status code.</param>
    public SftpException(string? message, SftpStatusCode statusCode) : base(message)
    {
        // ServerMessage stays null in every constructor except the three-argument one.
        StatusCode = statusCode;
    }

    /// <summary>
    /// Initializes a new instance of the SftpException class with a specified error message, SFTP status code, and server message.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="statusCode">The SFTP status code.</param>
    /// <param name="serverMessage">The message from the server.</param>
    public SftpException(string? message, SftpStatusCode statusCode, string? serverMessage) : base(message)
    {
        StatusCode = statusCode;
        // The raw server text is kept separately, so callers can read it without parsing the
        // combined message.
        ServerMessage = serverMessage;
    }

    /// <summary>
    /// Initializes a new instance of the SftpException class with a specified error message and a reference to the inner exception.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The inner exception.</param>
    public SftpException(string? message, Exception? innerException) : base(message, innerException)
    {
        // Wraps another exception and reports the generic Failure code.
        StatusCode = SftpStatusCode.Failure;
    }

    /// <summary>
    /// Initializes a new instance of the SftpException class with a specified error message, SFTP status code, and inner exception.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="statusCode">The SFTP status code.</param>
    /// <param name="innerException">The inner exception.</param>
    public SftpException(string? message, SftpStatusCode statusCode, Exception? innerException) : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Creates an SftpException from an SFTP status code with a default message.
    /// </summary>
    /// <param name="statusCode">The SFTP status code.</param>
    /// <param name="errorMessage">Optional server-provided error message.</param>
    /// <param name="languageTag">The language tag for the error message.</param>
    /// <returns>An SftpException with the specified status code.</returns>
    public static SftpException FromStatus(SftpStatusCode statusCode, string? errorMessage, string? languageTag = null)
    {
        // Every known code maps to a fixed phrase. Any other value falls through to a numbered
        // message, for example code 99 gives "SFTP error 99".
        string message = statusCode switch
        {
            SftpStatusCode.Ok => "Operation succeeded",
            SftpStatusCode.Eof => "End of file reached",
            SftpStatusCode.NoSuchFile => "No such file or directory",
            SftpStatusCode.PermissionDenied => "Permission denied",
            SftpStatusCode.Failure => "Operation failed",
            SftpStatusCode.BadMessage => "Bad message received",
            SftpStatusCode.NoConnection => "No connection",
            SftpStatusCode.ConnectionLost => "Connection lost",
            SftpStatusCode.OpUnsupported => "Operation not supported",
            SftpStatusCode.InvalidHandle => "Invalid handle",
            SftpStatusCode.NoSuchPath => "No such path",
            SftpStatusCode.FileAlreadyExists => "File already exists",
            SftpStatusCode.WriteProtect => "Write protected",
            SftpStatusCode.NoMedia => "No media",
            SftpStatusCode.NoSpaceOnFilesystem => "No space on filesystem",
            SftpStatusCode.QuotaExceeded => "Quota exceeded",
            SftpStatusCode.UnknownPrincipal => "Unknown principal",
            SftpStatusCode.LockConflict => "Lock conflict",
            SftpStatusCode.DirNotEmpty => "Directory not empty",
            SftpStatusCode.NotADirectory => "Not a directory",
            SftpStatusCode.InvalidFilename => "Invalid filename",
            SftpStatusCode.LinkLoop => "Link loop detected",
            SftpStatusCode.CannotDelete => "Cannot delete",
            SftpStatusCode.InvalidParameter => "Invalid parameter",
            SftpStatusCode.FileIsADirectory => "File is a directory",
            _ => $"SFTP error {(int)statusCode}"
        };

        // The server text is appended after a colon only when it is non-empty. For example,
        // PermissionDenied with "read-only" gives "Permission denied: read-only".
        if (!string.IsNullOrEmpty(errorMessage))
        {
            message = $"{message}: {errorMessage}";
        }

        // The returned exception is always the base type, never one of the path subclasses below.
        return new SftpException(message, statusCode, errorMessage);
    }
}

/// <summary>
/// Represents an exception that is thrown when a file is not found during an SFTP operation.
/// </summary>
public class SftpFileNotFoundException : SftpException
{
    /// <summary>
    /// Gets the path of the file that was not found.
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Initializes a new instance of the SftpFileNotFoundException class with the specified file path.
    /// </summary>
    /// <param name="path">The path of the file that was not found.</param>
    public SftpFileNotFoundException(string path) : base($"File not found: {path}", SftpStatusCode.NoSuchFile)
    {
        // The path is kept as given, and the message already embeds it.
        Path = path;
    }
}

/// <summary>
/// Represents an exception that is thrown when permission is denied during an SFTP operation.
/// </summary>
public class SftpPermissionDeniedException : SftpException
{
    /// <summary>
    /// Gets the path of the file or directory for which permission was denied.
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Initializes a new instance of the SftpPermissionDeniedException class with the specified file path.
    /// </summary>
    /// <param name="path">The path of the file or directory for which permission was denied.</param>
    public SftpPermissionDeniedException(string path) : base($"Permission denied: {path}", SftpStatusCode.PermissionDenied)
    {
        Path = path;
    }
}

/// <summary>
/// Represents an exception that is thrown when a path already exists during an SFTP operation.
/// </summary>
public class SftpPathExistsException : SftpException
{
    /// <summary>
    /// Gets the path that already exists.
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Initializes a new instance of the SftpPathExistsException class with the specified path.
    /// </summary>
    /// <param name="path">The path that already exists.</param>
    public SftpPathExistsException(string path) : base($"Path already exists: {path}", SftpStatusCode.FileAlreadyExists)
    {
        Path = path;
    }
}
