using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Briraria.Host.Contracts;

/// <summary>
/// Dẫn khoá gói tin từ mã trường và MAC bằng HMAC-SHA256.
/// </summary>
public static partial class WireKeys
{
    /// <summary>
    /// <paramref name="shellSeed"/> là PSK máy nhận đã mở trước; <paramref name="clientId"/> là mã trường.
    /// </summary>
    public static byte[] Campus(ReadOnlySpan<byte> shellSeed, string clientId) =>
        HMACSHA256.HashData(shellSeed, Encoding.UTF8.GetBytes(clientId.Trim()));

    /// <summary>
    /// Khoá theo máy; <paramref name="normalizedMac"/> dạng HH:HH:HH:HH:HH:HH.
    /// </summary>
    public static byte[] Machine(ReadOnlySpan<byte> campus, string normalizedMac) =>
        HMACSHA256.HashData(campus, Encoding.UTF8.GetBytes(normalizedMac));

    /// <summary>
    /// Đưa về dạng chữ HOA có dấu hai chấm: hex thuần hoặc có hai loại dấu phân cách nhất quán.
    /// </summary>
    public static string NormalizeMac(string value)
    {
        // Accepts only six hex pairs joined by one separator used throughout ('-' or ':'), or
        // twelve bare hex digits. Anything else gives empty.
        if (string.IsNullOrWhiteSpace(value) || !MacPattern().IsMatch(value.Trim()))
        {
            return string.Empty;
        }

        // E.g. "aa-bb-cc-dd-ee-0f" becomes "AA:BB:CC:DD:EE:0F", the form Machine expects.
        var hex = NonHex().Replace(value.Trim(), string.Empty);
        return hex.Length != 12
            ? string.Empty
            : string.Join(':', Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2))).ToUpperInvariant();
    }

    /// <summary>
    /// The \1 backreference forces every separator to equal the first, so "aa:bb-cc:dd:ee:ff" is
    /// rejected.
    /// </summary>
    [GeneratedRegex(@"^(?:[0-9A-Fa-f]{2}([-:]))(?:[0-9A-Fa-f]{2}\1){4}[0-9A-Fa-f]{2}$|^[0-9A-Fa-f]{12}$", RegexOptions.CultureInvariant)]
    private static partial Regex MacPattern();

    [GeneratedRegex(@"[^0-9A-Fa-f]", RegexOptions.CultureInvariant)]
    private static partial Regex NonHex();
}
