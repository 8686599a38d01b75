using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using ZaltaBex.Common;
using ZaltaBex.Primitives;

namespace ZaltaBex.Transport;

/// <summary>
/// Represents an SSH_MSG_KEXINIT message (type 20).
/// Contains algorithm negotiation by both client and server.
/// RFC 4253 Section 7.1.
/// </summary>
internal sealed class KexInitMessage
{
    /// <summary>
    /// Gets the 16-byte cookie (random data for negotiation uniqueness).
    /// </summary>
    public byte[] Cookie { get; }

    /// <summary>
    /// Gets the algorithms for key exchange.
    /// </summary>
    public string[] KexAlgorithms { get; }

    /// <summary>
    /// Gets the supported server host key algorithms.
    /// </summary>
    public string[] ServerHostKeyAlgorithms { get; }

    /// <summary>
    /// Gets the algorithms for the encryption/decryption.
    /// </summary>
    public string[] EncryptionAlgorithmsClientToServer { get; }

    /// <summary>
    /// Gets the algorithms for the encryption/decryption.
    /// </summary>
    public string[] EncryptionAlgorithmsServerToClient { get; }

    /// <summary>
    /// Gets the algorithms for the integrity (MAC).
    /// </summary>
    public string[] MacAlgorithmsClientToServer { get; }

    /// <summary>
    /// Gets the algorithms for the integrity (MAC).
    /// </summary>
    public string[] MacAlgorithmsServerToClient { get; }

    /// <summary>
    /// Gets the algorithms for compression.
    /// </summary>
    public string[] CompressionAlgorithmsClientToServer { get; }

    /// <summary>
    /// Gets the algorithms for compression.
    /// </summary>
    public string[] CompressionAlgorithmsServerToClient { get; }

    /// <summary>
    /// Gets the supported languages (usually empty).
    /// </summary>
    public string[] LanguagesClientToServer { get; }

    /// <summary>
    /// Gets the supported languages (usually empty).
    /// </summary>
    public string[] LanguagesServerToClient { get; }

    /// <summary>
    /// Gets a value indicating whether a key exchange packet follows this packet.
    /// </summary>
    public bool FirstKexPacketFollows { get; }

