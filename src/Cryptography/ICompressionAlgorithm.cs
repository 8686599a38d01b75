namespace ZaltaBex.Cryptography;

/// <summary>
/// A payload compression method.
/// </summary>
public interface ICompressionAlgorithm : IDisposable
{
    /// <summary>SSH algorithm name ("none" disables compression).</summary>
    string Name { get; }

    /// <summary>Upper bound of the compressed size of <paramref name="inputLength"/> bytes.</summary>
    int GetMaxCompressedLength(int inputLength);

    /// <summary>Compresses <paramref name="input"/> into <paramref name="output"/>; returns the compressed length.</summary>
    int Compress(ReadOnlySpan<byte> input, Span<byte> output);

    /// <summary>Decompresses <paramref name="input"/> into <paramref name="output"/>; returns the decompressed length.</summary>
    int Decompress(ReadOnlySpan<byte> input, Span<byte> output);
}
