/*
 * Tests the startup step that fetches the exam login module from the server. It covers the
 * connection settings built into the program, the signed request, the sealed token header, and how
 * failures become student lines. A recording handler answers in place of the network, so each test
 * sets the status, body and headers. A successful fetch returns the module bytes and a handoff
 * bootstrap that is keyed with the campus key and holds the token.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Briraria.Bootstrap;
using LoginRequest = Briraria.Bootstrap.ExamLogin;
using Briraria.Configuration;
using Briraria.Host.Contracts;
using Xunit;

namespace Briraria.Tests;

public class ShellStartTests
{
    /// <summary>
    /// Resolved once for the class, so every test shares the same base address, client id and
    /// secret.
    /// </summary>
    private static readonly ExamServerConnection Connection = ExamServerConnection.Resolve();

    private sealed class Reply(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Seen { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen = request;
            return Task.FromResult(answer(request));
        }
    }

    [Fact]
    public void The_sealed_settings_built_into_the_program_resolve_to_the_local_server()
    {
        Assert.Equal(new Uri("http://127.0.0.1:5080/"), Connection.BaseUri);
        Assert.Equal("campus-local", Connection.ClientId);
    }

    [Fact]
    public async Task A_signed_request_gives_the_module_and_a_bootstrap_with_the_sealed_token()
    {
        var handler = new Reply(_ =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) };
            // The token travels in a header sealed with the campus key under TokenId, the same
            // pair that FetchAsync uses to read it back.
            WireHeaders.Set(response.Headers, LoginRequest.CampusKey(Connection), LoginRequest.TokenId, "tok-1");
            return response;
        });
        var result = await LoginRequest.FetchAsync(Connection, handler, default);

        Assert.Null(result.Fault);
        Assert.Equal(new byte[] { 1, 2, 3 }, result.Module);
        var query = System.Web.HttpUtility.ParseQueryString(handler.Seen!.RequestUri!.Query);
        // The query must carry a signature over the client id that verifies with the connection's
        // secret.
        Assert.True(Security.CryptographyHelpers.VerifyQuerySignature(Connection.ClientSecret, query["signature"]!, query["clientId"]!));
        // The bootstrap is a handoff blob whose key is the campus key and whose JSON holds the
        // token from the header.
        Assert.True(HandoffWire.TryOpen(result.Bootstrap, out var key, out var json, out _));
        Assert.Equal(LoginRequest.CampusKey(Connection), key);
        Assert.Equal("tok-1", JsonDocument.Parse(json).RootElement.GetProperty("token").GetString());
    }

    [Fact]
    public async Task Failed_requests_become_coded_student_lines()
    {
        async Task<string?> Fault(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
            (await LoginRequest.FetchAsync(Connection, new Reply(answer), default)).Fault;

        // A known code in msg becomes that code's notice, and an empty 502 goes through the
        // generic reply-shape line. An empty 200 body is reported as unreadable although it also
        // lacks the token, so that check comes before the token check.
        Assert.Equal(ServerNotice.Read("EXAM_LOGIN_PACKAGE_MISSING"),
            await Fault(_ => new(HttpStatusCode.NotFound) { Content = new StringContent("{\"msg\":\"EXAM_LOGIN_PACKAGE_MISSING\"}") }));
        var key = LoginRequest.CampusKey(Connection);
        Assert.Equal(StudentFault.ReplyShape("EXAM_LOGIN", 502, ServerMessage.Classify("", key)),
            await Fault(_ => new(HttpStatusCode.BadGateway) { Content = new StringContent("") }));
        Assert.Equal(StudentFault.BootstrapTokenMissing, await Fault(_ => new(HttpStatusCode.OK) { Content = new ByteArrayContent([1]) }));
        Assert.Equal(StudentFault.ConnectExamLoginUnreadable, await Fault(_ => new(HttpStatusCode.OK) { Content = new ByteArrayContent([]) }));
        Assert.Equal(StudentFault.ConnectTransport, await Fault(_ => throw new HttpRequestException("refused")));
    }
}

public class ModuleRunnerTests
{
    /// <summary>
    /// Records statuses, content and the session id, and answers every other host call with a fixed
    /// success, so a module can run without a window or a disk.
    /// </summary>
    internal sealed class RecordingHost : IShellHost
    {
        public List<string> Statuses { get; } = [];
        public List<object> Contents { get; } = [];
        public string ExamSessionId { get; private set; } = string.Empty;
        public int SpeakerLevel => 100;
        public void SetStatus(string message) => Statuses.Add(message);
        public void SetContent(object view) => Contents.Add(view);
        public void SetExamSession(string sessionId) => ExamSessionId = sessionId;
        public void SetExamLock(ExamSessionControl controls) { }
        public void ShowLoginSound() { }
        public void SetSpeakerLevel(int level) { }
        public void OpenSpeakerFull() { }
        public void ShowLoginFontCheck() { }
        public void Swap(byte[] nextModulePlain, byte[] sessionOpaque) { }
        public Task<bool> SaveSealedFileAsync(string n, byte[] b, bool d, CancellationToken c) => Task.FromResult(true);
        public Task<string> SaveLocalArchiveAsync(string n, byte[] b, CancellationToken c) => Task.FromResult(n);
        public Task<byte[]> LoadSealedFileAsync(string n, CancellationToken c) => Task.FromResult(Array.Empty<byte>());
        public Task DeleteSealedFileAsync(string n, CancellationToken c) => Task.CompletedTask;
        public Task<bool> VerifyOsIntegrityAsync(OsIntegrityCheck check, CancellationToken c) => Task.FromResult(true);
    }

    [Fact]
    public async Task A_module_that_throws_is_shown_as_a_clean_student_line_and_its_bootstrap_wiped()
    {
        var host = new RecordingHost();
        using var runner = new ModuleRunner(host);
        // Reads the login module from the test output folder, so that file must sit beside the
        // test assembly.
        var module = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "ExamLogin.dll"));
        // This text is not a handoff blob, so the module fails while opening its bootstrap.
        var bootstrap = Encoding.UTF8.GetBytes("not a handoff");
        runner.StartLogin(module, bootstrap);

        // StartLogin returns before the module reports, so the test polls up to 100 times at 20 ms
        // each, about two seconds, for the first status.
        for (var i = 0; i < 100 && host.Statuses.Count == 0; i++) await Task.Delay(20);
        Assert.Equal([StudentFault.BootstrapEmpty], host.Statuses);
        Assert.Equal([StudentFault.BootstrapEmpty], host.Contents);
        // Both caller arrays must be all zeros after the failure, so the runner wipes the buffers
        // it was given in place.
        Assert.All(module, b => Assert.Equal(0, b));
        Assert.All(bootstrap, b => Assert.Equal(0, b));
    }
}
