using System.Buffers;
using ZaltaBex.Common;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.Transport;

/// <summary>
/// SSH packet encoder with cipher, MAC, and compression support.
/// </summary>
/// <remarks>
/// SSH Packet Format (RFC 4253 Section 6):
/// <code>
/// uint32    packet_length
/// byte      padding_length
/// byte[n1]  payload
/// byte[n2]  random padding
/// byte[m]   mac (Message Authentication Code)
/// </code>
///
/// AEAD modes (ChaCha20-Poly1305, AES-GCM) use a different format:
/// - packet_length is not part of the main encrypted block (ChaCha20-Poly1305 encrypts it separately)
/// - Encrypted portion: padding_length + payload + random padding
/// - Authentication tag appended after encrypted data (no separate MAC)
/// </remarks>
internal sealed class SshPacketEncoder : IDisposable
{
    private readonly int _maxPacketSize;
    private ICipherAlgorithm? _cipher;
    private IMacAlgorithm? _mac;
    private ICompressionAlgorithm? _compression;

    private uint _sequenceNumber;
    private int _blockSize;
    private bool _disposed;

    // AEAD fields
    private byte[]? _aeadIv;
    private ulong _aeadCounter;

    public SshPacketEncoder(int maxPacketSize = 35000)
    {
        _maxPacketSize = maxPacketSize;
        _blockSize = 8; // Default block size before cipher is set
        _sequenceNumber = 0;
    }

    /// <summary>Sets the cipher for encryption.</summary>
    public void SetCipher(ICipherAlgorithm cipher)
    {
        _cipher?.Dispose();
        _cipher = cipher;
        _blockSize = cipher?.BlockSize ?? 8;
        if (_blockSize < 8) _blockSize = 8; // Minimum block size

        // Reset AEAD IV - it will be set via SetAeadIv if needed
        _aeadIv = null;
    }

    /// <summary>Sets the IV for AEAD mode.</summary>
    public void SetAeadIv(ReadOnlySpan<byte> iv)
    {
        // Full 12-byte IV, but we may only have 4-byte SSH IV
        if (iv.Length >= 12)
        {
            _aeadIv = new byte[12];
            iv[..12].CopyTo(_aeadIv);
        }
        else if (iv.Length >= 4)
        {
            // Expand 4-byte IV to 12 bytes (pad with zeros)
            _aeadIv = new byte[12];
            iv[..4].CopyTo(_aeadIv);
        }
        else
        {
            _aeadIv = null;
        }

        _aeadCounter = 0;
    }

    /// <summary>Sets the MAC for authentication.</summary>
    public void SetMac(IMacAlgorithm mac)
    {
        _mac?.Dispose();
        _mac = mac;
    }

    /// <summary>Sets the compression algorithm.</summary>
    public void SetCompression(ICompressionAlgorithm compression)
    {
        _compression?.Dispose();
        _compression = compression;
    }

    /// <summary>Resets the sequence number to zero.</summary>
    public void ResetSequenceNumber()
    {
        _sequenceNumber = 0;
    }

    /// <summary>Gets the current sequence number.</summary>
    public uint SequenceNumber => _sequenceNumber;

