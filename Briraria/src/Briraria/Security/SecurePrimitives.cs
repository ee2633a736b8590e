/*
 * Thin wrappers over .NET cryptography: random bytes, HKDF-SHA256 key derivation, hex conversion,
 * a SHA-256 hex digest and buffer zeroing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Briraria.Security;

public static class SecurePrimitives {
  /// <summary>
  /// Length defaults to 32 and must be at least 1.
  /// </summary>
  public static byte[] Bytes(int length = 32) {
    ArgumentOutOfRangeException.ThrowIfLessThan(length, 1);
    return RandomNumberGenerator.GetBytes(length);
  }

  /// <summary>
  /// Always derives a 32-byte key; differs from the hashing Sha256 below by its parameters.
  /// </summary>
  public static byte[] Sha256(
    ReadOnlySpan<byte> rootKey,
    string salt,
    params string[] infoParts) {
    return Sha256(rootKey, 32, salt, infoParts);
  }

  static byte[] Sha256(
    ReadOnlySpan<byte> rootKey,
    int length,
    string salt,
    params string[] infoParts) {
    if (rootKey.IsEmpty) throw new ArgumentException("Expected a non-empty root key.", nameof(rootKey));
    ArgumentOutOfRangeException.ThrowIfLessThan(length, 1);
    ArgumentNullException.ThrowIfNull(salt);
    ArgumentNullException.ThrowIfNull(infoParts);
    // Joining with '|' means ["a|b"] and ["a","b"] give the same info and so the same key.
    var info = string.Join('|', infoParts);
    byte[] output = new byte[length];
    HKDF.DeriveKey(HashAlgorithmName.SHA256, rootKey, output, Encoding.UTF8.GetBytes(salt), Encoding.UTF8.GetBytes(info));
    return output;
  }

  public static byte[] FromHex(string value) {
    ArgumentNullException.ThrowIfNull(value);
    // Input of up to 256 chars is buffered on the stack, longer input on the heap.
    Span<char> buffer = value.Length <= 256
      ? stackalloc char[value.Length]
      : new char[value.Length];
    var length = 0;
    // Drops '-', byte-order marks and whitespace, so "ab-cd" and "AB CD" both decode to 0xAB,
    // 0xCD.
    foreach (var ch in value.Where(c => c != '-' && c != '\uFEFF' && !char.IsWhiteSpace(c)))
      buffer[length++] = ch;
    if (length == 0) throw new FormatException("Expected a canonical hex payload.");
    // An odd count or a non-hex character left over throws here.
    return Convert.FromHexString(buffer[..length]);
  }

  public static string ToHex(ReadOnlySpan<byte> bytes)
    => Convert.ToHexString(bytes);

  /// <summary>
  /// Returns 64 uppercase hex characters.
  /// </summary>
  public static string Sha256(ReadOnlySpan<byte> bytes)
    => Convert.ToHexString(SHA256.HashData(bytes));

  public static void Clear(byte[]? buffer) {
    // Null or empty input is a no-op.
    if (buffer is null || buffer.Length == 0) return;
    CryptographicOperations.ZeroMemory(buffer);
  }

  public static void Clear(Span<byte> buffer) {
    if (buffer.IsEmpty) return;
    CryptographicOperations.ZeroMemory(buffer);
  }
}
