using System;
using System.Linq;
using ZaltaBex.Common;
using ZaltaBex.Cryptography;

namespace ZaltaBex.Transport;

/// <summary>
/// Negotiates encryption algorithms between client and server per RFC 4253 Section 7.1.
/// Implements negotiation logic by finding first matching algorithm.
/// </summary>
internal static class AlgorithmNegotiator
{
    /// <summary>
    /// Negotiates algorithms by finding common algorithms between client and server KEXINIT messages.
    /// Implements RFC 4253 Section 7.1 algorithm selection.
    /// </summary>
    /// <param name="clientKexInit">Client's KEXINIT message.</param>
    /// <param name="serverKexInit">Server's KEXINIT message.</param>
    /// <param name="registry">Algorithm registry (used for validation).</param>
    /// <returns>Complete set of negotiated algorithms.</returns>
    /// <exception cref="SshConnectionException">
    /// Thrown when algorithm negotiation fails for any category.
    /// </exception>
    public static SshAlgorithmSet Negotiate(
        KexInitMessage clientKexInit,
        KexInitMessage serverKexInit,
        ISshAlgorithmRegistry registry)
    {
        if (clientKexInit == null)
        {
            throw new ArgumentNullException(nameof(clientKexInit));
        }

        if (serverKexInit == null)
        {
            throw new ArgumentNullException(nameof(serverKexInit));
        }

        if (registry == null)
        {
            throw new ArgumentNullException(nameof(registry));
        }

        // Negotiate each algorithm category independently
        var kexAlgorithm = NegotiateAlgorithm(
            clientKexInit.KexAlgorithms,
            serverKexInit.KexAlgorithms,
            "key exchange");

        var hostKeyAlgorithm = NegotiateAlgorithm(
            clientKexInit.ServerHostKeyAlgorithms,
            serverKexInit.ServerHostKeyAlgorithms,
            "host key");

        var encryptionClientToServer = NegotiateAlgorithm(
            clientKexInit.EncryptionAlgorithmsClientToServer,
            serverKexInit.EncryptionAlgorithmsClientToServer,
            "encryption (client to server)");

        var encryptionServerToClient = NegotiateAlgorithm(
            clientKexInit.EncryptionAlgorithmsServerToClient,
            serverKexInit.EncryptionAlgorithmsServerToClient,
            "encryption (server to client)");

        var macClientToServer = NegotiateAlgorithm(
            clientKexInit.MacAlgorithmsClientToServer,
            serverKexInit.MacAlgorithmsClientToServer,
            "MAC (client to server)",
            allowEmpty: true);  // AEAD ciphers don't need MAC

        var macServerToClient = NegotiateAlgorithm(
            clientKexInit.MacAlgorithmsServerToClient,
            serverKexInit.MacAlgorithmsServerToClient,
            "MAC (server to client)",
            allowEmpty: true);  // AEAD ciphers don't need MAC

        var compressionClientToServer = NegotiateAlgorithm(
            clientKexInit.CompressionAlgorithmsClientToServer,
            serverKexInit.CompressionAlgorithmsClientToServer,
            "compression (client to server)");

        var compressionServerToClient = NegotiateAlgorithm(
            clientKexInit.CompressionAlgorithmsServerToClient,
            serverKexInit.CompressionAlgorithmsServerToClient,
            "compression (server to client)");

        // Validate negotiated algorithms are actually implemented
        ValidateAlgorithm(kexAlgorithm, registry.IsKeyExchangeSupported, "key exchange");
        ValidateAlgorithm(hostKeyAlgorithm, registry.IsHostKeySupported, "host key");
        ValidateAlgorithm(encryptionClientToServer, registry.IsCipherSupported, "encryption (C2S)");
        ValidateAlgorithm(encryptionServerToClient, registry.IsCipherSupported, "encryption (S2C)");

        if (!string.IsNullOrEmpty(macClientToServer))
        {
            ValidateAlgorithm(macClientToServer, registry.IsMacSupported, "MAC (C2S)");
        }

        if (!string.IsNullOrEmpty(macServerToClient))
        {
            ValidateAlgorithm(macServerToClient, registry.IsMacSupported, "MAC (S2C)");
        }

        ValidateAlgorithm(compressionClientToServer, registry.IsCompressionSupported, "compression (C2S)");
        ValidateAlgorithm(compressionServerToClient, registry.IsCompressionSupported, "compression (S2C)");

        // Check if encryption ciphers are AEAD
        var c2sCipherInfo = registry.GetCipherInfo(encryptionClientToServer);
        var s2cCipherInfo = registry.GetCipherInfo(encryptionServerToClient);

        // For AEAD ciphers, MAC is not needed (authentication is built-in)
        if (c2sCipherInfo.IsAead)
        {
            macClientToServer = "";
        }

        if (s2cCipherInfo.IsAead)
        {
            macServerToClient = "";
        }

        // Non-AEAD ciphers require MAC
        if (!c2sCipherInfo.IsAead && string.IsNullOrEmpty(macClientToServer))
        {
            throw new SshConnectionException(
                $"Non-AEAD cipher {encryptionClientToServer} requires a MAC algorithm",
                SshDisconnectReason.KeyExchangeFailed);
        }

        if (!s2cCipherInfo.IsAead && string.IsNullOrEmpty(macServerToClient))
        {
            throw new SshConnectionException(
                $"Non-AEAD cipher {encryptionServerToClient} requires a MAC algorithm",
                SshDisconnectReason.KeyExchangeFailed);
        }

        return new SshAlgorithmSet
        {
            KeyExchange = kexAlgorithm,
            HostKey = hostKeyAlgorithm,
            EncryptionClientToServer = encryptionClientToServer,
            EncryptionServerToClient = encryptionServerToClient,
            MacClientToServer = macClientToServer ?? "",
            MacServerToClient = macServerToClient ?? "",
            CompressionClientToServer = compressionClientToServer,
            CompressionServerToClient = compressionServerToClient,
        };
    }

