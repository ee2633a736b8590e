using System.Globalization;
using System.Text;

namespace Briraria.Host.Contracts;

/// <summary>
/// Chuẩn hoá văn bản sinh viên gõ trước khi băm đối chiếu: NFC, đổi ký tự toàn độ rộng
/// về ASCII rồi bỏ ký tự Cf vô hình.
/// </summary>
public static class UnicodeText
{
    /// <summary>
    /// Canon của cả hai đầu đường truyền trước khi băm: NFC, đổi ký tự toàn độ rộng,
    /// bỏ Cf vô hình; <paramref name="trim"/> thì cắt khoảng trắng hai đầu.
    /// </summary>
    public static string Fold(string text, bool trim)
    {
        // Null and empty both fold to empty, so both ends hash the same value for either.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        string normalized;
        try
        {
            // Normalize throws ArgumentException on ill-formed text such as a lone surrogate. Such
            // text is then folded without NFC instead of being rejected.
            normalized = text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            normalized = text;
        }

        var builder = new StringBuilder(normalized.Length);
        foreach (var rune in normalized)
        {
            var value = rune;
            // Fullwidth U+FF01..U+FF5E sit exactly 0xFEE0 above ASCII 0x21..0x7E, e.g. U+FF21 'Ａ'
            // minus 0xFEE0 is 0x41 'A'.
            if (value is >= '！' and <= '～')
            {
                value = (char)(value - 0xFEE0);
            }
            else if (value == '　')
            {
                // The ideographic space U+3000 becomes an ASCII space, so the trim below removes
                // it too.
                value = ' ';
            }

            // The Format check runs on the mapped char, dropping invisible characters such as
            // zero-width joiners. Surrogate halves are not Format and are kept.
            if (CharUnicodeInfo.GetUnicodeCategory(value) != UnicodeCategory.Format)
            {
                builder.Append(value);
            }
        }

        // Trim runs last so spaces produced from U+3000 are also cut.
        return trim ? builder.ToString().Trim() : builder.ToString();
    }
}
