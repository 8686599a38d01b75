namespace ZaltaBex.Cryptography;

/// <summary>
/// Key material a cipher needs from key derivation.
/// </summary>
/// <param name="IsAead">True for authenticated ciphers (no separate MAC).</param>
/// <param name="KeySizeBytes">Encryption key length.</param>
/// <param name="IvSizeBytes">Initial IV length (0 when the cipher takes none).</param>
public readonly record struct CipherInfo(bool IsAead, int KeySizeBytes, int IvSizeBytes);
