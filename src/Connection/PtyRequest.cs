namespace ZaltaBex.Connection;

/// <summary>
/// Parameters of a pseudo-terminal request ("pty-req", RFC 4254 §6.2). The defaults describe a plain 80×24 xterm.
/// </summary>
public sealed class PtyRequest
{
    /// <summary>
    /// Gets or sets the TERM value (null sends "xterm").
    /// </summary>
    public string? TerminalType { get; set; } = "xterm";

    /// <summary>
    /// Gets or sets the width in characters.
    /// </summary>
    public uint WidthChars { get; set; } = 80;

    /// <summary>
    /// Gets or sets the height in rows.
    /// </summary>
    public uint HeightRows { get; set; } = 24;

    /// <summary>
    /// Gets or sets the width in pixels (0 = not given).
    /// </summary>
    public uint WidthPixels { get; set; }

    /// <summary>
    /// Gets or sets the height in pixels (0 = not given).
    /// </summary>
    public uint HeightPixels { get; set; }

    /// <summary>
    /// Gets or sets the terminal modes to set (null keeps the server's defaults).
    /// </summary>
    public Dictionary<TerminalMode, uint>? Modes { get; set; }
}
