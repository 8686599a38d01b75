namespace ZaltaBex.Transport;

/// <summary>
/// A decoded SSH packet payload.
/// </summary>
public sealed class SshPacket
{
    /// <summary>Creates a packet.</summary>
    /// <param name="messageType">The message number (first payload byte).</param>
    /// <param name="payload">The payload, starting with the message number.</param>
    /// <param name="sequenceNumber">The packet's sequence number.</param>
    public SshPacket(byte messageType, byte[] payload, uint sequenceNumber)
    {
        MessageType = messageType;
        Payload = payload;
        SequenceNumber = sequenceNumber;
    }

    /// <summary>The message number.</summary>
    public byte MessageType { get; }

    /// <summary>The payload, including the message number byte.</summary>
    public ReadOnlyMemory<byte> Payload { get; }

    /// <summary>The payload after the message number byte.</summary>
    public ReadOnlyMemory<byte> PayloadWithoutType => Payload[1..];

    /// <summary>The packet's sequence number.</summary>
    public uint SequenceNumber { get; }
}