    /// <summary>
    /// Encodes a payload into an SSH packet, applying compression, encryption and MAC as configured.
    /// </summary>
    public byte[] EncodePacket(ReadOnlySpan<byte> payload)
    {
        ThrowIfDisposed();

        if (payload.Length == 0)
            throw new ArgumentException("Payload cannot be empty", nameof(payload));

        // Compress payload (if compression is enabled)
        byte[]? compressedBuffer = null;
        ReadOnlySpan<byte> compressedPayload = payload;

        if (_compression != null && _compression.Name != "none")
        {
            int maxLen = _compression.GetMaxCompressedLength(payload.Length);
            compressedBuffer = ArrayPool<byte>.Shared.Rent(maxLen);
            int compressedLength = _compression.Compress(payload, compressedBuffer);
            compressedPayload = compressedBuffer.AsSpan(0, compressedLength);
        }

        try
        {
            // Calculate padding
            // Padding must make total length a multiple of block size (for CBC ciphers)
            // Minimum 4 bytes of padding
            int payloadLength = compressedPayload.Length;
            int blockSize = _blockSize;

            // With an -etm MAC the packet length stays in clear and the MAC covers the encrypted packet (OpenSSH PROTOCOL 1.5)
            bool etm = _mac?.IsEtm == true && _cipher?.IsAead != true;

            int paddingNeeded;
            if (_cipher?.IsAead == true || etm)
            {
                // For AEAD and -etm, align only the encrypted portion: padding_length + payload + padding
                // The 4-byte length is not part of the main encrypted block
                var encryptedLen = 1 + payloadLength;
                var remainder = encryptedLen % blockSize;
                if (remainder == 0)
                {
                    paddingNeeded = 0;
                }
                else
                {
                    paddingNeeded = blockSize - remainder;
                }
                // Minimum 4 bytes padding
                if (paddingNeeded < 4)
                    paddingNeeded += blockSize;
            }
            else
            {
                // For non-AEAD, align total packet including 4-byte length prefix
                // The encrypted portion is: packet_length (4 bytes) + padding_length (1 byte) + payload + padding
                var packetTotal = 5 + payloadLength + 4; // 5 = packet_length(4) + padding_length(1), 4 = min padding
                var remainder = packetTotal % blockSize;
                if (remainder == 0)
                {
                    paddingNeeded = 4;
                }
                else
                {
                    paddingNeeded = blockSize - remainder + 4;
                }
                if (paddingNeeded < 4)
                    paddingNeeded += blockSize;
            }

            if (paddingNeeded > 255)
            {
                throw new SshException("Packet requires too much padding");
            }

            // Total packet size
            int packetLength = 1 + payloadLength + paddingNeeded; // padding_length + payload + padding

            // SSH packets have a maximum size (typically 35000 bytes)
            if (packetLength > _maxPacketSize)
            {
                throw new SshException($"Packet size {packetLength} exceeds maximum {_maxPacketSize}");
            }

            // Calculate MAC and AEAD tag sizes
            int macSize = _mac?.DigestSize ?? 0;
            int aeadTagSize = (_cipher?.IsAead == true) ? _cipher.TagSize : 0;

            // Build packet: packet_length (4) + padding_length (1) + payload + padding + MAC + tag
            var packet = new byte[4 + packetLength + macSize + aeadTagSize];
            var writer = new SshDataWriter(packet);

            // Write packet length
            writer.WriteUInt32((uint)packetLength);

            // Write padding length
            writer.WriteByte((byte)paddingNeeded);

            // Write payload (already compressed if compression enabled)
            writer.WriteRaw(compressedPayload);

            // Generate random padding
            var paddingSpan = packet.AsSpan(writer.BytesWritten, paddingNeeded);
            GenerateRandomBytes(paddingSpan);
            writer.WriteRaw(paddingSpan);

            // -etm: encrypt everything after packet_length first, so the MAC below covers the encrypted packet
            if (etm)
                _cipher?.Transform(packet.AsSpan(4, packetLength), packet.AsSpan(4, packetLength));

            // Calculate MAC (computed BEFORE encryption per RFC 4253 Section 6.4, after it for -etm)
            // MAC is computed over: sequence_number + packet (unencrypted, or length in clear + encrypted for -etm)
            byte[]? macBuffer = null;
            if (_mac != null && !(_cipher?.IsAead ?? false))
            {
                // Non-AEAD: compute MAC over the packet as it stands (unencrypted, or encrypted for -etm)
                var macData = ArrayPool<byte>.Shared.Rent(8 + packetLength);
                try
                {
                    var macWriter = new SshDataWriter(macData);
                    macWriter.WriteUInt32(_sequenceNumber);
                    macWriter.WriteRaw(packet.AsSpan(0, 4 + packetLength)); // length + padding_length + payload + padding

                    macBuffer = new byte[_mac.DigestSize];
                    _mac.Compute(macData.AsSpan(0, macWriter.BytesWritten), macBuffer);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(macData);
                }
            }

            // Encrypt packet data (packet_length through padding) AFTER MAC calculation (-etm: done above)
            if (_cipher != null && !etm)
            {
                var packetData = packet.AsSpan(0, 4 + packetLength);

                if (_cipher.IsAead)
                {
                    // AEAD encryption
                    // For ChaCha20-Poly1305 AEAD:
                    // 1. Encrypt packet_length first with the length key
                    // 2. Encrypt payload (padding_length + payload + padding)
                    // 3. Authentication tag is computed over encrypted data

                    Span<byte> counterSpan = stackalloc byte[8];
                    BinaryHelpers.WriteUInt64BigEndian(counterSpan, _sequenceNumber);

                    // Cast to ChaCha20-Poly1305 for special handling
                    var chachaCipher = _cipher as ZaltaBex.Ciphers.ChaCha20Poly1305Cipher;

                    if (chachaCipher != null)
                    {
                        // ChaCha20-Poly1305: encrypt length separately, then encrypt payload
                        var lengthBytes = packet.AsSpan(0, 4);
                        var payloadData = packet.AsSpan(4, packetLength);
                        var tagSpan = packet.AsSpan(4 + packetLength, _cipher.TagSize);

                        // First encrypt the length using length key
                        chachaCipher.EncryptLength(counterSpan, lengthBytes, lengthBytes);

                        // Then encrypt payload with main key
                        chachaCipher.Encrypt(counterSpan, payloadData, payloadData, tagSpan, lengthBytes);
                    }
                    else
                    {
                        // Other AEAD (GCM): encrypt as single packet with AAD
                        var lengthBytes = packet.AsSpan(0, 4);
                        var payloadData = packet.AsSpan(4, packetLength);
                        var tagSpan = packet.AsSpan(4 + packetLength, _cipher.TagSize);

                        // For GCM, we construct a proper 12-byte nonce from the counter
                        Span<byte> nonce = stackalloc byte[12];
                        if (_aeadIv != null)
                        {
                            _aeadIv.AsSpan().CopyTo(nonce);
                        }
                        // In GCM mode, counter is stored in the last 8 bytes (big-endian)
                        ulong gcmCounter = BinaryHelpers.ReadUInt64BigEndian(nonce.Slice(4));
                        BinaryHelpers.WriteUInt64BigEndian(nonce.Slice(4), gcmCounter + _aeadCounter);
                        _aeadCounter++;

                        _cipher.Encrypt(nonce, payloadData, payloadData, tagSpan, lengthBytes);
                    }
                }
                else
                {
                    // Non-AEAD encryption
                    _cipher.Transform(packetData, packetData);
                }
            }

            // Append MAC to packet (calculated before encryption per RFC 4253, after it for -etm)
            if (macBuffer != null)
            {
                Array.Copy(macBuffer, 0, packet, 4 + packetLength, macBuffer.Length);
            }

            // Increment sequence number
            _sequenceNumber++;

            return packet;
        }
        finally
        {
            if (compressedBuffer != null)
                ArrayPool<byte>.Shared.Return(compressedBuffer);
        }
    }

