/*
 * Computes a Poly1305 one-time authenticator tag. The constructor splits a 32-byte key into a
 * clamped multiplier r, held as five 26-bit limbs, and a 128-bit pad s. Update streams message
 * bytes, sending each complete 16-byte block to ProcessBlock and keeping any tail in a buffer
 * across calls. ProcessBlock adds a block to the accumulator h and multiplies by r modulo 2^130-5.
 * Finalize absorbs the buffered tail, fully reduces h, adds the pad modulo 2^128 and writes the
 * 16-byte tag. Clear and Dispose zero the key and state arrays.
 */
using System;
using System.Buffers.Binary;

namespace ZaltaBex.Ciphers;

public sealed class Poly1305 : IDisposable
{
    /// <summary>
    /// _r and _h are 130-bit values in radix 2^26, where limb i holds bits 26i through 26i+25.
    /// </summary>
    private readonly uint[] _r = new uint[5];
    private readonly uint[] _h = new uint[5];
    /// <summary>
    /// The key's second half, as four little-endian 32-bit words, added to h only at the end.
    /// </summary>
    private readonly uint[] _pad = new uint[4];
    private readonly byte[] _buffer = new byte[16];
    /// <summary>
    /// Count of pending bytes in _buffer, kept between 0 and 15 between calls.
    /// </summary>
    private int _bufferPos;

