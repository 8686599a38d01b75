namespace ZaltaBex.Connection;

/// <summary>
/// Connection protocol message numbers (RFC 4254 §9).
/// </summary>
internal enum SshConnMessageType : byte
{
    /// <summary>SSH_MSG_GLOBAL_REQUEST</summary>
    GlobalRequest = 80,
    /// <summary>SSH_MSG_REQUEST_SUCCESS</summary>
    RequestSuccess = 81,
    /// <summary>SSH_MSG_REQUEST_FAILURE</summary>
    RequestFailure = 82,
    /// <summary>SSH_MSG_CHANNEL_OPEN</summary>
    ChannelOpen = 90,
    /// <summary>SSH_MSG_CHANNEL_OPEN_CONFIRMATION</summary>
    ChannelOpenConfirmation = 91,
    /// <summary>SSH_MSG_CHANNEL_OPEN_FAILURE</summary>
    ChannelOpenFailure = 92,
    /// <summary>SSH_MSG_CHANNEL_WINDOW_ADJUST</summary>
    ChannelWindowAdjust = 93,
    /// <summary>SSH_MSG_CHANNEL_DATA</summary>
    ChannelData = 94,
    /// <summary>SSH_MSG_CHANNEL_EXTENDED_DATA</summary>
    ChannelExtendedData = 95,
    /// <summary>SSH_MSG_CHANNEL_EOF</summary>
    ChannelEof = 96,
    /// <summary>SSH_MSG_CHANNEL_CLOSE</summary>
    ChannelClose = 97,
    /// <summary>SSH_MSG_CHANNEL_REQUEST</summary>
    ChannelRequest = 98,
    /// <summary>SSH_MSG_CHANNEL_SUCCESS</summary>
    ChannelSuccess = 99,
    /// <summary>SSH_MSG_CHANNEL_FAILURE</summary>
    ChannelFailure = 100
}