    /// <summary>
    /// Negotiates a single algorithm by finding the first common algorithm.
    /// RFC 4253 Section 7.1: client's preferred algorithm that server supports.
    /// </summary>
    /// <param name="clientList">Client's algorithm preference list.</param>
    /// <param name="serverList">Server's algorithm preference list.</param>
    /// <param name="algorithmType">Algorithm type name for error messages.</param>
    /// <param name="allowEmpty">Allow empty string as valid negotiation result.</param>
    /// <returns>Negotiated algorithm name.</returns>
    /// <exception cref="SshConnectionException">
    /// Thrown when no common algorithm is found.
    /// </exception>
    private static string NegotiateAlgorithm(
        string[] clientList,
        string[] serverList,
        string algorithmType,
        bool allowEmpty = false)
    {
        // Handle empty client list
        if (clientList == null || clientList.Length == 0)
        {
            if (allowEmpty)
            {
                return "";
            }

            throw new SshConnectionException(
                $"Client has no {algorithmType} algorithms",
                SshDisconnectReason.KeyExchangeFailed);
        }

        // Handle empty server list
        if (serverList == null || serverList.Length == 0)
        {
            if (allowEmpty)
            {
                return "";
            }

            throw new SshConnectionException(
                $"Server has no {algorithmType} algorithms",
                SshDisconnectReason.KeyExchangeFailed);
        }

        // Find first client algorithm that exists in server list
        // This implements RFC 4253 Section 7.1 "first match wins"
        foreach (var clientAlgorithm in clientList)
        {
            if (serverList.Contains(clientAlgorithm))
            {
                return clientAlgorithm;
            }
        }

        // No common algorithm found
        if (allowEmpty)
        {
            return "";
        }

        // Build error message with both lists
        var clientListStr = string.Join(", ", clientList);
        var serverListStr = string.Join(", ", serverList);

        throw new SshConnectionException(
            $"Failed to negotiate {algorithmType} algorithm. " +
            $"Client offered: [{clientListStr}], " +
            $"Server offered: [{serverListStr}]",
            SshDisconnectReason.KeyExchangeFailed);
    }

    /// <summary>
    /// Validates that a negotiated algorithm is actually implemented.
    /// </summary>
    /// <param name="algorithm">Algorithm name to validate.</param>
    /// <param name="isSupportedFunc">Function to check if algorithm is supported.</param>
    /// <param name="algorithmType">Algorithm type name for error messages.</param>
    /// <exception cref="SshConnectionException">
    /// Thrown when algorithm is not implemented.
    /// </exception>
    private static void ValidateAlgorithm(
        string algorithm,
        Func<string, bool> isSupportedFunc,
        string algorithmType)
    {
        if (string.IsNullOrEmpty(algorithm))
        {
            return;  // Empty string is allowed (e.g., AEAD MAC)
        }

        if (!isSupportedFunc(algorithm))
        {
            throw new SshConnectionException(
                $"Negotiated {algorithmType} algorithm '{algorithm}' is not implemented",
                SshDisconnectReason.KeyExchangeFailed);
        }
    }
}
