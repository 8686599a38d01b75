/*
 * Wraps an HMAC-SHA2-512 implementation chosen once at construction, plain or encrypt-then-MAC,
 * and passes every property and call straight through to it. The name, digest size and incremental
 * Update, Finish and Reset behaviour all come from that implementation.
 */
using ZaltaBex.Cryptography;

namespace ZaltaBex.Macs;

/// <summary>
/// HMAC-SHA2-512 の実装。RFC 2104 / RFC 6668 準拠。
/// 標準環境（非ETM）用と ETM（Encrypt-then-MAC）用をサポート。
/// </summary>
public sealed class HmacSha512 : IMacAlgorithm
{
    private readonly IMacAlgorithm _impl;

    /// <summary>
    /// HMAC-SHA2-512 を初期化する。
    /// </summary>
    /// <param name="key">HMACキー。</param>
    /// <param name="isEtm">ETMモードの場合はtrue。</param>
    public HmacSha512(ReadOnlySpan<byte> key, bool isEtm = false)
    {
        // False selects the plain variant and true the ETM one. The choice is fixed for the
        // instance's lifetime.
        _impl = !isEtm
            ? new HmacSha512Mac(key)
            : new HmacSha512EtmMac(key);
    }

    public string Name => _impl.Name;
    public int DigestSize => _impl.DigestSize;
    public bool IsEtm => _impl.IsEtm;

    public void Compute(ReadOnlySpan<byte> data, Span<byte> output)
        => _impl.Compute(data, output);

    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> mac)
        => _impl.Verify(data, mac);

    public void Update(ReadOnlySpan<byte> data)
        => _impl.Update(data);

    public void Finish(Span<byte> output)
        => _impl.Finish(output);

    public void Reset()
        => _impl.Reset();

    public void Dispose()
        => _impl?.Dispose();
}
