namespace ZaltaBex.Connection;

/// <summary>
/// Terminal mode opcodes of a pty request (names and values from RFC 4254 §8).
/// </summary>
public enum TerminalMode : byte
{
    /// <summary>Interrupt character.</summary>
    INTERRUPT = 1,
    /// <summary>Quit character.</summary>
    QUIT = 2,
    /// <summary>Erase the character to the left of the cursor.</summary>
    ERASE = 3,
    /// <summary>Kill the current input line.</summary>
    KILL = 4,
    /// <summary>End-of-file character.</summary>
    EOF = 5,
    /// <summary>End-of-line character.</summary>
    EOL = 6,
    /// <summary>Additional end-of-line character.</summary>
    EOL2 = 7,
    /// <summary>Continues paused output.</summary>
    START = 8,
    /// <summary>Pauses output.</summary>
    STOP = 9,
    /// <summary>Ignore parity errors.</summary>
    IGNPAR = 30,
    /// <summary>Mark parity and framing errors.</summary>
    PARMRK = 31,
    /// <summary>Check parity errors.</summary>
    INPCK = 32,
    /// <summary>Strip the eighth bit.</summary>
    ISTRIP = 33,
    /// <summary>Map NL to CR on input.</summary>
    INLCR = 34,
    /// <summary>Ignore CR on input.</summary>
    IGNCR = 35,
    /// <summary>Map CR to NL on input.</summary>
    ICRNL = 36,
    /// <summary>Enable output flow control.</summary>
    IXON = 38,
    /// <summary>Any character restarts stopped output.</summary>
    IXANY = 39,
    /// <summary>Enable input flow control.</summary>
    IXOFF = 40,
    /// <summary>Enable signals INTR, QUIT, SUSP.</summary>
    ISIG = 50,
    /// <summary>Canonical input (erase and kill processing).</summary>
    ICANON = 51,
    /// <summary>Echo input.</summary>
    ECHO = 53,
    /// <summary>Visually erase characters.</summary>
    ECHOE = 54,
    /// <summary>Kill character discards the line.</summary>
    ECHOK = 55,
    /// <summary>Echo NL even if ECHO is off.</summary>
    ECHONL = 56,
    /// <summary>Do not flush after interrupt.</summary>
    NOFLSH = 57,
    /// <summary>Stop background jobs that write to the terminal.</summary>
    TOSTOP = 58,
    /// <summary>Enable extensions.</summary>
    IEXTEN = 59,
    /// <summary>Echo control characters as ^X.</summary>
    ECHOCTL = 60,
    /// <summary>Visual erase for line kill.</summary>
    ECHOKE = 61,
    /// <summary>Enable output processing.</summary>
    OPOST = 70,
    /// <summary>Map NL to CR-NL on output.</summary>
    ONLCR = 72,
    /// <summary>8-bit characters.</summary>
    CS8 = 91,
    /// <summary>Input baud rate.</summary>
    ISPEED = 128,
    /// <summary>Output baud rate.</summary>
    OSPEED = 129
}
