namespace ZaltaBex.Transport;

/// <summary>
/// SSH transport message numbers (RFC 4253 §12; KEXDH_INIT/REPLY are also KEX_ECDH_INIT/REPLY, RFC 5656 §7.1).
/// </summary>
internal enum SshMessageType : byte
{
    /// <summary>SSH_MSG_DISCONNECT</summary>
    Disconnect = 1,
    /// <summary>SSH_MSG_IGNORE</summary>
    Ignore = 2,
    /// <summary>SSH_MSG_UNIMPLEMENTED</summary>
    Unimplemented = 3,
    /// <summary>SSH_MSG_DEBUG</summary>
    Debug = 4,
    /// <summary>SSH_MSG_SERVICE_REQUEST</summary>
    ServiceRequest = 5,
    /// <summary>SSH_MSG_SERVICE_ACCEPT</summary>
    ServiceAccept = 6,
    /// <summary>SSH_MSG_KEXINIT</summary>
    KexInit = 20,
    /// <summary>SSH_MSG_NEWKEYS</summary>
    NewKeys = 21,
    /// <summary>SSH_MSG_KEXDH_INIT / SSH_MSG_KEX_ECDH_INIT</summary>
    KexDhInit = 30,
    /// <summary>SSH_MSG_KEXDH_REPLY / SSH_MSG_KEX_ECDH_REPLY</summary>
    KexDhReply = 31,
}
