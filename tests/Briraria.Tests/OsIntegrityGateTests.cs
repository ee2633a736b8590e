/*
 * Drives OsIntegrityGate.AllowAsync through injected read, post and delay delegates, so no file,
 * network or wait is involved. The gate reads the local report until it stops measuring and checks
 * it. It then posts the report, sealed when a wire key is given, and retries only retryable
 * outcomes up to the attempt limit. Every outcome becomes a coded student notice. The tests count
 * reads and posts and check the notice code, and a last test covers how settings are parsed from
 * environment values.
 */
using System.Text;
using System.Text.Json;
using Briraria.Host.Contracts;
using Xunit;

namespace Briraria.Tests;

public class OsIntegrityGateTests
{
    /// <summary>
    /// A complete report that passes the local checks: an ok status, a boot id, a 64-hex-character
    /// hash, a byte count and a build. The join tests reuse it.
    /// </summary>
    internal const string OkReport = "{\"status\":\"ok\",\"boot_id\":\"b1\",\"hash\":\"" + Hash + "\",\"bytes\":1024,\"build\":\"7\"}";
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Short times and zero waits keep the tests fast. The three attempts here are the count that
    /// the retry test expects for retryable outcomes.
    /// </summary>
    private static readonly OsIntegritySettings Fast = new(TimeSpan.FromSeconds(1), TimeSpan.Zero, 3, TimeSpan.FromSeconds(5), TimeSpan.Zero);

    /// <summary>
    /// Wraps synchronous lambdas into the async delegates the gate expects. Delay completes at
    /// once, so poll and retry waits take no time, and a null wireKey sends the body unsealed.
    /// </summary>
    internal static OsIntegrityGateRequest Request(
        Func<OsIntegrityReadResult> read,
        Func<OsIntegritySend, OsIntegrityHttpResult> post,
        byte[]? wireKey = null) => new()
    {
        Read = _ => Task.FromResult(read()),
        Post = (send, _) => Task.FromResult(post(send)),
        Module = OsIntegrityModule.Login,
        BrirariaVersion = "1.0",
        Settings = Fast,
        Delay = (_, _) => Task.CompletedTask,
        WireKey = wireKey,
    };

