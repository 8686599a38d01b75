namespace ZaltaBex.Common;

/// <summary>
/// SSH message numbers used by the authentication layer (RFC 4252 §6, RFC 4256 §5).
/// </summary>
public static class SshConstants
{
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