    public Poly1305(ReadOnlySpan<byte> key)
    {
        if (key.Length != 32)
            throw new ArgumentException("Key must be 32 bytes", nameof(key));

        // Clamping clears the top 4 bits of every word and the low 2 bits of words 1 to 3, as the
        // Poly1305 key format requires.
        var t0 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(0, 4)) & 0x0FFFFFFFu;
        var t1 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(4, 4)) & 0x0FFFFFFCu;
        var t2 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(8, 4)) & 0x0FFFFFFCu;
        var t3 = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(12, 4)) & 0x0FFFFFFCu;

        _r[0] = t0 & 0x3FFFFFFu;
        // Each limb joins the top of one word with the bottom of the next. For example, limb 1
        // takes bits 26 to 51, which are the 6 high bits of t0 and the low 20 bits of t1.
        _r[1] = ((t0 >> 26) | (t1 << 6)) & 0x3FFFFFFu;
        _r[2] = ((t1 >> 20) | (t2 << 12)) & 0x3FFFFFFu;
        _r[3] = ((t2 >> 14) | (t3 << 18)) & 0x3FFFFFFu;
        // t3 is at most 28 bits after clamping, so shifting by 8 leaves a limb of at most 20 bits
        // with no further mask.
        _r[4] = t3 >> 8;

        _pad[0] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(16, 4));
        _pad[1] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(20, 4));
        _pad[2] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(24, 4));
        _pad[3] = BinaryPrimitives.ReadUInt32LittleEndian(key.Slice(28, 4));
    }

    public void Update(ReadOnlySpan<byte> data)
    {
        var offset = 0;
        var remaining = data.Length;

        // A partly filled buffer is topped up first, so bytes are absorbed in arrival order.
        if (_bufferPos > 0)
        {
            var needed = 16 - _bufferPos;
            var toCopy = Math.Min(needed, remaining);
            data.Slice(0, toCopy).CopyTo(_buffer.AsSpan(_bufferPos));
            _bufferPos += toCopy;
            offset += toCopy;
            remaining -= toCopy;

            if (_bufferPos == 16)
            {
                ProcessBlock(_buffer, false);
                _bufferPos = 0;
            }
        }

        while (remaining >= 16)
        {
            ProcessBlock(data.Slice(offset, 16), false);
            offset += 16;
            remaining -= 16;
        }

        // Leftover bytes reach here only when the buffer was empty or was just flushed, so copying
        // to offset 0 overwrites nothing pending.
        if (remaining > 0)
        {
            data.Slice(offset, remaining).CopyTo(_buffer.AsSpan(0));
            _bufferPos = remaining;
        }
    }

    public void Finalize(Span<byte> tag)
    {
        if (tag.Length != 16)
            throw new ArgumentException("Tag must be 16 bytes", nameof(tag));

        if (_bufferPos > 0)
        {
            ProcessBlock(_buffer.AsSpan(0, _bufferPos), true);
        }

        uint c = 0;

        // Carry propagation brings every limb back to 26 bits. A carry out of limb 4 re-enters
        // limb 0 multiplied by 5, because 2^130 is congruent to 5 mod 2^130-5.
        c = _h[0] >> 26; _h[0] &= 0x3FFFFFFu; _h[1] += c;
        c = _h[1] >> 26; _h[1] &= 0x3FFFFFFu; _h[2] += c;
        c = _h[2] >> 26; _h[2] &= 0x3FFFFFFu; _h[3] += c;
        c = _h[3] >> 26; _h[3] &= 0x3FFFFFFu; _h[4] += c;
        c = _h[4] >> 26; _h[4] &= 0x3FFFFFFu; _h[0] += c * 5;
        c = _h[0] >> 26; _h[0] &= 0x3FFFFFFu; _h[1] += c;

        var hash = new uint[5];
        // Computes h+5. A carry out of bit 130 means h is at least 2^130-5, and the low 130 bits
        // of h+5 then equal h minus that modulus.
        c = 5;
        for (var i = 0; i < 5; i++)
        {
            c += _h[i];
            hash[i] = c & 0x3FFFFFFu;
            c >>= 26;
        }

        // mask is 0 when that carry is 1, which keeps the reduced value, and all ones when it is
        // 0, which restores h without branching.
        var mask = c - 1;
        for (var i = 0; i < 5; i++)
        {
            hash[i] ^= (hash[i] ^ _h[i]) & mask;
        }

        // The limbs are repacked into four 32-bit words, and bits above 128 are discarded.
        var h0Word = hash[0] | (hash[1] << 26);
        var h1Word = (hash[1] >> 6) | (hash[2] << 20);
        var h2Word = (hash[2] >> 12) | (hash[3] << 14);
        var h3Word = (hash[3] >> 18) | (hash[4] << 8);

        // The pad is added modulo 2^128, and the final carry out of the last word is dropped.
        ulong f = (ulong)h0Word + _pad[0];
        h0Word = (uint)f;
        f = (ulong)h1Word + _pad[1] + (f >> 32);
        h1Word = (uint)f;
        f = (ulong)h2Word + _pad[2] + (f >> 32);
        h2Word = (uint)f;
        f = (ulong)h3Word + _pad[3] + (f >> 32);
        h3Word = (uint)f;

        BinaryPrimitives.WriteUInt32LittleEndian(tag.Slice(0, 4), h0Word);
        BinaryPrimitives.WriteUInt32LittleEndian(tag.Slice(4, 4), h1Word);
        BinaryPrimitives.WriteUInt32LittleEndian(tag.Slice(8, 4), h2Word);
        BinaryPrimitives.WriteUInt32LittleEndian(tag.Slice(12, 4), h3Word);
    }

    private void ProcessBlock(ReadOnlySpan<byte> block, bool isFinal)
    {
        uint t0, t1, t2, t3, hibit;

        // A short final block is padded with a 0x01 byte after the data instead of setting the
        // 2^128 bit.
        if (isFinal && block.Length < 16)
        {
            Span<byte> padded = stackalloc byte[16];
            block.CopyTo(padded);
            padded[block.Length] = 1;
            t0 = BinaryPrimitives.ReadUInt32LittleEndian(padded.Slice(0, 4));
            t1 = BinaryPrimitives.ReadUInt32LittleEndian(padded.Slice(4, 4));
            t2 = BinaryPrimitives.ReadUInt32LittleEndian(padded.Slice(8, 4));
            t3 = BinaryPrimitives.ReadUInt32LittleEndian(padded.Slice(12, 4));
            hibit = 0;
        }
        else
        {
            t0 = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(0, 4));
            t1 = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(4, 4));
            t2 = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(8, 4));
            t3 = BinaryPrimitives.ReadUInt32LittleEndian(block.Slice(12, 4));
            // Limb 4 starts at bit 104, so 1<<24 adds 2^128 to each full 16-byte block.
            hibit = isFinal ? 0u : (1u << 24);
        }

        var h0 = _h[0] + (t0 & 0x3FFFFFFu);
        var h1 = _h[1] + (((t0 >> 26) | (t1 << 6)) & 0x3FFFFFFu);
        var h2 = _h[2] + (((t1 >> 20) | (t2 << 12)) & 0x3FFFFFFu);
        var h3 = _h[3] + (((t2 >> 14) | (t3 << 18)) & 0x3FFFFFFu);
        var h4 = _h[4] + ((t3 >> 8) | hibit);

        // Schoolbook product of h and r. Terms that would land at 2^130 or above are folded back
        // by multiplying that r limb by 5. Each product stays below about 2^55, so a sum of five
        // fits in a ulong.
        ulong c = (ulong)h0 * _r[0] + (ulong)h1 * (_r[4] * 5) + (ulong)h2 * (_r[3] * 5) + (ulong)h3 * (_r[2] * 5) + (ulong)h4 * (_r[1] * 5);
        _h[0] = (uint)c & 0x3FFFFFFu;
        ulong d = c >> 26;

        c = d + (ulong)h0 * _r[1] + (ulong)h1 * _r[0] + (ulong)h2 * (_r[4] * 5) + (ulong)h3 * (_r[3] * 5) + (ulong)h4 * (_r[2] * 5);
        _h[1] = (uint)c & 0x3FFFFFFu;
        d = c >> 26;

        c = d + (ulong)h0 * _r[2] + (ulong)h1 * _r[1] + (ulong)h2 * _r[0] + (ulong)h3 * (_r[4] * 5) + (ulong)h4 * (_r[3] * 5);
        _h[2] = (uint)c & 0x3FFFFFFu;
        d = c >> 26;

        c = d + (ulong)h0 * _r[3] + (ulong)h1 * _r[2] + (ulong)h2 * _r[1] + (ulong)h3 * _r[0] + (ulong)h4 * (_r[4] * 5);
        _h[3] = (uint)c & 0x3FFFFFFu;
        d = c >> 26;

        c = d + (ulong)h0 * _r[4] + (ulong)h1 * _r[3] + (ulong)h2 * _r[2] + (ulong)h3 * _r[1] + (ulong)h4 * _r[0];
        _h[4] = (uint)c & 0x3FFFFFFu;
        d = c >> 26;

        // The carry out of limb 4 folds into limb 0 times 5, with one more carry into limb 1. h
        // stays only partly reduced until Finalize.
        _h[0] += (uint)(d * 5);
        d = _h[0] >> 26;
        _h[0] &= 0x3FFFFFFu;
        _h[1] += (uint)d;
    }

    public void Clear()
    {
        Array.Clear(_r, 0, _r.Length);
        Array.Clear(_h, 0, _h.Length);
        Array.Clear(_pad, 0, _pad.Length);
        Array.Clear(_buffer, 0, _buffer.Length);
        _bufferPos = 0;
    }

    public void Dispose()
    {
        Clear();
    }
}
