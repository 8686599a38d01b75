/*
 * Picks one of two HMAC-SHA2-256 implementations, plain or encrypt-then-MAC, at construction and
 * forwards every property and call to it. One-shot Compute and Verify and the incremental Update,
 * Finish and Reset sequence therefore behave as the chosen implementation does. A helper compares
 * byte spans by folding the XOR of each byte pair into one accumulator.
 */
using System.Security.Cryptography;
using ZaltaBex.Cryptography;

namespace ZaltaBex.Macs;

/// <summary>
/// 定数時間比較ユーティリティ（タイミング攻撃対策）
/// これは意図的に最適化されていない実装であり、すべてのバイトを比較する。
/// </summary>
internal static class ConstantTime
{
    /// <summary>
    /// 2つのスパンを定数時間で比較する。
    /// </summary>
    public static bool Equals(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Spans of different lengths return false at once, before any byte is read.
        if (a.Length != b.Length) return false;
        int diff = 0;
        for (int i = 0; i < a.Length; i++)
        {
            // A differing bit at any position leaves diff nonzero, and the loop never exits early
            // on a mismatch.
            diff |= a[i] ^ b[i];
        }
        return diff == 0;
    }
}

/// <summary>
/// HMAC-SHA2-256 の実装。RFC 2104 / RFC 6668 準拠。
/// 標準環境（非ETM）用と ETM（Encrypt-then-MAC）用をサポート。
/// </summary>
public sealed class HmacSha256 : IMacAlgorithm
{
    private readonly IMacAlgorithm _impl;

    /// <summary>
    /// HMAC-SHA2-256 を初期化する。
    /// </summary>
    /// <param name="key">HMACキー。</param>
    /// <param name="isEtm">ETMモードの場合はtrue。</param>
    public HmacSha256(ReadOnlySpan<byte> key, bool isEtm = false)
    {
        // The mode is fixed here in a readonly field, so an instance cannot switch between plain
        // and ETM after creation.
        _impl = !isEtm
            ? new HmacSha256Mac(key)
            : new HmacSha256EtmMac(key);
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
