namespace ZaltaBex.Cryptography;

/// <summary>
/// Key material and output size of a MAC.
/// </summary>
/// <param name="KeySizeBytes">MAC key length.</param>
/// <param name="DigestSizeBytes">MAC output length.</param>
public readonly record struct MacInfo(int KeySizeBytes, int DigestSizeBytes);
