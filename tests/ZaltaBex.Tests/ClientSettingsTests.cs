/*
 * Checks TerminalModes encoding and SshClientSettings.Validate. Each mode is encoded as one opcode
 * byte and a four-byte value, followed by a single zero end byte, and decoding must stop at the
 * first opcode of 160 or above. Validate must throw for each single bad setting applied to
 * otherwise valid settings, and must accept the boundary values.
 */
using ZaltaBex.Authentication;
using ZaltaBex.Client;
using ZaltaBex.Connection;
using ZaltaBex.Core.Connection;

namespace ZaltaBex.Tests;

/// <summary>Job 15 (pty modes) and the settings check every client and factory call makes first.</summary>
public class ClientSettingsTests
{
    [Fact]
    public void TerminalModesRoundTrip()
    {
        var modes = TerminalModes.CreateDefault();

        byte[] encoded = TerminalModes.Encode(modes);

        // n modes take 5n + 1 bytes; for example, 10 modes give 51 bytes.
        Assert.Equal(modes.Count * 5 + 1, encoded.Length);
        Assert.Equal(0, encoded[^1]);
        Assert.Equal(modes, TerminalModes.Decode(encoded));
        Assert.Equal(new byte[] { 0 }, TerminalModes.Encode(new Dictionary<TerminalMode, uint>()));
        // ECHO = 1 encodes as the opcode, the big-endian value 0 0 0 1, and then the end byte 0.
        Assert.Equal([(byte)TerminalMode.ECHO, 0, 0, 0, 1, 0], TerminalModes.Encode(new() { [TerminalMode.ECHO] = 1 }));
        // RFC 4254 §8: opcodes 160..255 stop parsing.
        Assert.Equal(new Dictionary<TerminalMode, uint> { [TerminalMode.ECHO] = 1 },
            TerminalModes.Decode([(byte)TerminalMode.ECHO, 0, 0, 0, 1, 160, 0, 0, 0, 5, 0]));
    }

    [Fact]
    public void ValidateRefusesInvalidSettings()
    {
        // Each entry breaks exactly one rule; the Callback mode counts as a fault here because no
        // HostKeyCallback is set.
        Action<SshClientSettings>[] faults =
        [
            s => s.Host = " ",
            s => s.Port = 0,
            s => s.ConnectionTimeout = TimeSpan.Zero,
            s => s.OperationTimeout = TimeSpan.FromSeconds(-1),
            s => s.KeepAliveInterval = TimeSpan.FromSeconds(-1),
            s => s.HostKeyVerification = HostKeyVerificationMode.Callback,
        ];
        foreach (var fault in faults)
        {
            // Fresh settings are made for each fault, so an earlier fault cannot cause a later
            // throw.
            var settings = new SshClientSettings { Host = "127.0.0.1" };
            fault(settings);
            Assert.Throws<InvalidOperationException>(settings.Validate);
        }

        // Port 65535 and Callback mode with a callback supplied must pass; the test fails here
        // only if Validate throws.
        new SshClientSettings { Host = "127.0.0.1", Port = 65535, HostKeyVerification = HostKeyVerificationMode.Callback, HostKeyCallback = _ => true }.Validate();
    }
}