    /// <summary>
    /// Generates cryptographically secure random bytes.
    /// </summary>
    private void GenerateRandomBytes(Span<byte> buffer)
    {
        System.Security.Cryptography.RandomNumberGenerator.Fill(buffer);
    }

    /// <summary>
    /// Increments a 64-bit counter stored in little-endian format.
    /// </summary>
    private static void IncrementCounterLittleEndian(Span<byte> counter, ulong increment)
    {
        if (counter.Length < 8)
            return;

        // Read current value
        ulong value = (ulong)counter[0] |
                      ((ulong)counter[1] << 8) |
                      ((ulong)counter[2] << 16) |
                      ((ulong)counter[3] << 24) |
                      ((ulong)counter[4] << 32) |
                      ((ulong)counter[5] << 40) |
                      ((ulong)counter[6] << 48) |
                      ((ulong)counter[7] << 56);

        // Add increment
        value += increment;

        // Write back
        counter[0] = (byte)value;
        counter[1] = (byte)(value >> 8);
        counter[2] = (byte)(value >> 16);
        counter[3] = (byte)(value >> 24);
        counter[4] = (byte)(value >> 32);
        counter[5] = (byte)(value >> 40);
        counter[6] = (byte)(value >> 48);
        counter[7] = (byte)(value >> 56);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(SshPacketEncoder));
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _cipher?.Dispose();
        _cipher = null;
        _mac?.Dispose();
        _mac = null;
        _compression?.Dispose();
        _compression = null;
    }
}
