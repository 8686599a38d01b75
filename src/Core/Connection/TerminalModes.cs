using System;
using System.Collections.Generic;
using ZaltaBex.Connection;
using ZaltaBex.Primitives;

namespace ZaltaBex.Core.Connection;

/// <summary>
/// Provides encoding and decoding of SSH terminal modes (RFC 4254 Section 8).
/// </summary>
internal static class TerminalModes
{
    /// <summary>
    /// Encodes terminal modes to a byte array.
    /// </summary>
    /// <param name="modes">The terminal modes to encode.</param>
    /// <returns>Encoded terminal modes data.</returns>
    public static byte[] Encode(Dictionary<TerminalMode, uint> modes)
    {
        if (modes == null || modes.Count == 0)
        {
            // Empty terminal modes - just opcode 0 (TTY_OP_END)
            return new byte[1] { 0 };
        }

        // Calculate required buffer size
        // Each mode: 1 byte opcode + 4 bytes value
        var buffer = new byte[modes.Count * 5 + 1]; // +1 for TTY_OP_END
        var writer = new SshDataWriter(buffer);

        foreach (var mode in modes)
        {
            writer.WriteByte((byte)mode.Key);
            writer.WriteUInt32(mode.Value);
        }

        // TTY_OP_END (opcode 0)
        writer.WriteByte(0);

        return buffer.AsSpan(0, writer.BytesWritten).ToArray();
    }

    /// <summary>
    /// Decodes terminal modes from a byte array.
    /// </summary>
    /// <param name="data">The encoded terminal modes data.</param>
    /// <returns>Dictionary of terminal modes.</returns>
    public static Dictionary<TerminalMode, uint> Decode(ReadOnlySpan<byte> data)
    {
        var modes = new Dictionary<TerminalMode, uint>();

        if (data.Length == 0)
            return modes;

        var reader = new SshDataReader(data);

        while (reader.Remaining > 0)
        {
            var opcode = reader.ReadByte();

            // TTY_OP_END (opcode 0) ends the modes; opcodes 160..255 are undefined and stop parsing (RFC 4254 §8)
            if (opcode == 0 || opcode >= 160)
                break;

            // Each mode is 4 bytes (value) after the opcode
            if (reader.Remaining < 4)
                break;

            var value = reader.ReadUInt32();
            modes[(TerminalMode)opcode] = value;
        }

        return modes;
    }

    /// <summary>
    /// Creates default terminal modes for an xterm-like terminal.
    /// </summary>
    public static Dictionary<TerminalMode, uint> CreateDefault()
    {
        // Common defaults for xterm
        return new Dictionary<TerminalMode, uint>
        {
            [TerminalMode.INTERRUPT] = 3,       // Ctrl-C
            [TerminalMode.QUIT] = 28,           // Ctrl-\
            [TerminalMode.ERASE] = 127,         // DEL
            [TerminalMode.KILL] = 21,           // Ctrl-U
            [TerminalMode.EOF] = 4,             // Ctrl-D
            [TerminalMode.EOL] = 0,             // No end-of-line character
            [TerminalMode.EOL2] = 0,            // No second end-of-line character
            [TerminalMode.START] = 17,          // Ctrl-Q
            [TerminalMode.STOP] = 19,           // Ctrl-S
            [TerminalMode.IGNPAR] = 0,          // Don't ignore parity errors
            [TerminalMode.PARMRK] = 0,          // Don't mark parity errors
            [TerminalMode.INPCK] = 0,           // No input parity check
            [TerminalMode.ISTRIP] = 0,          // Don't strip 8th bit
            [TerminalMode.INLCR] = 0,           // Don't map NL to CR
            [TerminalMode.IGNCR] = 0,           // Don't ignore CR
            [TerminalMode.ICRNL] = 1,           // Map CR to NL on input
            [TerminalMode.IXON] = 0,            // No output flow control
            [TerminalMode.IXANY] = 0,           // Don't restart on any character
            [TerminalMode.IXOFF] = 0,           // No input flow control
            [TerminalMode.ISIG] = 1,            // Enable signals
            [TerminalMode.ICANON] = 1,          // Canonical input
            [TerminalMode.ECHO] = 1,            // Echo input
            [TerminalMode.ECHOE] = 1,           // Visually erase characters
            [TerminalMode.ECHOK] = 1,           // Echo kills
            [TerminalMode.ECHONL] = 0,          // Don't echo NL
            [TerminalMode.NOFLSH] = 0,          // Flush queues on signal
            [TerminalMode.TOSTOP] = 0,          // Don't stop background jobs
            [TerminalMode.IEXTEN] = 1,          // Extended input processing
            [TerminalMode.ECHOCTL] = 1,         // Echo control characters as ^X
            [TerminalMode.ECHOKE] = 1,          // Visually erase killed lines
            [TerminalMode.OPOST] = 1,           // Output processing
            [TerminalMode.ONLCR] = 1,           // Map NL to CR-NL
            [TerminalMode.CS8] = 1,             // 8-bit characters
            [TerminalMode.ISPEED] = 38400,      // Input speed
            [TerminalMode.OSPEED] = 38400       // Output speed
        };
    }
}
