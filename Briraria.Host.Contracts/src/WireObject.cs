using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Briraria.Host.Contracts;

/// <summary>
/// Cấp trường JSON mức object: tên là nhãn của trường, giá trị chuỗi bọc AES-GCM.
/// </summary>
public static class WireObject
{
    /// <summary>Ghi một chuỗi bằng nhãn và ciphertext AES-GCM.</summary>
    public static void String(Utf8JsonWriter writer, ReadOnlySpan<byte> key, ushort id, string value) =>
        writer.WriteString(WireName.Of(key, id), WireName.SealValue(key, value));

    /// <summary>
    /// Đọc chuỗi theo <paramref name="id"/>; thiếu trường hoặc sai kiểu thì rỗng, token hỏng
    /// thì ném <see cref="CryptographicException"/>.
    /// </summary>
    public static string ReadString(JsonElement obj, ReadOnlySpan<byte> key, ushort id) =>
        obj.TryGetProperty(WireName.Of(key, id), out var value) && value.ValueKind == JsonValueKind.String
        && value.GetString() is { } sealedValue
            ? WireName.OpenValue(key, sealedValue)
            : string.Empty;

    /// <summary>Trả lời trường có mặt theo nhãn khoá. false là không trong object.</summary>
    public static bool Has(JsonElement obj, ReadOnlySpan<byte> key, ushort id) =>
        obj.TryGetProperty(WireName.Of(key, id), out _);

    /// <summary>
    /// Đọc mã lỗi từ thân JSON của phản hồi lỗi: với khoá 32 byte ưu tiên trường niêm phong
    /// theo nhãn <paramref name="codeId"/>, sau đó trường "code" dạng rõ. Thân không phải
    /// JSON object hoặc không mở được thì rỗng.
    /// </summary>
    public static string ReadFaultCode(string? json, ReadOnlySpan<byte> key, ushort codeId)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            var message = document.RootElement;
            // A sealed code is looked for only with a 32-byte key. Any other key length goes
            // straight to the plain "code" field.
            var sealed_ = key.Length == 32 ? WireName.Of(key, codeId) : null;
            // If the sealed field is present but cannot be opened, the result is empty. It does
            // not fall back to the plain field.
            if (!string.IsNullOrEmpty(sealed_)
                && message.TryGetProperty(sealed_, out var wrapped)
                && wrapped.ValueKind == JsonValueKind.String
                && wrapped.GetString() is { Length: > 0 } wrappedText)
            {
                try
                {
                    return WireName.OpenValue(key, wrappedText);
                }
                catch (CryptographicException)
                {
                    return string.Empty;
                }
            }

            // The plain code is trimmed, matching the trim OpenValue applies to sealed codes.
            return message.TryGetProperty("code", out var field)
                && field.ValueKind == JsonValueKind.String
                && field.GetString() is { Length: > 0 } text
                    ? text.Trim()
                    : string.Empty;
        }
        catch (JsonException)
        {
            // A body that is not valid JSON yields empty instead of throwing.
            return string.Empty;
        }
    }
}
