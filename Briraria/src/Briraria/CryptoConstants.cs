/*
 * Holds shared cryptographic constants: the text names of five authenticated encryption algorithms
 * and the byte sizes of session keys, nonces, tags, fingerprints, ECDH values and SHA-384 digests.
 */
namespace Briraria;

/// <summary>
/// 암호화 핵심 상수들.
/// </summary>
public static class CryptoConstants
{
    public const string AlgorithmAesGcm = "AES-256-GCM";
    public const string AlgorithmChaCha20Poly1305 = "ChaCha20-Poly1305";
    public const string AlgorithmAesCcm = "AES-256-CCM";
    public const string AlgorithmAesCbcHmacSha256 = "AES-256-CBC-HMAC-SHA256";
    public const string AlgorithmAesCtrHmacSha384 = "AES-256-CTR-HMAC-SHA384";

    /// <summary>
    /// 32 bytes is 256 bits, the key length the AES-256 algorithm names call for.
    /// </summary>
    public const int SessionKeySize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const int AltNonceSize = 12;
    public const int AltTagSize = 16;
    /// <summary>256^3-1</summary>
    public const int MaxPayloadSize = 0xFFFFFF;
    public const int FingerprintSize = 16;
    public const int EcdhKeySize = 32;
    public const int EcdhValidationSize = 12;
    /// <summary>
    /// 384 bits divided by 8 gives the 48-byte SHA-384 digest.
    /// </summary>
    public const int Sha384Size = 48;
}
