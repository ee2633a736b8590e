using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Briraria.Sealing;

/// <summary>
/// The sealed-blob format: magic "BRSL", a version byte, a 12-byte nonce, the AES-256-GCM
/// ciphertext and its 16-byte tag. The label is the associated data, so a blob sealed for one
/// label does not open under another.
/// </summary>
internal static class SealCodec
{
    private const byte Version = 1;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int HeaderLength = 4 + 1 + NonceLength;
    private const uint Magic = 0x4C535242; // "BRSL" read little-endian

    internal static bool TryReadHeader(ReadOnlySpan<byte> data, out byte version, out byte[] nonce)
    {
        version = 0;
        nonce = Array.Empty<byte>();
        if (data.Length < HeaderLength + TagLength || BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic)
            return false;
        version = data[4];
        nonce = data.Slice(5, NonceLength).ToArray();
        return true;
    }

    /// <summary>
    /// A null nonce draws a random one.
    /// </summary>
    internal static byte[] Seal(ReadOnlySpan<byte> plain, byte[] key, byte[] label, byte[]? nonce)
    {
        nonce ??= RandomNumberGenerator.GetBytes(NonceLength);
        if (nonce.Length != NonceLength) throw new ArgumentException("The nonce must be 12 bytes.", nameof(nonce));
        var blob = new byte[HeaderLength + plain.Length + TagLength];
        BinaryPrimitives.WriteUInt32LittleEndian(blob, Magic);
        blob[4] = Version;
        nonce.CopyTo(blob, 5);
        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(nonce, plain, blob.AsSpan(HeaderLength, plain.Length), blob.AsSpan(HeaderLength + plain.Length), label);
        return blob;
    }

    /// <summary>
    /// Throws ArgumentException for a blob that is not sealed, NotSupportedException for another
    /// version, and CryptographicException when the key, label or bytes do not match.
    /// </summary>
    internal static byte[] Open(ReadOnlySpan<byte> sealedData, byte[] key, byte[] label)
    {
        if (!TryReadHeader(sealedData, out var version, out var nonce))
            throw new ArgumentException("The data is not a sealed blob.", nameof(sealedData));
        if (version != Version) throw new NotSupportedException("Unknown seal version " + version + ".");
        var cipher = sealedData[HeaderLength..^TagLength];
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, TagLength);
        aes.Decrypt(nonce, cipher, sealedData[^TagLength..], plain, label);
        return plain;
    }
}
