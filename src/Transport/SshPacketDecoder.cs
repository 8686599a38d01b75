using System.Buffers;
using ZaltaBex.Common;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.Transport;

/// <summary>
/// SSH packet decoder with cipher, MAC, and decompression support.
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
internal sealed class SshPacketDecoder : IDisposable
{
    private readonly int _maxPacketSize;
    private ICipherAlgorithm? _cipher;
    private IMacAlgorithm? _mac;
    private ICompressionAlgorithm? _decompression;

    private uint _sequenceNumber;
    private int _blockSize;
    private bool _disposed;

    // AEAD fields
    private byte[]? _aeadIv;
    private ulong _aeadCounter;

    public SshPacketDecoder(int maxPacketSize = 35000)
    {
        _maxPacketSize = maxPacketSize;
        _blockSize = 8; // Default block size before cipher is set
        _sequenceNumber = 0;
    }

    /// <summary>Sets the cipher for decryption.</summary>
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

    /// <summary>Sets the MAC for verification.</summary>
    public void SetMac(IMacAlgorithm mac)
    {
        _mac?.Dispose();
        _mac = mac;
    }

    /// <summary>Sets the decompression algorithm.</summary>
    public void SetDecompression(ICompressionAlgorithm decompression)
    {
        _decompression?.Dispose();
        _decompression = decompression;
    }

    /// <summary>Resets the sequence number to zero.</summary>
    public void ResetSequenceNumber()
    {
        _sequenceNumber = 0;
    }

    /// <summary>Gets the current sequence number.</summary>
    public uint SequenceNumber => _sequenceNumber;

