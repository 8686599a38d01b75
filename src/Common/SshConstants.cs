namespace ZaltaBex.Common;

/// <summary>
/// SSH message numbers used by the transport and authentication layers (RFC 4253 §12, RFC 4252 §6, RFC 4256 §5).
/// </summary>
public static class SshConstants
{
    /// <summary>SSH_MSG_DISCONNECT</summary>
    public const byte SSH_MSG_DISCONNECT = 1;
    /// <summary>SSH_MSG_IGNORE</summary>
    public const byte SSH_MSG_IGNORE = 2;
    /// <summary>SSH_MSG_UNIMPLEMENTED</summary>
    public const byte SSH_MSG_UNIMPLEMENTED = 3;
    /// <summary>SSH_MSG_DEBUG</summary>
    public const byte SSH_MSG_DEBUG = 4;
    /// <summary>SSH_MSG_SERVICE_REQUEST</summary>
    public const byte SSH_MSG_SERVICE_REQUEST = 5;
    /// <summary>SSH_MSG_SERVICE_ACCEPT</summary>
    public const byte SSH_MSG_SERVICE_ACCEPT = 6;
    /// <summary>SSH_MSG_USERAUTH_REQUEST</summary>
    public const byte SSH_MSG_USERAUTH_REQUEST = 50;
    /// <summary>SSH_MSG_USERAUTH_FAILURE</summary>
    public const byte SSH_MSG_USERAUTH_FAILURE = 51;
    /// <summary>SSH_MSG_USERAUTH_SUCCESS</summary>
    public const byte SSH_MSG_USERAUTH_SUCCESS = 52;
    /// <summary>SSH_MSG_USERAUTH_BANNER</summary>
    public const byte SSH_MSG_USERAUTH_BANNER = 53;
    /// <summary>SSH_MSG_USERAUTH_PK_OK (publickey method; shares number 60 with INFO_REQUEST)</summary>
    public const byte SSH_MSG_USERAUTH_PK_OK = 60;
    /// <summary>SSH_MSG_USERAUTH_INFO_REQUEST (keyboard-interactive)</summary>
    public const byte SSH_MSG_USERAUTH_INFO_REQUEST = 60;
    /// <summary>SSH_MSG_USERAUTH_INFO_RESPONSE (keyboard-interactive)</summary>
    public const byte SSH_MSG_USERAUTH_INFO_RESPONSE = 61;
}
