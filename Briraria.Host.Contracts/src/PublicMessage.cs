/*
 * Clean trims a message and returns it unchanged unless IsSensitive finds a scheme separator, a
 * server or credential word, or an address pattern. Such a message is replaced by a fixed line
 * that keeps any fault code StudentNotice.CodeIn finds in it, with a clock sentence when the word
 * "clock" appears.
 */
using System;
using System.Text.RegularExpressions;

namespace Briraria.Host.Contracts
{
    /// <summary>
    /// Cleans a message before it is shown: one that names an address, a URL or client credentials is
    /// replaced by a generic line that keeps its fault code.
    /// </summary>
    public static class PublicMessage
    {
        private static readonly Regex Address = new(
            @"\b\d{1,3}(\.\d{1,3}){3}\b|(?<!\d):[0-9]{2,5}\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static string Clean(string? message)
        {
            var text = message?.Trim() ?? string.Empty;
            // A null or whitespace-only message comes back as an empty string.
            if (text.Length == 0 || !IsSensitive(text)) return text;

            var code = StudentNotice.CodeIn(text);
            // Without "clock" in any case, the reply is the connection sentence.
            if (!text.Contains("clock", StringComparison.OrdinalIgnoreCase))
                return code is null
                    ? StudentFault.ScrubbedConnect
                    : StudentNotice.Line(code, "Cannot connect to the BRIRARIA server!");
            return code is null
                ? StudentFault.ScrubbedClock
                : StudentNotice.Line(code, "The computer clock is incorrect. Ask the invigilator to set it.");
        }

        private static bool IsSensitive(string text)
        {
            // Each test is a case-insensitive substring search, so a word such as "Secrets" also
            // counts.
            return text.Contains("://", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("baseURL", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("base url", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("clientId", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("client id", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("client secret", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("secret", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("exam-server", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("clients[", StringComparison.OrdinalIgnoreCase)
                   || Address.IsMatch(text);
        }
    }
}
