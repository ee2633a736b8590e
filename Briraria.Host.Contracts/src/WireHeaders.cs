using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Briraria.Host.Contracts;

/// <summary>
/// Header HTTP mà JSON không che: tên header là nhãn của trường, giá trị được niêm
/// phong AES-GCM rồi mã hoá URI.
/// </summary>
public static class WireHeaders
{
    /// <summary>
    /// Mở một header bằng khóa máy. Thiếu header, giá trị rỗng, lỗi định dạng hoặc
    /// không mở được thì trả null.
    /// </summary>
    public static string? Read(HttpResponseMessage response, ReadOnlySpan<byte> key, ushort id)
    {
        // The header name is derived from the key, so a reader with a different key looks for a
        // different header.
        var name = WireName.Of(key, id);
        // Headers such as Content-Type live on the content, so both collections are searched.
        if (!response.Headers.TryGetValues(name, out var values)
            && !response.Content.Headers.TryGetValues(name, out values))
        {
            return null;
        }

        // Only the first value is used when the header repeats.
        var raw = values.FirstOrDefault()?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        try
        {
            // Reverses the EscapeDataString applied in Set before opening.
            return WireName.OpenValue(key, Uri.UnescapeDataString(raw));
        }
        catch (Exception exception) when (exception is UriFormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ghi header theo tên nhãn, thay giá trị cũ; giá trị rỗng thì không ghi.
    /// </summary>
    public static void Set(HttpHeaders headers, ReadOnlySpan<byte> key, ushort id, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        var name = WireName.Of(key, id);
        // Removing first leaves exactly one value, because adding on its own would append to an
        // existing header.
        headers.Remove(name);
        // Validation is skipped because the value is a URI-escaped base64url token.
        headers.TryAddWithoutValidation(name, Uri.EscapeDataString(WireName.SealValue(key, value)));
    }
}
