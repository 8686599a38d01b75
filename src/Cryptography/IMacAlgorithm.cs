namespace ZaltaBex.Cryptography;

/// <summary>
/// A message authentication code for SSH packets.
/// </summary>
public interface IMacAlgorithm : IDisposable
{
    /// <summary>SSH algorithm name.</summary>
    string Name { get; }

    /// <summary>MAC length in bytes.</summary>
    int DigestSize { get; }

    /// <summary>True for encrypt-then-MAC variants (MAC over the encrypted packet, length in clear).</summary>
    bool IsEtm { get; }

    /// <summary>Computes the MAC of <paramref name="data"/> into <paramref name="output"/>.</summary>
    void Compute(ReadOnlySpan<byte> data, Span<byte> output);

    /// <summary>Returns true when <paramref name="mac"/> is the MAC of <paramref name="data"/> (constant-time compare).</summary>
    bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> mac);

    /// <summary>Appends data to an incremental MAC computation.</summary>
    void Update(ReadOnlySpan<byte> data);

    /// <summary>Writes the MAC of the data appended so far and starts a new computation.</summary>
    void Finish(Span<byte> output);

    /// <summary>Discards the data appended so far.</summary>
    void Reset();
}