    /// <summary>
    /// Gets reserved (reserved for future extension).
    /// </summary>
    public uint Reserved { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="KexInitMessage"/> class.
    /// </summary>
    /// <param name="cookie">16-byte random cookie.</param>
    /// <param name="kexAlgorithms">Key exchange algorithms.</param>
    /// <param name="serverHostKeyAlgorithms">Server host key algorithms.</param>
    /// <param name="encryptionAlgorithmsClientToServer">Encryption algorithms (client to server).</param>
    /// <param name="encryptionAlgorithmsServerToClient">Encryption algorithms (server to client).</param>
    /// <param name="macAlgorithmsClientToServer">MAC algorithms (client to server).</param>
    /// <param name="macAlgorithmsServerToClient">MAC algorithms (server to client).</param>
    /// <param name="compressionAlgorithmsClientToServer">Compression algorithms (client to server).</param>
    /// <param name="compressionAlgorithmsServerToClient">Compression algorithms (server to client).</param>
    /// <param name="languagesClientToServer">Languages (client to server).</param>
    /// <param name="languagesServerToClient">Languages (server to client).</param>
    /// <param name="firstKexPacketFollows">First KEX packet follows flag.</param>
    /// <param name="reserved">Reserved value.</param>
    public KexInitMessage(
        byte[] cookie,
        string[] kexAlgorithms,
        string[] serverHostKeyAlgorithms,
        string[] encryptionAlgorithmsClientToServer,
        string[] encryptionAlgorithmsServerToClient,
        string[] macAlgorithmsClientToServer,
        string[] macAlgorithmsServerToClient,
        string[] compressionAlgorithmsClientToServer,
        string[] compressionAlgorithmsServerToClient,
        string[]? languagesClientToServer = null,
        string[]? languagesServerToClient = null,
        bool firstKexPacketFollows = false,
        uint reserved = 0)
    {
        if (cookie == null || cookie.Length != 16)
        {
            throw new ArgumentException("Cookie must be exactly 16 bytes", nameof(cookie));
        }

        Cookie = cookie;
        KexAlgorithms = kexAlgorithms ?? throw new ArgumentNullException(nameof(kexAlgorithms));
        ServerHostKeyAlgorithms = serverHostKeyAlgorithms ?? throw new ArgumentNullException(nameof(serverHostKeyAlgorithms));
        EncryptionAlgorithmsClientToServer = encryptionAlgorithmsClientToServer ?? throw new ArgumentNullException(nameof(encryptionAlgorithmsClientToServer));
        EncryptionAlgorithmsServerToClient = encryptionAlgorithmsServerToClient ?? throw new ArgumentNullException(nameof(encryptionAlgorithmsServerToClient));
        MacAlgorithmsClientToServer = macAlgorithmsClientToServer ?? throw new ArgumentNullException(nameof(macAlgorithmsClientToServer));
        MacAlgorithmsServerToClient = macAlgorithmsServerToClient ?? throw new ArgumentNullException(nameof(macAlgorithmsServerToClient));
        CompressionAlgorithmsClientToServer = compressionAlgorithmsClientToServer ?? throw new ArgumentNullException(nameof(compressionAlgorithmsClientToServer));
        CompressionAlgorithmsServerToClient = compressionAlgorithmsServerToClient ?? throw new ArgumentNullException(nameof(compressionAlgorithmsServerToClient));
        LanguagesClientToServer = languagesClientToServer ?? Array.Empty<string>();
        LanguagesServerToClient = languagesServerToClient ?? Array.Empty<string>();
        FirstKexPacketFollows = firstKexPacketFollows;
        Reserved = reserved;
    }

    /// <summary>
    /// Creates a KEXINIT message for the client.
    /// Generates a random 16-byte cookie and populates algorithms from the transport settings.
    /// </summary>
    /// <param name="settings">Transport settings with allowed algorithms.</param>
    /// <returns>A new KEXINIT message.</returns>
    public static KexInitMessage CreateClientKexInit(SshTransportSettings settings)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // Generate random 16-byte cookie
        var cookie = new byte[16];
        RandomNumberGenerator.Fill(cookie);

        return new KexInitMessage(
            cookie: cookie,
            kexAlgorithms: ToArray(settings.KeyExchangeAlgorithms),
            serverHostKeyAlgorithms: ToArray(settings.HostKeyAlgorithms),
            encryptionAlgorithmsClientToServer: ToArray(settings.EncryptionAlgorithmsClientToServer),
            encryptionAlgorithmsServerToClient: ToArray(settings.EncryptionAlgorithmsServerToClient),
            macAlgorithmsClientToServer: ToArray(settings.MacAlgorithmsClientToServer),
            macAlgorithmsServerToClient: ToArray(settings.MacAlgorithmsServerToClient),
            compressionAlgorithmsClientToServer: ToArray(settings.CompressionAlgorithmsClientToServer),
            compressionAlgorithmsServerToClient: ToArray(settings.CompressionAlgorithmsServerToClient),
            languagesClientToServer: null,  // Empty for both directions
            languagesServerToClient: null,
            firstKexPacketFollows: settings.FirstKexPacketFollows,
            reserved: 0);
    }

    /// <summary>
    /// Parses a KEXINIT message from bytes (without packet header).
    /// </summary>
    /// <param name="payload">The message payload, starting with the message type byte.</param>
    /// <returns>Parsed KEXINIT message.</returns>
    public static KexInitMessage Parse(ReadOnlySpan<byte> payload)
    {
        var reader = new SshDataReader(payload);

        // Read and check message type byte
        var messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.KexInit)
        {
            throw new ArgumentException($"Invalid message type for KEXINIT: expected {(byte)SshMessageType.KexInit}, got {messageType}");
        }

        // Read 16-byte cookie
        if (reader.Remaining < 16)
        {
            throw new ArgumentException("Not enough data for cookie");
        }

