using System;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Host.Contracts;

public sealed record OsIntegrityCheck(
    string Module,
    string? BaseUrl = null,
    string? BearerToken = null,
    string? ExamSessionId = null,
    string? ExamCode = null,
    string? StudentExamAssignmentId = null,
    string? CertSha256 = null);

public readonly record struct OsIntegrityHttpResult(
    int? StatusCode,
    bool? Match,
    string? Code = null,
    OsIntegrityClientFault Fault = OsIntegrityClientFault.None,
    OsIntegrityReplyDefect Reply = OsIntegrityReplyDefect.None);

public readonly record struct OsIntegrityGateResult(bool Allowed, string Notice);

public static class OsIntegrityHttp
{
    /// <summary>
    /// Client faults are checked first, then the HTTP status. A missing status, 5xx, or any non-2xx
    /// below 400 retries, and 4xx rejects.
    /// </summary>
    public static OsIntegrityPostKind Classify(OsIntegrityHttpResult result)
    {
        // Body and SplitResponse reject, Timeout and Transport retry. Any other fault falls
        // through to the status checks.
        if (result.Fault is OsIntegrityClientFault.Timeout or OsIntegrityClientFault.Transport or
            OsIntegrityClientFault.Body or OsIntegrityClientFault.SplitResponse)
            return result.Fault is OsIntegrityClientFault.Body or OsIntegrityClientFault.SplitResponse
                ? OsIntegrityPostKind.Reject
                : OsIntegrityPostKind.Retry;
        if (result.StatusCode is not { } status)
            return OsIntegrityPostKind.Retry;
        if (status >= 500)
            return OsIntegrityPostKind.Retry;
        if (status >= 400)
            return OsIntegrityPostKind.Reject;
        if (status >= 200 && status < 300)
        {
            // A 2xx reply whose Match could not be read gives UnreadableBody rather than a
            // verdict.
            return result.Match == true
                ? OsIntegrityPostKind.Matched
                : result.Match == false
                    ? OsIntegrityPostKind.NotMatched
                    : OsIntegrityPostKind.UnreadableBody;
        }
        // Reached for 1xx and 3xx statuses.
        return OsIntegrityPostKind.Retry;
    }
}

public sealed class OsIntegritySend
{
    public required OsIntegrityReport Report { get; init; }
    public required string RequestId { get; init; }
    public required int Attempt { get; init; }
    public required long MeasuringMilliseconds { get; init; }
    public required byte[] Body { get; init; }
}

public sealed class OsIntegrityGateRequest
{
    public required Func<CancellationToken, Task<OsIntegrityReadResult>> Read { get; init; }
    public required Func<OsIntegritySend, CancellationToken, Task<OsIntegrityHttpResult>> Post { get; init; }
    public required string Module { get; init; }
    public required string BrirariaVersion { get; init; }
    public string? ExamSessionId { get; init; }
    public string? ExamCode { get; init; }
    public string? StudentExamAssignmentId { get; init; }
    public string? Hostname { get; init; }
    public OsIntegritySettings? Settings { get; init; }
    public Action<bool>? WarningChanged { get; init; }
    public Func<DateTimeOffset>? Now { get; init; }
    public Func<long>? ElapsedMilliseconds { get; init; }
    public Func<TimeSpan, CancellationToken, Task>? Delay { get; init; }
    public string? RequestId { get; init; }
    public byte[]? WireKey { get; init; }
}
