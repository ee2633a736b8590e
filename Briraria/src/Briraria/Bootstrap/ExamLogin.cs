using System.Net.Http;
using System.Text.Json;
using Briraria.Configuration;
using Briraria.Host.Contracts;
using Briraria.Security;

namespace Briraria.Bootstrap
{
    /// <summary>
    /// What asking the exam server for its sign-in module gave: the module and its bootstrap, or a
    /// student line.
    /// </summary>
    internal sealed record ExamLoginResult(byte[]? Module, byte[]? Bootstrap, string? Fault);

    /// <summary>
    /// The shell's one request at start: GET exam-login, signed with the client's secret. The
    /// reply's body is the sign-in module; its sealed token header goes into the bootstrap, a
    /// <see cref="HandoffWire"/> of the campus key and the JSON the Bootstrap* lines name
    /// (address, server hash, certificate pin, token).
    /// </summary>
    internal static class ExamLogin
    {
        internal const string RequestPath = "exam-login";
        internal const ushort TokenId = 1;

        internal static byte[] CampusKey(ExamServerConnection connection) =>
            WireKeys.Campus(EmbeddedKeyMaterial.PrimaryKey, connection.ClientId);

        internal static Uri RequestUri(ExamServerConnection connection) =>
            new(connection.BaseUri, RequestPath
                + "?clientId=" + Uri.EscapeDataString(connection.ClientId)
                + "&signature=" + Uri.EscapeDataString(CryptographyHelpers.SignQueryParts(connection.ClientSecret, connection.ClientId)));

        internal static async Task<ExamLoginResult> FetchAsync(ExamServerConnection connection, HttpMessageHandler? handler, CancellationToken cancellationToken)
        {
            var key = CampusKey(connection);
            var pinMismatch = false;
            handler ??= new HttpClientHandler
            {
                // Over https the server's certificate must carry the pinned SHA-256.
                ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                {
                    pinMismatch = !ServerCertificatePin.Matches(certificate, connection.CertSha256);
                    return !pinMismatch;
                },
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            HttpResponseMessage response;
            try
            {
                response = await client.GetAsync(RequestUri(connection), cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                return new(null, null, pinMismatch ? StudentFault.ConnectExamLoginCertMismatch : StudentFault.ConnectTransport);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new(null, null, StudentFault.ConnectTimeout);
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    return new(null, null, ServerMessage.Notice(body, key)
                        ?? StudentFault.ReplyShape("EXAM_LOGIN", (int)response.StatusCode, ServerMessage.Classify(body, key)));
                }

                var module = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                if (module.Length == 0) return new(null, null, StudentFault.ConnectExamLoginUnreadable);
                var token = WireHeaders.Read(response, key, TokenId);
                if (string.IsNullOrWhiteSpace(token)) return new(null, null, StudentFault.BootstrapTokenMissing);

                var json = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
                {
                    ["baseUrl"] = connection.BaseUri.ToString(),
                    ["hashCode"] = connection.ServerHash,
                    ["certSha256"] = connection.CertSha256,
                    ["token"] = token,
                });
                return new(module, HandoffWire.Pack(key, json, ReadOnlySpan<byte>.Empty), null);
            }
        }
    }
}