        var cookie = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            cookie[i] = reader.ReadByte();
        }

        // Read name-lists
        var kexAlgorithms = reader.ReadNameList();
        var serverHostKeyAlgorithms = reader.ReadNameList();
        var encC2S = reader.ReadNameList();
        var encS2C = reader.ReadNameList();
        var macC2S = reader.ReadNameList();
        var macS2C = reader.ReadNameList();
        var compC2S = reader.ReadNameList();
        var compS2C = reader.ReadNameList();
        var langC2S = reader.ReadNameList();
        var langS2C = reader.ReadNameList();

        // Read boolean and uint32
        var firstKexPacketFollows = reader.ReadBoolean();
        var reserved = reader.ReadUInt32();

        return new KexInitMessage(
            cookie: cookie,
            kexAlgorithms: kexAlgorithms,
            serverHostKeyAlgorithms: serverHostKeyAlgorithms,
            encryptionAlgorithmsClientToServer: encC2S,
            encryptionAlgorithmsServerToClient: encS2C,
            macAlgorithmsClientToServer: macC2S,
            macAlgorithmsServerToClient: macS2C,
            compressionAlgorithmsClientToServer: compC2S,
            compressionAlgorithmsServerToClient: compS2C,
            languagesClientToServer: langC2S,
            languagesServerToClient: langS2C,
            firstKexPacketFollows: firstKexPacketFollows,
            reserved: reserved);
    }

    /// <summary>
    /// Serializes the KEXINIT message to bytes (without packet header).
    /// </summary>
    /// <returns>The serialized message bytes.</returns>
    public byte[] ToBytes()
    {
        // Calculate total size needed
        var totalSize = 1 + // Message type
                        16 + // Cookie
                        CalculateNameListSize(KexAlgorithms) +
                        CalculateNameListSize(ServerHostKeyAlgorithms) +
                        CalculateNameListSize(EncryptionAlgorithmsClientToServer) +
                        CalculateNameListSize(EncryptionAlgorithmsServerToClient) +
                        CalculateNameListSize(MacAlgorithmsClientToServer) +
                        CalculateNameListSize(MacAlgorithmsServerToClient) +
                        CalculateNameListSize(CompressionAlgorithmsClientToServer) +
                        CalculateNameListSize(CompressionAlgorithmsServerToClient) +
                        CalculateNameListSize(LanguagesClientToServer) +
                        CalculateNameListSize(LanguagesServerToClient) +
                        1 + // FirstKexPacketFollows
                        4; // Reserved

        var buffer = new byte[totalSize];
        var writer = new SshDataWriter(buffer);

        // Write KEXINIT message type
        writer.WriteByte((byte)SshMessageType.KexInit);

        // Write 16-byte cookie
        writer.WriteRaw(Cookie);

        // Write all 10 name-lists
        writer.WriteNameList(KexAlgorithms);
        writer.WriteNameList(ServerHostKeyAlgorithms);
        writer.WriteNameList(EncryptionAlgorithmsClientToServer);
        writer.WriteNameList(EncryptionAlgorithmsServerToClient);
        writer.WriteNameList(MacAlgorithmsClientToServer);
        writer.WriteNameList(MacAlgorithmsServerToClient);
        writer.WriteNameList(CompressionAlgorithmsClientToServer);
        writer.WriteNameList(CompressionAlgorithmsServerToClient);
        writer.WriteNameList(LanguagesClientToServer);
        writer.WriteNameList(LanguagesServerToClient);

        // Write boolean and uint32
        writer.WriteBoolean(FirstKexPacketFollows);
        writer.WriteUInt32(Reserved);

        return buffer;
    }

    private static int CalculateNameListSize(string[] names)
    {
        if (names == null || names.Length == 0)
        {
            return 4; // Empty name-list: 4-byte length only
        }

        // Calculate actual size
        var joined = string.Join(",", names);
        return 4 + Encoding.UTF8.GetByteCount(joined);
    }

    private static string[] ToArray(IReadOnlyList<string> list)
    {
        if (list == null)
        {
            return Array.Empty<string>();
        }

        var array = new string[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            array[i] = list[i];
        }

        return array;
    }
}