    /// <summary>
    /// Reads and decodes the next packet from the stream.
    /// </summary>
    public async ValueTask<SshPacket> DecodePacketAsync(ISshNetworkStream stream, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        if (stream == null)
            throw new ArgumentNullException(nameof(stream));

        // Determine if we're using AEAD mode
        bool isAead = _cipher?.IsAead == true;
        bool isChaCha20 = _cipher is ZaltaBex.Ciphers.ChaCha20Poly1305Cipher;
        int macSize = _mac?.DigestSize ?? 0;
        int tagSize = isAead ? _cipher!.TagSize : 0;
        // With an -etm MAC the packet length is in clear and the MAC covers the encrypted packet (OpenSSH PROTOCOL 1.5)
        bool etm = _mac?.IsEtm == true && !isAead;

        // Read first block to determine packet length
        // For AEAD, only the 4-byte packet_length is read first
        // For non-AEAD, it's encrypted with the first block (for -etm, only the 4-byte packet_length is read, in clear)

        byte[]? encryptedLength = null;
        int firstBlockSize = isAead || etm ? 4 : _blockSize;

        byte[] firstBlock = new byte[firstBlockSize];

        // Read encrypted length first (for ChaCha20-Poly1305, length is encrypted separately)
        await ReadExactAsync(stream, firstBlock, ct).ConfigureAwait(false);

        // For ChaCha20-Poly1305, decrypt just the length bytes using the length key
        if (isChaCha20)
        {
            var chacha = _cipher as ZaltaBex.Ciphers.ChaCha20Poly1305Cipher;
            if (chacha != null)
            {
                // Save encrypted length for AAD
                encryptedLength = new byte[4];
                Array.Copy(firstBlock, encryptedLength, 4);

                var seqBytes = new byte[8];
                BinaryHelpers.WriteUInt64BigEndian(seqBytes, _sequenceNumber);
                chacha.DecryptLength(seqBytes, firstBlock, firstBlock);
            }
        }
        else if (!isAead && !etm && _cipher != null)
        {
            // Non-AEAD: decrypt first block normally
            _cipher.Transform(firstBlock, firstBlock);
        }

        // Read packet length (after decryption for ChaCha20)
        uint wirePacketLength = BinaryHelpers.ReadUInt32BigEndian(firstBlock.AsSpan(0, 4));

        if (wirePacketLength > _maxPacketSize)
        {
            throw new SshConnectionException(
                $"Packet length {wirePacketLength} exceeds maximum {_maxPacketSize}",
                SshDisconnectReason.ProtocolError);
        }

        if (wirePacketLength < 1)
        {
            throw new SshConnectionException("Packet length must be at least 1", SshDisconnectReason.ProtocolError);
        }

        // Calculate remaining bytes to read
        // For non-AEAD: packet_length (4 bytes) + packet_data + random padding + MAC
        // For AEAD: packet_length (4 bytes) + packet_data + random padding + tag
        // Note: For AEAD, the 4-byte length doesn't count against block boundary

        int dataToRead = (int)wirePacketLength - (firstBlockSize - 4);
        int authSize = isAead ? tagSize : macSize;

        // Rent buffer for packet data
        int totalPacketSize = firstBlockSize + dataToRead;
        var packetBuffer = ArrayPool<byte>.Shared.Rent(totalPacketSize + authSize);

        try
        {
            // Copy first block to buffer
            Array.Copy(firstBlock, 0, packetBuffer, 0, firstBlockSize);

            // Read rest of packet
            if (dataToRead > 0)
            {
                await ReadExactAsync(stream, packetBuffer.AsMemory(firstBlockSize, dataToRead), ct).ConfigureAwait(false);
            }

            // Read MAC/tag
            byte[]? receivedAuth = null;
            if (authSize > 0)
            {
                receivedAuth = new byte[authSize];
                await ReadExactAsync(stream, receivedAuth, ct).ConfigureAwait(false);
            }

            // For non-AEAD: decrypt remaining packet bytes and verify MAC (-etm: verify MAC, then decrypt)
            // For AEAD: the whole packet (except 4 length bytes) is decrypted at once
            if (!isAead && !etm && _cipher != null && dataToRead > 0)
            {
                // Non-AEAD: decrypt remaining bytes
                var toDecrypt = packetBuffer.AsSpan(firstBlockSize, dataToRead);
                _cipher.Transform(toDecrypt, toDecrypt);
            }

            // Decrypt AEAD packet
            if (isAead && _cipher != null)
            {
                // For ChaCha20-Poly1305:
                // - packet_length is already decrypted (done separately earlier)
                // - We pass only encrypted_data (not length)

                // For other AEAD (GCM):
                // - packet_length is sent in plaintext and passed as AAD

                var chacha = _cipher as ZaltaBex.Ciphers.ChaCha20Poly1305Cipher;
                if (chacha != null)
                {
                    // ChaCha20-Poly1305: pass only payload data
                    var encryptedData = packetBuffer.AsSpan(4, (int)wirePacketLength);
                    var plaintext = packetBuffer.AsSpan(4, (int)wirePacketLength);
                    var tag = receivedAuth.AsSpan();

                    // Create big-endian counter from the sequence number
                    var counterBytes = new byte[8];
                    BinaryHelpers.WriteUInt64BigEndian(counterBytes, _sequenceNumber);

                    // Use Decrypt() method that decrypts payload only
                    if (!chacha.Decrypt(counterBytes, encryptedData, tag, plaintext, encryptedLength))
                    {
                        throw new SshConnectionException("ChaCha20-Poly1305 authentication failed", SshDisconnectReason.MacError);
                    }
                }
                else
                {
                    // Other AEAD (AES-GCM): use combined Decrypt, length is passed as AAD
                    var encryptedData = packetBuffer.AsSpan(4, (int)wirePacketLength);
                    var plaintext = packetBuffer.AsSpan(4, (int)wirePacketLength);
                    var tag = receivedAuth.AsSpan();
                    var lengthBytes = packetBuffer.AsSpan(0, 4);

                    var nonce = new byte[12];
                    if (_aeadIv != null)
                        _aeadIv.AsSpan().CopyTo(nonce);

                    ulong counter = BinaryHelpers.ReadUInt64BigEndian(nonce.AsSpan(4));
                    BinaryHelpers.WriteUInt64BigEndian(nonce.AsSpan(4), counter + _aeadCounter);
                    _aeadCounter++;

                    if (!_cipher.Decrypt(nonce, encryptedData, tag, plaintext, lengthBytes))
                    {
                        throw new SshConnectionException("AEAD authentication failed", SshDisconnectReason.MacError);
                    }
                }
            }
            else if (_mac != null && receivedAuth != null)
            {
                // Non-AEAD: verify MAC
                var verifiedData = ArrayPool<byte>.Shared.Rent(8 + (int)wirePacketLength);
                try
                {
                    var verifyWriter = new SshDataWriter(verifiedData);
                    verifyWriter.WriteUInt32(_sequenceNumber);
                    verifyWriter.WriteRaw(packetBuffer.AsSpan(0, 4 + (int)wirePacketLength));

                    if (!_mac.Verify(verifiedData.AsSpan(0, verifyWriter.BytesWritten), receivedAuth))
                    {
                        throw new SshConnectionException("MAC verification failed", SshDisconnectReason.MacError);
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(verifiedData);
                }

                if (etm)
                    _cipher?.Transform(packetBuffer.AsSpan(4, (int)wirePacketLength), packetBuffer.AsSpan(4, (int)wirePacketLength));
            }

            // Parse packet structure (after decryption)
            // packetBuffer contains: packet_length (4) + packet_data
            var dataReader = new SshDataReader(packetBuffer.AsSpan(4, (int)wirePacketLength));
            byte paddingLength = dataReader.ReadByte();

            // Payload is after padding_length and before random padding
            int payloadLength = (int)wirePacketLength - 1 - paddingLength;

            if (payloadLength < 0)
            {
                throw new SshConnectionException($"Invalid padding length", SshDisconnectReason.ProtocolError);
            }

            var payload = packetBuffer.AsSpan(5, payloadLength);

            // Decompress if needed
            byte[]? decompressedBuffer = null;
            ReadOnlySpan<byte> finalPayload = payload;

            if (_decompression != null && _decompression.Name != "none")
            {
                // A decompressed payload is no larger than the largest packet accepted, however well it compressed
                decompressedBuffer = ArrayPool<byte>.Shared.Rent(_maxPacketSize);
                int decompressedLength = _decompression.Decompress(payload, decompressedBuffer);
                finalPayload = decompressedBuffer.AsSpan(0, decompressedLength);
            }

            // Parse message type
            if (finalPayload.Length == 0)
            {
                throw new SshConnectionException("Empty packet payload", SshDisconnectReason.ProtocolError);
            }

            byte messageType = finalPayload[0];
            var packetData = finalPayload.ToArray();

            if (decompressedBuffer != null)
                ArrayPool<byte>.Shared.Return(decompressedBuffer);

            // Increment sequence number
            uint seqNum = _sequenceNumber;
            _sequenceNumber++;

            return new SshPacket(messageType, packetData, seqNum);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(packetBuffer);
        }
    }

    /// <summary>
    /// Reads exactly the specified number of bytes from the stream.
    /// </summary>
    private static async ValueTask ReadExactAsync(ISshNetworkStream stream, Memory<byte> buffer, CancellationToken ct)
    {
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            int bytesRead = await stream.ReadAsync(buffer[totalRead..], ct).ConfigureAwait(false);
            if (bytesRead == 0)
            {
                throw new SshConnectionException("Connection closed unexpectedly", SshDisconnectReason.ConnectionLost);
            }
            totalRead += bytesRead;
        }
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
            throw new ObjectDisposedException(nameof(SshPacketDecoder));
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
        _decompression?.Dispose();
        _decompression = null;
    }
}
