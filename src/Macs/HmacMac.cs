/*
 * Computes HMAC tags for SSH packets in two ways. Compute and Verify hash a whole buffer in one
 * call, using a stored copy of the key. Update, Finish and Reset instead drive a keyed
 * IncrementalHash across several calls. The two paths share no state, so a one-shot call does not
 * disturb a partial incremental MAC.
 */
using System.Security.Cryptography;
using ZaltaBex.Cryptography;

namespace ZaltaBex.Macs;

/// <summary>
/// HMAC (RFC 2104) over a SHA-2 hash; the concrete classes fix the hash, the SSH name and the ETM flag.
/// </summary>
internal abstract class HmacMac : IMacAlgorithm
{
    private readonly HashAlgorithmName _hash;
    private readonly byte[] _key;
    /// <summary>
    /// Keyed once here; GetHashAndReset restarts it with the same key, so one object serves every
    /// packet.
    /// </summary>
    private readonly IncrementalHash _incremental;
    private bool _disposed;

    /// <summary>Creates the MAC with its key.</summary>
    protected HmacMac(HashAlgorithmName hash, ReadOnlySpan<byte> key, string name, int digestSize, bool isEtm)
    {
        _hash = hash;
        _key = key.ToArray();
        _incremental = IncrementalHash.CreateHMAC(hash, key);
        Name = name;
        DigestSize = digestSize;
        IsEtm = isEtm;
    }

    /// <inheritdoc/>
    public string Name { get; }

    /// <inheritdoc/>
    public int DigestSize { get; }

    /// <inheritdoc/>
    public bool IsEtm { get; }

    /// <inheritdoc/>
    public void Compute(ReadOnlySpan<byte> data, Span<byte> output)
    {
        ThrowIfDisposed();
        CryptographicOperations.HmacData(_hash, _key, data, output);
    }

    /// <inheritdoc/>
    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> mac)
    {
        // Verify recomputes the tag into a stack buffer; it reaches the disposed check through
        // Compute.
        Span<byte> expected = stackalloc byte[DigestSize];
        Compute(data, expected);
        return ConstantTime.Equals(expected, mac);
    }

    /// <inheritdoc/>
    public void Update(ReadOnlySpan<byte> data)
    {
        ThrowIfDisposed();
        _incremental.AppendData(data);
    }

    /// <inheritdoc/>
    public void Finish(Span<byte> output)
    {
        ThrowIfDisposed();
        _incremental.GetHashAndReset(output);
    }

    /// <inheritdoc/>
    public void Reset()
    {
        // Finishing into a throwaway buffer is how the appended data is cleared, because
        // GetHashAndReset is the call that resets the state.
        Span<byte> discarded = stackalloc byte[DigestSize];
        Finish(discarded);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Zeroing clears the copied key after disposal; the flag check above makes a second
        // Dispose call do nothing.
        CryptographicOperations.ZeroMemory(_key);
        _incremental.Dispose();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
