namespace ZaltaBex.Transport;

/// <summary>
/// The server host key received during key exchange; a handler sets <see cref="Accept"/> to trust it.
/// </summary>
public sealed class HostKeyEventArgs : EventArgs
{
    /// <summary>Creates the arguments.</summary>
    /// <param name="algorithm">Negotiated host key algorithm.</param>
    /// <param name="hostKey">The host key blob (K_S).</param>
    /// <param name="fingerprint">SHA256 fingerprint ("SHA256:…").</param>
    public HostKeyEventArgs(string algorithm, byte[] hostKey, string fingerprint)
    {
        Algorithm = algorithm;
        HostKey = hostKey;
        Fingerprint = fingerprint;
    }

    /// <summary>Negotiated host key algorithm.</summary>
    public string Algorithm { get; }

    /// <summary>The host key blob as sent by the server.</summary>
    public byte[] HostKey { get; }

    /// <summary>SHA256 fingerprint of the host key.</summary>
    public string Fingerprint { get; }

    /// <summary>Whether the key is trusted; false aborts the connection.</summary>
    public bool Accept { get; set; }
}
