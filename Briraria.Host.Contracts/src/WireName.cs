using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Briraria.Host.Contracts;

/// <summary>
/// Đổi tên trường JSON từ mã cố định thành nhãn HMAC, niêm phong tên trường bằng
/// AES-GCM với nonce dẫn từ HMAC của tên, và bọc giá trị chuỗi bằng AES-GCM với
/// nonce ngẫu nhiên mỗi lần.
/// </summary>
public static class WireName
{
    /// <summary>
    /// Nhãn của trường <paramref name="id"/>: 8 byte đầu của HMAC-SHA256, dạng base64url.
    /// </summary>
    public static string Of(ReadOnlySpan<byte> key, ushort id)
    {
        // The id is written big-endian, so the label does not depend on the host's byte order.
        Span<byte> tag = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(tag, id);
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(Normalize(key), tag, mac);
        // 8 bytes encode to 11 base64url characters.
        return Base64Url(mac[..8]);
    }

    /// <summary>
    /// Niêm phong tên trường; nonce là 12 byte đầu HMAC của tên nên cùng khoá, cùng
    /// tên cho cùng token.
    /// </summary>
    public static string Seal(ReadOnlySpan<byte> key, string name)
    {
        var plain = Encoding.UTF8.GetBytes(name);
        // The nonce is derived from the name, so the same key and name always give the same token.
        // That lets a sealed name be matched by value.
        var label = HMACSHA256.HashData(Normalize(key), plain).AsSpan()[..12].ToArray();
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(Normalize(key), 16))
        {
            aes.Encrypt(label, plain, cipher, tag);
        }

        // Same layout as SealSecret (12-byte nonce, ciphertext, 16-byte tag), so Open reads names
        // and values alike through OpenSecret.
        var token = new byte[label.Length + cipher.Length + tag.Length];
        label.CopyTo(token, 0);
        cipher.CopyTo(token.AsSpan(label.Length));
        tag.CopyTo(token.AsSpan(label.Length + cipher.Length));
        CryptographicOperations.ZeroMemory(plain);
        return Base64Url(token);
    }

    /// <summary>
    /// Mở tên trường; null khi không đủ khoá hoặc xác thực thất bại.
    /// </summary>
    public static string? Open(ReadOnlySpan<byte> key, string token)
    {
        var secret = OpenSecret(key, token);
        if (secret is null)
        {
            return null;
        }

        try
        {
            return Encoding.UTF8.GetString(secret);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Niêm phong giá trị văn bản bằng chung khóa với nhãn trường. AES-GCM nhận
    /// nonce ngẫu nhiên mỗi lần nên mã bài thi không lộ bằng nghe lại hoặc so byte.
    /// </summary>
    public static string SealValue(ReadOnlySpan<byte> key, string value)
    {
        // Empty input is returned as empty without sealing, because SealSecret rejects empty
        // plaintext. OpenValue maps empty back to empty.
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        var plain = Encoding.UTF8.GetBytes(value);
        try
        {
            return SealSecret(key, plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Mở giá trị văn bản; token rỗng cho chuỗi rỗng, không mở được thì ném
    /// <see cref="CryptographicException"/>.
    /// </summary>
    public static string OpenValue(ReadOnlySpan<byte> key, string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return string.Empty;
        }

        // The opened value is trimmed, so leading and trailing spaces do not survive a round trip.
        var value = Open(key, token)?.Trim();
        return value ?? throw new CryptographicException("The wire value could not be opened.");
    }

    /// <summary>
    /// true khi giá trị là token AES-GCM mở được bằng khoá.
    /// </summary>
    public static bool ValueIsSealed(ReadOnlySpan<byte> key, string token) =>
        !string.IsNullOrEmpty(token) && Open(key, token) is not null;

    /// <summary>
    /// Niêm phong bí mật nhị phân: token gồm nonce 12 byte ngẫu nhiên, ciphertext và tag 16 byte.
    /// </summary>
    public static string SealSecret(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plain)
    {
        // An empty plaintext would still give a well-formed 28-byte token, so it is refused here.
        if (plain.Length == 0)
        {
            throw new ArgumentException("Bí mật rỗng.", nameof(plain));
        }

        // A fresh random nonce per call means equal plaintexts never give equal tokens.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(Normalize(key), 16))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }

        var token = new byte[nonce.Length + cipher.Length + tag.Length];
        nonce.CopyTo(token, 0);
        cipher.CopyTo(token.AsSpan(nonce.Length));
        tag.CopyTo(token.AsSpan(nonce.Length + cipher.Length));
        return Base64Url(token);
    }

    /// <summary>
    /// Nghịch đảo của <see cref="SealSecret"/>; null khi token hỏng, bị sửa hoặc sai khoá.
    /// </summary>
    public static byte[]? OpenSecret(ReadOnlySpan<byte> key, string token)
    {
        if (!IsToken(token))
        {
            return null;
        }

        byte[] raw;
        try
        {
            raw = FromBase64Url(token);
        }
        catch (FormatException)
        {
            return null;
        }

        // 28 bytes = 12 nonce + 16 tag, the minimum for an empty ciphertext.
        if (raw.Length < 28)
        {
            return null;
        }

        ReadOnlySpan<byte> nonce = raw.AsSpan(0, 12);
        ReadOnlySpan<byte> tag = raw.AsSpan(raw.Length - 16);
        // The ciphertext is whatever lies between nonce and tag, e.g. 40 raw bytes leave 12 bytes
        // of plaintext.
        ReadOnlySpan<byte> cipher = raw.AsSpan(12, raw.Length - 28);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(Normalize(key), 16);
            aes.Decrypt(nonce, cipher, tag, plain);
            return plain;
        }
        catch (CryptographicException)
        {
            CryptographicOperations.ZeroMemory(plain);
            return null;
        }
    }

    /// <summary>
    /// AES-GCM takes only 16, 24 or 32-byte keys. Other lengths are hashed to 32 bytes, giving
    /// AES-256.
    /// </summary>
    private static byte[] Normalize(ReadOnlySpan<byte> key) =>
        key.Length is 16 or 24 or 32 ? key.ToArray() : SHA256.HashData(key);

    private static bool IsToken(string token)
    {
        // 38 characters is the unpadded base64url length of 28 bytes (ceil(28 × 4 / 3)). A length
        // of 1 mod 4 cannot come from unpadded base64.
        if (token is null || token.Length < 38 || token.Length % 4 == 1)
        {
            return false;
        }

        foreach (var ch in token)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '_'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Unpadded base64url, so tokens can sit in JSON names and headers without escaping '+', '/' or
    /// '='.
    /// </summary>
    private static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static byte[] FromBase64Url(string token)
    {
        var padded = token.Replace('-', '+').Replace('_', '/');
        // Restores the padding that was trimmed: remainder 2 needs "==", 3 needs "=", 0 needs
        // none.
        padded += (padded.Length % 4) switch { 2 => "==", 3 => "=", _ => string.Empty };
        return Convert.FromBase64String(padded);
    }
}
