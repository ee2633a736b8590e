// A short tour of Briraria.Host.Contracts: wire sealing, the handoff, student lines and the
// operating-system check, all on this machine with no network.
using System.Text;
using System.Text.Json;
using Briraria.Host.Contracts;

// A campus key is derived from seed bytes and a campus id, and the machine key at the next line is
// derived from that key and a normalized MAC.
var campus = WireKeys.Campus(Encoding.UTF8.GetBytes("example-seed"), "campus-1");
var machine = WireKeys.Machine(campus, WireKeys.NormalizeMac("02-00-00-00-00-01"));

// The same machine key is passed to Hide here and to Show below.
var sealedJson = WireJson.Hide("{\"student\":\"Ann\",\"seat\":12}"u8, machine);
Console.WriteLine($"sealed:  {Encoding.UTF8.GetString(sealedJson)}");
Console.WriteLine($"opened:  {Encoding.UTF8.GetString(WireJson.Show(sealedJson, machine))}");

var handoff = HandoffWire.Pack(machine, "{\"module\":\"exam-login\"}"u8, new byte[] { 1, 2, 3 });
// The Boolean result and the first out value are discarded, so the print assumes that the packed
// handoff opens.
HandoffWire.TryOpen(handoff, out _, out var json, out var tail);
Console.WriteLine($"handoff: {handoff.Length} bytes -> {Encoding.UTF8.GetString(json)} + {tail.Length} tail bytes");

Console.WriteLine($"server code:  {ServerNotice.Line("OUTSIDE_EXAM_WINDOW", StudentFault.Connect)}");
Console.WriteLine($"HTTP status:  {BrirariaFaultIndex.LoginWithoutCode(503)}");
Console.WriteLine($"reply shape:  {StudentFault.ReplyShape("EXAM_LOGIN", 500, "NOT_JSON")}");

var reportPath = Path.Combine(Path.GetTempPath(), "briraria-example-os-report.json");
// The report's hash is 64 'a' characters, the same text as the reference, so the first gate call
// gets a match.
File.WriteAllText(reportPath, "{\"status\":\"ok\",\"boot_id\":\"example\",\"bytes\":4096,\"hash\":\""
                              + new string('a', 64) + "\"}");
var reference = new string('a', 64);
var request = new OsIntegrityGateRequest
{
    Read = async token => new OsIntegrityReadResult(OsIntegrityAbsence.None,
        OsIntegrityReport.Parse(await File.ReadAllBytesAsync(reportPath, token))),
    // The example answers the post itself: it matches when the report's hash is the reference.
    Post = (send, _) =>
    {
        using var body = JsonDocument.Parse(send.Body);
        // The posted body is expected to hold the parsed report under "report", with its "hash"
        // string.
        var hash = body.RootElement.GetProperty("report").GetProperty("hash").GetString();
        return Task.FromResult(hash == reference
            ? new OsIntegrityHttpResult(200, true)
            : new OsIntegrityHttpResult(200, false, "OS_INTEGRITY_HASH_MISMATCH"));
    },
    Module = OsIntegrityModule.Shell,
    BrirariaVersion = "example",
};
var allowed = await OsIntegrityGate.AllowAsync(request, CancellationToken.None);
Console.WriteLine($"os check (matching report): allowed={allowed.Allowed}");
// The Post lambda captures this variable rather than its value, so the second call compares
// against 64 'b' characters and answers with the mismatch code.
reference = new string('b', 64);
var denied = await OsIntegrityGate.AllowAsync(request, CancellationToken.None);
Console.WriteLine($"os check (other reference): allowed={denied.Allowed} notice=\"{denied.Notice}\"");
// The temporary report is removed only after both gate calls have read it.
File.Delete(reportPath);
