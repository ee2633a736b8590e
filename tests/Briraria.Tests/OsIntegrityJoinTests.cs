/*
 * Tests OsIntegrityJoin, which reads the report file from disk and posts a report to the exam
 * server. ReadAsync turns each way the file can be unavailable into an absence kind. PostAsync
 * builds the request address and the bearer header, and turns a reply, an exception or a timeout
 * into an OsIntegrityHttpResult. Read names what is wrong with reply bodies that cannot be used. A
 * recording handler answers in place of the network and keeps the request it saw.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Briraria.Host.Contracts;
using Briraria.Shell.Host;
using Xunit;

namespace Briraria.Tests;

public class OsIntegrityJoinTests
{
    /// <summary>
    /// Records the request and leaves the answer to the given function, which may also throw or
    /// wait on the cancellation token.
    /// </summary>
    private sealed class Reply(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Seen { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen = request;
            return answer(request, cancellationToken);
        }
    }

    /// <summary>
    /// Parsed from an empty object. Its content does not matter here, because these tests look only
    /// at the request and at how the reply is read.
    /// </summary>
    private static readonly OsIntegritySend Send = new()
    {
        Report = OsIntegrityReport.Parse("{}"u8),
        RequestId = "r",
        Attempt = 1,
        MeasuringMilliseconds = 0,
        Body = "{}"u8.ToArray(),
    };

    [Fact]
    public async Task The_report_file_reads_as_a_report_or_as_its_absence()
    {
        // A fresh temporary folder, deleted in finally, gives both missing-path cases a known
        // starting state.
        var folder = Directory.CreateTempSubdirectory("briraria-os-").FullName;
        try
        {
            var path = Path.Combine(folder, "report.json");
            // A path under a folder that does not exist is told apart from a missing file inside a
            // folder that does exist.
            Assert.Equal(OsIntegrityAbsence.DirectoryMissing, (await OsIntegrityJoin.ReadAsync(Path.Combine(folder, "gone", "report.json"), default)).Absence);
            Assert.Equal(OsIntegrityAbsence.FileMissing, (await OsIntegrityJoin.ReadAsync(path, default)).Absence);
            File.WriteAllText(path, OsIntegrityGateTests.OkReport);
            var read = await OsIntegrityJoin.ReadAsync(path, default);
            Assert.Equal(OsIntegrityAbsence.None, read.Absence);
            Assert.Equal(OsIntegrityKind.SendOk, read.Report!.Kind);
            if (OperatingSystem.IsLinux())
            {
                // Unreadable even for root, and a file whose read fails with EIO.
                Assert.Equal(OsIntegrityAbsence.AccessDenied, (await OsIntegrityJoin.ReadAsync("/proc/sys/vm/drop_caches", default)).Absence);
                Assert.Equal(OsIntegrityAbsence.IoError, (await OsIntegrityJoin.ReadAsync("/proc/self/mem", default)).Absence);
            }
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task A_post_goes_to_the_server_with_the_token_and_reads_its_verdict()
    {
        var handler = new Reply((_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"match\":false,\"code\":\"OS_INTEGRITY_HASH_MISMATCH\"}") }));
        // The base URL gets os-integrity appended as a path segment, and the token goes into a
        // bearer header. The match and code fields of the JSON reply become the result.
        var result = await OsIntegrityJoin.PostAsync(Send, new OsIntegrityCheck("m", "http://127.0.0.1:5080/exam", "tok"), TimeSpan.FromSeconds(5), handler, default);

        Assert.Equal(new OsIntegrityHttpResult(200, false, "OS_INTEGRITY_HASH_MISMATCH"), result);
        Assert.Equal(new Uri("http://127.0.0.1:5080/exam/os-integrity"), handler.Seen!.RequestUri);
        Assert.Equal("Bearer tok", handler.Seen.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task Posts_that_cannot_be_made_give_their_fault()
    {
        Task<OsIntegrityHttpResult> Post(string? baseUrl, Reply handler, double seconds = 5) =>
            OsIntegrityJoin.PostAsync(Send, new OsIntegrityCheck("m", baseUrl), TimeSpan.FromSeconds(seconds), handler, default);
        // This handler throws if it is ever reached, so both address checks must fail before any
        // request is sent.
        var never = new Reply((_, _) => throw new InvalidOperationException("not to be called"));

        Assert.Equal(OsIntegrityClientFault.NoServerAddress, (await Post(null, never)).Fault);
        Assert.Equal(OsIntegrityClientFault.NoServerAddress, (await Post("not a url", never)).Fault);
        Assert.Equal(OsIntegrityClientFault.Transport, (await Post("http://127.0.0.1:5080/", new Reply((_, _) => throw new HttpRequestException("refused")))).Fault);
        // Waits far longer than the 0.1-second timeout and honours cancellation, so PostAsync must
        // report TimedOut and not Transport.
        var slow = new Reply(async (_, token) => { await Task.Delay(5000, token); return new HttpResponseMessage(); });
        Assert.Equal(OsIntegrityClientFault.TimedOut, (await Post("http://127.0.0.1:5080/", slow, 0.1)).Fault);
    }

    [Theory]
    [InlineData("nope", OsIntegrityReplyDefect.NotJson)]
    [InlineData("[true]", OsIntegrityReplyDefect.NotObject)]
    [InlineData("{\"code\":\"X\"}", OsIntegrityReplyDefect.MatchMissing)]
    [InlineData("{\"match\":\"yes\"}", OsIntegrityReplyDefect.MatchNotBoolean)]
    public void Unreadable_replies_name_their_defect(string body, OsIntegrityReplyDefect defect)
    {
        // Each body comes with status 200. Non-JSON, a JSON array, an object without match, and a
        // match that is not a boolean each give a distinct defect.
        Assert.Equal(defect, OsIntegrityJoin.Read(200, body).Reply);
    }
}
