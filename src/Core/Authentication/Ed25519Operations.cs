/*
 * Implements Ed25519 signing and verification with BigInteger arithmetic modulo P. Sign hashes the
 * 32-byte seed with SHA-512, clamps the low half into the secret scalar, derives a per-message
 * scalar from the high half and the message, and returns R followed by S. Verify recomputes the
 * challenge hash and checks that [S]B plus [k] times the negated public key encodes back to R.
 * Both paths multiply through ScalarMult, which decodes the base point on each call and runs
 * double-and-add over PointAdd, keeping affine (x, y) coordinates reduced into [0, P). Scalars and
 * points cross the byte boundary as 32-byte little-endian values.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace ZaltaBex.Core.Authentication;

/// <summary>
/// Implementation of Ed25519 signing and verification using SHA-512.
/// Based on RFC 8032.
/// </summary>
internal static class Ed25519Operations
{
    // Ed25519 curve parameters (Curve25519 twisted Edwards curve)
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    /// <summary>
    /// L is the group order that every scalar is reduced by, and D is the curve constant used by
    /// IsOnCurve, DecodePoint and PointAdd.
    /// </summary>
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    private static readonly BigInteger D = BigInteger.Parse("37095705934669439343138083508754565189542113879843219016388785533085940283555");

    // Base point
    private static readonly byte[] BasePointEncoded = new byte[] { 0x58, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66,
                                                                     0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66,
                                                                     0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66, 0x66,
                                                                     0x66, 0x66 };

    // Square root of -1 mod p
    private static readonly BigInteger I = BigInteger.ModPow(2, (P - 1) / 4, P);

    /// <summary>
    /// Signs a message using Ed25519.
    /// </summary>
    public static byte[] Sign(byte[] privateKeySeed, byte[] publicKey, ReadOnlySpan<byte> message)
    {
        if (privateKeySeed.Length != 32)
            throw new ArgumentException("Private key seed must be 32 bytes", nameof(privateKeySeed));
        if (publicKey.Length != 32)
            throw new ArgumentException("Public key must be 32 bytes", nameof(publicKey));

        // Hash the private key seed
        byte[] privateKeyHash;
        using (var sha512 = SHA512.Create())
        {
            privateKeyHash = sha512.ComputeHash(privateKeySeed);
        }

        // First 32 bytes are the scalar
        var scalar = new byte[32];
        // The low half becomes the secret scalar a, and the high half copied below seeds r, so the
        // same seed and message always produce the same signature.
        Array.Copy(privateKeyHash, 0, scalar, 0, 32);

        // Clear bottom 3 bits
        scalar[0] &= 248;
        // Clear top bit
        scalar[31] &= 127;
        // Set bit 254
        scalar[31] |= 64;

        // Second 32 bytes for nonce
        var nonce = new byte[32];
        Array.Copy(privateKeyHash, 32, nonce, 0, 32);

        // Compute r = SHA-512(nonce || message)
        byte[] r;
        using (var sha512 = SHA512.Create())
        {
            sha512.TransformBlock(nonce, 0, 32, null, 0);
            sha512.TransformFinalBlock(message.ToArray(), 0, message.Length);
            r = sha512.Hash!;
        }

        // Reduce r modulo L
        var rScalar = ReduceModL(r);

        // Compute R = r * B
        var (rx, ry) = ScalarMult(rScalar);

        // Encode R
        var rEncoded = EncodePoint(rx, ry);

        // Compute k = SHA-512(R || A || message)
        byte[] k;
        using (var sha512 = SHA512.Create())
        {
            sha512.TransformBlock(rEncoded, 0, 32, null, 0);
            sha512.TransformBlock(publicKey, 0, 32, null, 0);
            sha512.TransformFinalBlock(message.ToArray(), 0, message.Length);
            k = sha512.Hash!;
        }

        // k binds the signature to R, the public key and the message, and is reduced mod L like r.
        var kScalar = ReduceModL(k);

        // Compute s = (r + k * a) mod L
        var aScalar = DecodeScalar(scalar);
        // All three operands are non-negative, so the remainder already lies in [0, L); the sign
        // check below is only a guard.
        var sScalar = (rScalar + (kScalar * aScalar)) % L;
        if (sScalar < 0)
            sScalar += L;

        // Encode signature
        var signature = new byte[64];
        Array.Copy(rEncoded, 0, signature, 0, 32);
        // S fills the upper 32 bytes little-endian, after the encoded R.
        EncodeScalar(sScalar, signature, 32);

        return signature;
    }

    /// <summary>
    /// Verifies an Ed25519 signature (RFC 8032 §5.1.7): checks [S]B = R + [k]A with k = SHA-512(R || A || message) mod L.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        // Wrong lengths return false instead of throwing, unlike Sign.
        if (publicKey.Length != 32 || signature.Length != 64)
            return false;

        var sScalar = DecodeScalar(signature.Slice(32).ToArray());
        // S is read from 32 bytes and can reach 2^256 - 1, so values at or above L are refused as
        // non-canonical.
        if (sScalar >= L)
            return false;

        var (ax, ay) = DecodePoint(publicKey.ToArray());
        // DecodePoint does not check that a square root exists, so this on-curve test is what
        // rejects a y with no matching x.
        if (ay >= P || ax >= P || !IsOnCurve(ax, ay))
            return false;

        using var sha512 = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        sha512.AppendData(signature.Slice(0, 32));
        sha512.AppendData(publicKey);
        sha512.AppendData(message);
        var kScalar = ReduceModL(sha512.GetHashAndReset());

        // [S]B + [k](-A) must encode to R
        var (sx, sy) = ScalarMult(sScalar);
        // Negating x gives -A on this curve; the final % P maps ax = 0 to 0 rather than to P.
        var (kx, ky) = ScalarMultPoint(kScalar, (P - ax) % P, ay);
        var (rx, ry) = PointAdd(sx, sy, kx, ky);
        // FixedTimeEquals compares every byte without exiting at the first mismatch.
        return CryptographicOperations.FixedTimeEquals(EncodePoint(rx, ry), signature.Slice(0, 32));
    }

    private static bool IsOnCurve(BigInteger x, BigInteger y)
    {
        // -x^2 + y^2 = 1 + d x^2 y^2 (mod p)
        var x2 = x * x % P;
        var y2 = y * y % P;
        // C# remainder keeps the sign of the dividend, so adding P and reducing again brings the
        // difference into [0, P) before testing for zero.
        return ((y2 - x2 - 1 - D * x2 % P * y2) % P + P) % P == 0;
    }

    private static BigInteger ReduceModL(byte[] hash)
    {
        // Convert hash to BigInteger
        var value = new BigInteger(hash.Concat(new byte[] { 0 }).ToArray());
        // The appended zero byte makes BigInteger read the 64 little-endian hash bytes as
        // non-negative; without it a last byte with its high bit set would decode as a negative
        // value.
        return value % L;
    }

    private static BigInteger DecodeScalar(byte[] bytes)
    {
        return new BigInteger(bytes.Concat(new byte[] { 0 }).ToArray());
    }

    private static void EncodeScalar(BigInteger scalar, byte[] output, int offset)
    {
        var bytes = scalar.ToByteArray(isUnsigned: true, isBigEndian: false);
        // Clearing first keeps the high bytes zero when the scalar needs fewer than 32 bytes.
        Array.Clear(output, offset, 32);
        Array.Copy(bytes, 0, output, offset, Math.Min(bytes.Length, 32));
    }

    private static byte[] EncodePoint(BigInteger x, BigInteger y)
    {
        var result = new byte[32];
        // PointAdd returns y below P, so y fits in 255 bits and bit 255 is free to carry the
        // parity of x.
        var yBytes = y.ToByteArray(isUnsigned: true, isBigEndian: false);

        // Copy y coordinate
        Array.Copy(yBytes, 0, result, 0, Math.Min(yBytes.Length, 32));

        // Set x sign bit in high bit of last byte
        if (!x.IsEven)
            result[31] |= 0x80;

        return result;
    }

    private static (BigInteger x, BigInteger y) DecodePoint(byte[] encoded)
    {
        var xSign = (encoded[31] & 0x80) != 0;

        // Mask off sign bit
        var yBytes = new byte[33];
        // The 33-byte buffer leaves a zero top byte, so y decodes as non-negative.
        Array.Copy(encoded, yBytes, 32);
        yBytes[31] &= 0x7F;

        var y = new BigInteger(yBytes);

        // Compute x from y using curve equation
        var ySquared = (y * y) % P;
        var numerator = (ySquared - 1) % P;
        if (numerator < 0) numerator += P;

        var denominator = (D * ySquared + 1) % P;
        if (denominator < 0) denominator += P;

        // P is prime, so raising the denominator to P - 2 gives its modular inverse.
        var xSquared = (numerator * BigInteger.ModPow(denominator, P - 2, P)) % P;
        if (xSquared < 0) xSquared += P;

        var x = BigInteger.ModPow(xSquared, (P + 3) / 8, P);

        if ((x * x - xSquared) % P != 0)
        {
            x = (x * I) % P;
            if (x < 0) x += P;
        }

        // Keeps the root whose parity matches the sign bit, otherwise replaces x by P - x, which
        // has the opposite parity.
        if (x.IsEven != !xSign)
        {
            x = P - x;
        }

        return (x, y);
    }

    private static (BigInteger x, BigInteger y) ScalarMult(BigInteger scalar)
    {
        var (bx, by) = DecodePoint(BasePointEncoded);
        return ScalarMultPoint(scalar, bx, by);
    }

    private static (BigInteger x, BigInteger y) ScalarMultPoint(BigInteger scalar, BigInteger px, BigInteger py)
    {
        // Simple double-and-add algorithm
        BigInteger rx = 0, ry = 1; // Neutral element

        BigInteger tx = px, ty = py;

        // Bits are consumed from the low end: for scalar 5 (binary 101) the first round adds T =
        // P, T then doubles twice to 4P, and the third round adds it, giving 5P.
        while (scalar > 0)
        {
            if (!scalar.IsEven)
            {
                (rx, ry) = PointAdd(rx, ry, tx, ty);
            }

            (tx, ty) = PointDouble(tx, ty);
            scalar >>= 1;
        }

        return (rx, ry);
    }

    private static (BigInteger x, BigInteger y) PointAdd(BigInteger x1, BigInteger y1, BigInteger x2, BigInteger y2)
    {
        // Edwards curve addition formula
        var a = (x1 * x2) % P;
        var b = (y1 * y2) % P;
        var c = (x1 * y2) % P;
        var d = (x2 * y1) % P;

        // e is d·x1x2·y1y2, shared by both denominators.
        var e = (D * a * b) % P;
        if (e < 0) e += P;

        var f = (c + d) % P;
        if (f < 0) f += P;

        var g = (1 + e) % P;
        if (g < 0) g += P;

        var h = (b + a) % P;
        if (h < 0) h += P;

        var i = (1 - e) % P;
        if (i < 0) i += P;

        // Computes x3 = (x1y2 + x2y1)/(1 + e) and y3 = (y1y2 + x1x2)/(1 - e), each division done
        // as a Fermat inverse.
        var x3 = (f * BigInteger.ModPow(g, P - 2, P)) % P;
        if (x3 < 0) x3 += P;

        var y3 = (h * BigInteger.ModPow(i, P - 2, P)) % P;
        if (y3 < 0) y3 += P;

        return (x3, y3);
    }

    private static (BigInteger x, BigInteger y) PointDouble(BigInteger x1, BigInteger y1)
    {
        // The same addition formula also covers doubling and the neutral point (0, 1), so no
        // separate doubling formula is used.
        return PointAdd(x1, y1, x1, y1);
    }
}
