/*
 * Runs the client side of an SSH key exchange over one stream. It sends our KEXINIT and takes the
 * server's, either freshly read or passed in when the server started a re-key. It then negotiates
 * algorithms and trades exchange values, checks the host key through the optional handler and the
 * reply signature, derives keys, and swaps NEWKEYS. The exact payload bytes of both KEXINITs and
 * both exchange values feed the exchange hash, so they are kept as sent or received. When a re-key
 * passes in the existing session id, that id is kept instead of the new hash.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using ZaltaBex.Common;
using ZaltaBex.Cryptography;
using ZaltaBex.Primitives;

namespace ZaltaBex.Transport;

/// <summary>
/// Performs the SSH key exchange protocol: KEXINIT → ECDH/DH exchange → NEWKEYS → key derivation.
/// </summary>
internal sealed class KeyExchangeHandler
{
    /// <summary>
    /// Supplies algorithm instances and cipher and MAC sizes by negotiated name, while the settings
    /// shape the client KEXINIT.
    /// </summary>
    private readonly ISshAlgorithmRegistry _registry;
    private readonly SshTransportSettings _settings;

    public KeyExchangeHandler(ISshAlgorithmRegistry registry, SshTransportSettings settings)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Performs the full key exchange handshake over the given stream.
    /// Called after version exchange is complete, and again when the server re-keys with <paramref name="serverKexInitPacket"/>.
    /// </summary>
    public async ValueTask<KeyExchangeResult> PerformKeyExchangeAsync(
        ISshNetworkStream stream,
        SshPacketEncoder encoder,
        SshPacketDecoder decoder,
        string clientVersionString,
        string serverVersionString,
        byte[]? existingSessionId,
        EventHandler<HostKeyEventArgs>? hostKeyVerificationHandler,
        SshPacket? serverKexInitPacket,
        CancellationToken ct = default)
    {
        // 1. Send client KEXINIT
        KexInitMessage clientKexInit = KexInitMessage.CreateClientKexInit(_settings);
        // The unframed payload is kept because the exchange hash needs our KEXINIT exactly as
        // sent, without padding or MAC.
        byte[] clientKexInitBytes = clientKexInit.ToBytes();

        byte[] fullPacket = encoder.EncodePacket(clientKexInitBytes);
        await stream.WriteAsync(fullPacket, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        // 2. Receive server KEXINIT (already read when the server started the exchange)
        SshPacket serverPacket = serverKexInitPacket ?? await decoder.DecodePacketAsync(stream, ct).ConfigureAwait(false);
        // A caller-supplied packet is checked too, so a wrong packet passed in fails here rather
        // than during parsing.
        if (serverPacket.MessageType != (byte)SshMessageType.KexInit)
        {
            throw new SshConnectionException(
                $"Expected KEXINIT, got message type {serverPacket.MessageType}",
                SshDisconnectReason.ProtocolError);
        }

        KexInitMessage serverKexInit = KexInitMessage.Parse(serverPacket.Payload.Span);
        // The full payload, type byte included, is copied for the hash, since the parsed message
        // would not reproduce the server's bytes.
        byte[] serverKexInitBytes = serverPacket.Payload.ToArray();

        // 3. Negotiate algorithms
        SshAlgorithmSet negotiated = AlgorithmNegotiator.Negotiate(clientKexInit, serverKexInit, _registry);

        // 4. Create the key exchange algorithm instance
        using IKeyExchangeAlgorithm kex = _registry.CreateKeyExchange(negotiated.KeyExchange);

        // 5. Send KEX_ECDH_INIT (or KEXDH_INIT for classic DH)
        byte[] clientExchangeValue = kex.GenerateExchangeValue();
        byte[] kexInitPayload;

        // Determine message type based on algorithm family
        bool isEcdh = negotiated.KeyExchange.StartsWith("ecdh-", StringComparison.Ordinal) ||
            negotiated.KeyExchange.StartsWith("curve25519-", StringComparison.Ordinal) ||
            negotiated.KeyExchange.StartsWith("curve448-", StringComparison.Ordinal);
        // ECDH and curve exchange values are sent as a length-prefixed string. Any other algorithm
        // gets the raw value with no prefix added, so it must already carry its own encoding.
        if (isEcdh)
        {
            kexInitPayload = BuildKexEcdhInit(clientExchangeValue);
        }
        else
        {
            kexInitPayload = BuildKexDhInit(clientExchangeValue);
        }

        byte[] kexInitPacket = encoder.EncodePacket(kexInitPayload);
        await stream.WriteAsync(kexInitPacket, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        // 6. Receive KEX_ECDH_REPLY (or KEXDH_REPLY)
        SshPacket replyPacket = await decoder.DecodePacketAsync(stream, ct).ConfigureAwait(false);
        // ECDH and DH replies share one message number, so this single check covers both families.
        if (replyPacket.MessageType != (byte)SshMessageType.KexDhReply)
        {
            throw new SshConnectionException(
                $"Expected KEX_DH_REPLY, got message type {replyPacket.MessageType}",
                SshDisconnectReason.ProtocolError);
        }

        (byte[] serverHostKey, byte[] serverExchangeValue, byte[] signature) = ParseKexReply(replyPacket.Payload.Span, isEcdh);

        // 7. Create host key algorithm and verify
        using IHostKeyAlgorithm hostKeyAlgorithm = _registry.CreateHostKey(negotiated.HostKey);
        // The key must be loaded before the fingerprint is taken and before the signature check
        // further down.
        hostKeyAlgorithm.LoadPublicKey(serverHostKey);

        // Trigger host key verification if handler is provided
        if (hostKeyVerificationHandler is not null)
        {
            // The handler is called synchronously and may set Accept. Without a handler, any host
            // key passes this step, but the signature over the exchange hash is still checked.
            string fingerprint = hostKeyAlgorithm.GetFingerprint(FingerprintType.SHA256);
            var verificationArgs = new HostKeyEventArgs(negotiated.HostKey, serverHostKey, fingerprint);
            hostKeyVerificationHandler(this, verificationArgs);

            // A rejection aborts before the shared secret is derived or any key material is
            // produced.
            if (!verificationArgs.Accept)
            {
                throw new SshConnectionException(
                    "Host key verification failed",
                    SshDisconnectReason.HostKeyNotVerifiable);
            }
        }

        // 8. Compute shared secret
        byte[] sharedSecret = kex.DeriveSharedSecret(serverExchangeValue);

        // 9. Compute exchange hash H
        byte[] clientVersionBytes = System.Text.Encoding.ASCII.GetBytes(clientVersionString);
        // Version strings go into the hash as ASCII bytes without the line terminator, matching
        // what the caller passes.
        byte[] serverVersionBytes = System.Text.Encoding.ASCII.GetBytes(serverVersionString);

        ExchangeHashData hashData = new()
        {
            ClientVersion = clientVersionBytes,
            ServerVersion = serverVersionBytes,
            ClientKexInit = clientKexInitBytes,
            ServerKexInit = serverKexInitBytes,
            HostKey = serverHostKey,
            ClientExchangeValue = clientExchangeValue,
            ServerExchangeValue = serverExchangeValue,
            SharedSecret = sharedSecret
        };

        // The kex instance computes H because the hash function is tied to the negotiated key
        // exchange algorithm.
        byte[] exchangeHash = kex.ComputeExchangeHash(hashData);

        // 10. Verify host key signature over exchange hash
        if (!hostKeyAlgorithm.VerifySignature(exchangeHash, signature))
        {
            // A bad signature means the server does not hold the private half of the host key it
            // presented.
            throw new SshConnectionException(
                "Host key signature verification failed",
                SshDisconnectReason.KeyExchangeFailed);
        }

        // 11. Session ID = H from the first key exchange
        byte[] sessionId = existingSessionId ?? exchangeHash;

        // 12. Derive encryption keys
        CipherInfo clientToServerCipherInfo = _registry.GetCipherInfo(negotiated.EncryptionClientToServer);
        CipherInfo serverToClientCipherInfo = _registry.GetCipherInfo(negotiated.EncryptionServerToClient);

        // MAC key sizes stay 0 when the cipher is AEAD or no MAC name was negotiated. In those
        // cases no MAC key bytes are derived for that direction.
        int macKeySizeCtoS = 0;
        int macKeySizeStoC = 0;
        if (!clientToServerCipherInfo.IsAead && !string.IsNullOrEmpty(negotiated.MacClientToServer))
        {
            macKeySizeCtoS = _registry.GetMacInfo(negotiated.MacClientToServer).KeySizeBytes;
        }

        if (!serverToClientCipherInfo.IsAead && !string.IsNullOrEmpty(negotiated.MacServerToClient))
        {
            macKeySizeStoC = _registry.GetMacInfo(negotiated.MacServerToClient).KeySizeBytes;
        }

        // The kex instance is passed so key derivation uses the same hash as H. Sizes are in bytes
        // per direction.
        DerivedKeys derivedKeys = KeyDerivation.DeriveAllKeys(
            kex, sharedSecret, exchangeHash, sessionId,
            clientToServerCipherInfo.IvSizeBytes,
            serverToClientCipherInfo.IvSizeBytes,
            clientToServerCipherInfo.KeySizeBytes,
            serverToClientCipherInfo.KeySizeBytes,
            macKeySizeCtoS,
            macKeySizeStoC);

        // 13. Send NEWKEYS
        byte[] newKeysPayload = [(byte)SshMessageType.NewKeys];
        // The derived keys are not installed in the encoder or decoder here. Both NEWKEYS messages
        // therefore travel under the previous keys, and the caller switches using the returned
        // result.
        byte[] newKeysPacket = encoder.EncodePacket(newKeysPayload);
        await stream.WriteAsync(newKeysPacket, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        // 14. Receive NEWKEYS
        SshPacket newKeysReply = await decoder.DecodePacketAsync(stream, ct).ConfigureAwait(false);
        if (newKeysReply.MessageType != (byte)SshMessageType.NewKeys)
        {
            throw new SshConnectionException(
                $"Expected NEWKEYS, got message type {newKeysReply.MessageType}",
                SshDisconnectReason.ProtocolError);
        }

        // The result carries the negotiated names and key material. Applying them is left to the
        // caller.
        return new KeyExchangeResult
        {
            Algorithms = negotiated,
            SessionId = sessionId,
            ExchangeHash = exchangeHash,
            DerivedKeys = derivedKeys
        };
    }

    /// <summary>
    /// Payload is the type byte followed by the value as given. For example, a 261-byte pre-encoded
    /// value gives a 262-byte payload.
    /// </summary>
    private static byte[] BuildKexDhInit(byte[] clientExchangeValue)
    {
        byte[] payload = new byte[1 + clientExchangeValue.Length];
        SshDataWriter writer = new(payload);
        writer.WriteByte((byte)SshMessageType.KexDhInit);
        writer.WriteRaw(clientExchangeValue);
        return payload;
    }

    private static byte[] BuildKexEcdhInit(byte[] clientExchangeValue)
    {
        // Size is the type byte, a 4-byte length, then the point. For example, a 32-byte
        // curve25519 key gives 37 bytes. The DH init message number is reused for ECDH.
        byte[] payload = new byte[1 + 4 + clientExchangeValue.Length];
        SshDataWriter writer = new(payload);
        writer.WriteByte((byte)SshMessageType.KexDhInit);
        writer.WriteString(clientExchangeValue);
        return payload;
    }

    /// <summary>
    /// Reads in order the type byte, then three length-prefixed strings: host key blob, exchange
    /// value, and signature blob. Each is copied out of the span so it outlives the packet buffer.
    /// </summary>
    private static (byte[] serverHostKey, byte[] serverExchangeValue, byte[] signature) ParseKexReply(
        ReadOnlySpan<byte> payload, bool isEcdh)
    {
        SshDataReader reader = new(payload);
        reader.ReadByte(); // message type already checked
        byte[] serverHostKey = reader.ReadStringAsSpan().ToArray();
        // Q_S (ECDH) is a string whose content is the point; f (DH) is an mpint, kept encoded with its length as the DH classes read it
        ReadOnlySpan<byte> exchangeValue = reader.ReadStringAsSpan();
        // For DH the value is wrapped again with its length prefix. For example, 257 content bytes
        // become 261 bytes, so the DH classes and the hash get the encoded mpint form.
        byte[] serverExchangeValue = isEcdh ? exchangeValue.ToArray() : SshBinaryHelpers.EncodeString(exchangeValue);
        byte[] signature = reader.ReadStringAsSpan().ToArray();
        return (serverHostKey, serverExchangeValue, signature);
    }
}

/// <summary>
/// Result of a successful key exchange.
/// </summary>
internal sealed class KeyExchangeResult
{
    /// <summary>
    /// The defaults keep every property non-null until the handler fills them.
    /// </summary>
    public SshAlgorithmSet Algorithms { get; set; } = new();
    public byte[] SessionId { get; set; } = Array.Empty<byte>();
    public byte[] ExchangeHash { get; set; } = Array.Empty<byte>();
    public DerivedKeys DerivedKeys { get; set; } = new();
}