    private static OsIntegrityReadResult Report(string json) =>
        new(OsIntegrityAbsence.None, OsIntegrityReport.Parse(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public async Task A_measured_report_that_the_server_matches_is_allowed()
    {
        var reads = 0;
        byte[]? body = null;
        // Two measuring reports come first, so the gate must read three times before it posts. The
        // captured body must then hold the hash under report and name the Login module as
        // exam_login.
        var result = await OsIntegrityGate.AllowAsync(Request(
            () => ++reads < 3 ? Report("{\"status\":\"measuring\"}") : Report(OkReport),
            send => { body = send.Body; return new OsIntegrityHttpResult(200, true); }), default);

        Assert.True(result.Allowed);
        Assert.Equal(3, reads);
        using var doc = JsonDocument.Parse(body!);
        Assert.Equal(Hash, doc.RootElement.GetProperty("report").GetProperty("hash").GetString());
        Assert.Equal("exam_login", doc.RootElement.GetProperty("module").GetString());
    }

    [Fact]
    public async Task With_a_wire_key_the_body_is_sealed()
    {
        // With a 32-byte key passed, the hash must be absent from the posted body but present once
        // WireJson.Show opens the body with the same key.
        var key = new byte[32];
        byte[]? body = null;
        await OsIntegrityGate.AllowAsync(Request(() => Report(OkReport), send => { body = send.Body; return new(200, true); }, key), default);
        Assert.DoesNotContain(Hash, Encoding.UTF8.GetString(body!));
        Assert.Contains(Hash, Encoding.UTF8.GetString(WireJson.Show(body, key)));
    }

    [Theory]
    [InlineData(OsIntegrityAbsence.DirectoryMissing, "BRIRARIA-R057")]
    [InlineData(OsIntegrityAbsence.FileMissing, "BRIRARIA-R058")]
    [InlineData(OsIntegrityAbsence.IoError, "BRIRARIA-R076")]
    [InlineData(OsIntegrityAbsence.AccessDenied, "BRIRARIA-R077")]
    public async Task Each_absence_denies_with_its_line(OsIntegrityAbsence absence, string code)
    {
        // A missing report never reaches the server. Each kind of absence denies at once with its
        // own code.
        var posted = false;
        var result = await OsIntegrityGate.AllowAsync(Request(() => new(absence), _ => { posted = true; return default; }), default);
        Assert.False(result.Allowed);
        Assert.False(posted);
        Assert.Equal(code, StudentNotice.CodeIn(result.Notice));
    }

    /// <summary>
    /// Rows that have both a status and a boot id are still posted although they fail locally,
    /// while the other rows are not. Every row is denied with its own code.
    /// </summary>
    [Theory]
    [InlineData("{\"boot_id\":\"b\"}", "BRIRARIA-R059", false)]
    [InlineData("not json", "BRIRARIA-R059", false)]
    [InlineData("{\"status\":\"ok\",\"hash\":\"" + Hash + "\",\"bytes\":1}", "BRIRARIA-R060", false)]
    [InlineData("{\"status\":\"failed\",\"boot_id\":\"b\"}", "BRIRARIA-R061", true)]
    [InlineData("{\"status\":\"odd\",\"boot_id\":\"b\"}", "BRIRARIA-R062", true)]
    [InlineData("{\"status\":\"ok\",\"boot_id\":\"b\",\"hash\":\"abc\",\"bytes\":1}", "BRIRARIA-R067", true)]
    [InlineData("{\"status\":\"ok\",\"boot_id\":\"b\",\"hash\":\"" + Hash + "\",\"bytes\":-4}", "BRIRARIA-R070", true)]
    [InlineData("{\"status\":\"ok\",\"boot_id\":\"b\",\"hash\":\"" + Hash + "\",\"bytes\":\"many\"}", "BRIRARIA-R064", true)]
    public async Task A_report_that_failed_locally_is_never_admitted(string json, string code, bool sent)
    {
        var posted = false;
        var result = await OsIntegrityGate.AllowAsync(Request(() => Report(json), _ => { posted = true; return new(200, true); }), default);
        Assert.False(result.Allowed);
        Assert.Equal(sent, posted);
        Assert.Equal(code, StudentNotice.CodeIn(result.Notice));
    }

    [Theory]
    [InlineData(OsIntegrityClientFault.TimedOut, null, "BRIRARIA-C067", 3)]
    [InlineData(OsIntegrityClientFault.Transport, null, "BRIRARIA-C068", 3)]
    [InlineData(OsIntegrityClientFault.None, 503, "BRIRARIA-C247", 3)]
    [InlineData(OsIntegrityClientFault.Body, null, "BRIRARIA-C248", 1)]
    [InlineData(OsIntegrityClientFault.None, 403, "BRIRARIA-C242", 1)]
    public async Task Retryable_outcomes_are_retried_and_rejections_are_not(OsIntegrityClientFault fault, int? status, string code, int attempts)
    {
        var posts = 0;
        // A timeout, a transport error and a 503 are retried up to the three attempts in Fast. An
        // unusable body and a 403 stop after a single post.
        var result = await OsIntegrityGate.AllowAsync(Request(() => Report(OkReport), _ => { posts++; return new(status, null, Fault: fault); }), default);
        Assert.False(result.Allowed);
        Assert.Equal(attempts, posts);
        Assert.Equal(code, StudentNotice.CodeIn(result.Notice));
    }

    [Fact]
    public async Task Server_verdicts_and_unreadable_replies_give_their_lines()
    {
        // A known server code becomes the same notice that ServerNotice.Read builds. An unknown
        // code is trimmed but still carried, and a reply that is not an object maps to a fixed
        // line.
        var notMatched = await OsIntegrityGate.AllowAsync(Request(() => Report(OkReport), _ => new(200, false, "OS_INTEGRITY_HASH_MISMATCH")), default);
        Assert.Equal(ServerNotice.Read("OS_INTEGRITY_HASH_MISMATCH"), notMatched.Notice);
        var unknownCode = await OsIntegrityGate.AllowAsync(Request(() => Report(OkReport), _ => new(200, false, " ODD ")), default);
        Assert.Equal("ODD", StudentNotice.CodeIn(unknownCode.Notice));
        var unreadable = await OsIntegrityGate.AllowAsync(Request(() => Report(OkReport), _ => new(200, null, Reply: OsIntegrityReplyDefect.NotObject)), default);
        Assert.Equal(StudentFault.OsIntegrityNotObject, unreadable.Notice);
        // A 302 status is classed as Retry.
        Assert.Equal(OsIntegrityPostKind.Retry, OsIntegrityHttp.Classify(new(302, null)));
    }

    [Fact]
    public void Settings_fall_back_on_anything_but_plain_positive_digits()
    {
        // Only the timeout, written as plain digits, is taken. A sign, a zero and a decimal each
        // fall back, so the result equals Default with only Timeout changed.
        var values = new Dictionary<string, string?>
        {
            [OsIntegritySettings.TimeoutVariable] = "30",
            [OsIntegritySettings.RetryDelayVariable] = "+5",
            [OsIntegritySettings.MaxAttemptsVariable] = "0",
            [OsIntegritySettings.PollVariable] = "2.5",
        };
        var settings = OsIntegritySettings.Load(name => values.GetValueOrDefault(name));
        Assert.Equal(OsIntegritySettings.Default with { Timeout = TimeSpan.FromSeconds(30) }, settings);
    }
}
