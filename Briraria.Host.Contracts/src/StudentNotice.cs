using System.Text.RegularExpressions;

namespace Briraria.Host.Contracts;

/// <summary>
/// The one layout of a coded line shown to the student: the sentence, then the code in brackets,
/// e.g. "Cannot connect to the BRIRARIA server! (BRIRARIA-C018)".
/// </summary>
public static class StudentNotice
{
    private static readonly Regex Code = new(
        @"\(([A-Z][A-Z0-9_]*(?:-[A-Z0-9]+)?)\)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Line(string code, string sentence) => sentence + " (" + code + ")";

    /// <summary>
    /// The code at the end of a line made by <see cref="Line"/>; null when the text carries none.
    /// </summary>
    public static string? CodeIn(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var match = Code.Match(text);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Keeps a message that already is a coded student line, else gives the fallback.
    /// </summary>
    public static string Prefer(string? message, string fallback) =>
        CodeIn(message) is null ? fallback : message!.Trim();
}
