/*
 * Decides whether a session may go ahead by reading a local operating system integrity report and
 * then confirming it with a server. AllowAsync polls the injected Read until the report stops
 * measuring. It denies at once on any absence or a LockWithoutSend report, and raises
 * WarningChanged while measuring runs long. It then posts the ready report up to MaxAttempts times
 * under one request id, and OsIntegrityHttp.Classify turns each reply into allow, deny or retry.
 * Time, elapsed clock and delay can be replaced through the request; otherwise DateTimeOffset.Now,
 * a Stopwatch and Task.Delay are used.
 */
using System;
using System.Diagnostics;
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

/// <summary>
/// A null StatusCode means no HTTP status came back, and a null Match on a 2xx reply is classified
/// as an unreadable body.
/// </summary>
public readonly record struct OsIntegrityHttpResult(
    int? StatusCode,
    bool? Match,
    string? Code = null,
    OsIntegrityClientFault Fault = OsIntegrityClientFault.None,
    OsIntegrityReplyDefect Reply = OsIntegrityReplyDefect.None);

/// <summary>
/// Allowed results carry a null Notice, and denied ones carry the text to show.
/// </summary>
public readonly record struct OsIntegrityGateResult(bool Allowed, string Notice);

public static class OsIntegrityHttp
{
    public static OsIntegrityPostKind Classify(OsIntegrityHttpResult result)
    {
        // Body and SplitResponse reject, TimedOut and Transport retry. Any other fault falls
        // through to the status checks.
        if (result.Fault is OsIntegrityClientFault.TimedOut or OsIntegrityClientFault.Transport or
            OsIntegrityClientFault.Body or OsIntegrityClientFault.SplitResponse)
            return result.Fault is OsIntegrityClientFault.Body or OsIntegrityClientFault.SplitResponse
                ? OsIntegrityPostKind.Reject
                : OsIntegrityPostKind.Retry;
        // With no status and no listed fault, the post is treated as not having reached the
        // server, so it is retried.
        if (result.StatusCode is not { } status)
            return OsIntegrityPostKind.Retry;
        if (status >= 500)
            return OsIntegrityPostKind.Retry;
        if (status >= 400)
            return OsIntegrityPostKind.Reject;
        // For example, 200 with Match true gives Matched, 200 with Match false gives NotMatched,
        // and 200 with no Match gives UnreadableBody.
        if (status >= 200 && status < 300)
        {
            return result.Match == true
                ? OsIntegrityPostKind.Matched
                : result.Match == false
                    ? OsIntegrityPostKind.NotMatched
                    : OsIntegrityPostKind.UnreadableBody;
        }
        // Statuses below 200 and 3xx statuses land here and are retried.
        return OsIntegrityPostKind.Retry;
    }
}

/// <summary>
/// Holds what each Post call receives; Body is the report serialized for this attempt, so it
/// differs between attempts.
/// </summary>
public sealed class OsIntegritySend
{
    public required OsIntegrityReport Report { get; init; }
    public required string RequestId { get; init; }
    public required int Attempt { get; init; }
    public required long MeasuringMilliseconds { get; init; }
    public required byte[] Body { get; init; }
}

/// <summary>
/// Read and Post are required; every hook left null falls back to a built-in default inside
/// OsIntegrityGate.
/// </summary>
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

public static class OsIntegrityGate
{
    public static async Task<OsIntegrityGateResult> AllowAsync(OsIntegrityGateRequest request, CancellationToken cancellationToken)
    {
        var settings = request.Settings ?? OsIntegritySettings.Load();
        // The same id is sent on every attempt of one AllowAsync call.
        var requestId = string.IsNullOrWhiteSpace(request.RequestId)
            ? Guid.NewGuid().ToString("D")
            : request.RequestId;
        var clock = Stopwatch.StartNew();
        // These record the elapsed time of the first Measuring read; measuringMs later counts from
        // there to the end of polling.
        var sawMeasuring = false;
        var measureStart = 0L;

        OsIntegrityReport? ready = null;
        while (ready is null)
        {
            // Cancellation is checked on every poll, and Wait also observes the token while
            // sleeping.
            cancellationToken.ThrowIfCancellationRequested();
            var read = await request.Read(cancellationToken).ConfigureAwait(false);
            if (read.Absence == OsIntegrityAbsence.DirectoryMissing)
            {
                request.WarningChanged?.Invoke(false);
                return Deny(StudentFault.OsIntegrityDirectoryMissing);
            }

            if (read.Absence == OsIntegrityAbsence.FileMissing)
            {
                request.WarningChanged?.Invoke(false);
                return Deny(StudentFault.OsIntegrityFileMissing);
            }

            if (read.Absence == OsIntegrityAbsence.IoError)
            {
                request.WarningChanged?.Invoke(false);
                return Deny(StudentFault.OsIntegrityReadIo);
            }

            if (read.Absence == OsIntegrityAbsence.AccessDenied)
            {
                request.WarningChanged?.Invoke(false);
                return Deny(StudentFault.OsIntegrityReadDenied);
            }

            // Read must supply a Report whenever Absence is none of the four cases above;
            // otherwise this throws.
            var present = read.Report ?? throw new InvalidOperationException();
            if (present.Kind == OsIntegrityKind.LockWithoutSend)
            {
                request.WarningChanged?.Invoke(false);
                return Deny(LocalNotice(present));
            }

            if (present.Kind == OsIntegrityKind.Measuring)
            {
                if (!sawMeasuring)
                {
                    sawMeasuring = true;
                    measureStart = Elapsed();
                }

                // For example, with WarnAfter at 10 s, if measuring is first seen at 2000 ms,
                // every read from 12000 ms on raises the warning again.
                if (Elapsed() - measureStart >= settings.WarnAfter.TotalMilliseconds)
                {
                    request.WarningChanged?.Invoke(true);
                }

                await Wait(request, settings.PollInterval, cancellationToken).ConfigureAwait(false);
                continue;
            }

            ready = present;
        }

        // Clears any measuring warning before the server exchange starts.
        request.WarningChanged?.Invoke(false);
        // Math.Max keeps the value at zero or above even if an injected clock returns a smaller
        // reading.
        var measuringMs = sawMeasuring ? Math.Max(0, Elapsed() - measureStart) : 0L;

        var result = default(OsIntegrityHttpResult);
        // If MaxAttempts is below 1, no post is made and the deny is built from the default
        // result.
        for (var attempt = 1; attempt <= settings.MaxAttempts; attempt++)
        {
            // The retry delay applies only between attempts, never before the first one.
            if (attempt > 1)
            {
                await Wait(request, settings.RetryDelay, cancellationToken).ConfigureAwait(false);
            }

            // Meta is rebuilt on each attempt so that the attempt number and timestamp in the body
            // are current.
            var meta = new OsIntegrityMeta(
                requestId,
                attempt,
                request.Module,
                request.BrirariaVersion,
                request.Now?.Invoke() ?? DateTimeOffset.Now,
                measuringMs,
                string.IsNullOrWhiteSpace(request.Hostname) ? Environment.MachineName : request.Hostname,
                request.ExamSessionId,
                request.ExamCode,
                request.StudentExamAssignmentId);
            byte[] body;
            // A null or empty key selects the plain serializer overload.
            if (request.WireKey is { Length: > 0 } key)
            {
                body = ready.ToJson(meta, key);
            }
            else
            {
                body = ready.ToJson(meta);
            }

            result = await request.Post(new OsIntegritySend
            {
                Report = ready,
                RequestId = requestId,
                Attempt = attempt,
                MeasuringMilliseconds = measuringMs,
                Body = body
            }, cancellationToken).ConfigureAwait(false);

            switch (OsIntegrityHttp.Classify(result))
            {
                case OsIntegrityPostKind.Matched:
                    // A server match allows the session only for a SendOk report; any other ready
                    // kind is denied with its local fail reason.
                    return ready.Kind == OsIntegrityKind.SendOk
                        ? new OsIntegrityGateResult(true, null)
                        : Deny(LocalNotice(ready));
                case OsIntegrityPostKind.NotMatched:
                    return Deny(ServerNoticeOr(result.Code, StudentFault.OsIntegrityMatchWithoutCode));
                case OsIntegrityPostKind.UnreadableBody:
                    return Deny(ReplyNotice(result.Reply));
                case OsIntegrityPostKind.Reject:
                    // Only a Reject reaches this point, so each fault case here applies only when
                    // Classify rejected the reply.
                    switch (result.Fault)
                    {
                        case OsIntegrityClientFault.NoServerAddress:
                            return Deny(StudentFault.OsIntegrityNoServerAddress);
                        case OsIntegrityClientFault.CertificateMismatch:
                            return Deny(StudentFault.OsIntegrityCertMismatch);
                        default:
                            return Deny(ServerNoticeOr(result.Code, HttpStatusNotice(result.StatusCode)));
                    }
            }
        }

        // Reached only when every attempt was classified as Retry; the notice comes from the last
        // result.
        return Deny(Exhausted(result));

        // Prefers the injected elapsed clock and falls back to the Stopwatch started at entry.
        long Elapsed()
        {
            return request.ElapsedMilliseconds?.Invoke() ?? clock.ElapsedMilliseconds;
        }
    }

    private static OsIntegrityGateResult Deny(string notice)
    {
        return new OsIntegrityGateResult(false, notice);
    }

    private static string LocalNotice(OsIntegrityReport report)
    {
        // Known fail reasons map to specific notices; an unlisted non-blank reason and a null or
        // blank one get two distinct generic notices.
        return report.FailReason switch
        {
            "missing_status" => StudentFault.OsIntegrityStatusMissing,
            "missing_boot_id" => StudentFault.OsIntegrityBootIdMissing,
            "status_failed" => StudentFault.OsIntegrityStatusFailed,
            "unknown_status" => StudentFault.OsIntegrityStatusUnknown,
            "ok_missing_hash" => StudentFault.OsIntegrityHashMissing,
            "ok_hash_length" => StudentFault.OsIntegrityHashLength,
            "ok_hash_characters" => StudentFault.OsIntegrityHashCharacters,
            "ok_missing_bytes" => StudentFault.OsIntegrityBytesMissing,
            "ok_invalid_bytes" => StudentFault.OsIntegrityBytesInvalid,
            "ok_negative_bytes" => StudentFault.OsIntegrityBytesNegative,
            _ when !string.IsNullOrWhiteSpace(report.FailReason) => BrirariaFaultIndex.OsFailReasonUnlisted,
            _ => BrirariaFaultIndex.OsFailReasonMissing
        };
    }

    private static string ReplyNotice(OsIntegrityReplyDefect reply)
    {
        // Any defect not listed, including None, is reported as a missing match field.
        return reply switch
        {
            OsIntegrityReplyDefect.NotJson => StudentFault.OsIntegrityNotJson,
            OsIntegrityReplyDefect.NotObject => StudentFault.OsIntegrityNotObject,
            OsIntegrityReplyDefect.MatchNotBoolean => StudentFault.OsIntegrityMatchNotBoolean,
            _ => StudentFault.OsIntegrityMatchMissing
        };
    }

    private static string HttpStatusNotice(int? status)
    {
        return BrirariaFaultIndex.OsRejected(status);
    }

    /// <summary>
    /// Timeout is checked first, then transport or no status, then a server code. For example, a
    /// last reply of 503 with a blank code gives OsExhausted(503).
    /// </summary>
    private static string Exhausted(OsIntegrityHttpResult result)
    {
        if (result.Fault == OsIntegrityClientFault.TimedOut)
        {
            return StudentFault.OsIntegrityTimedOut;
        }

        if (result.Fault == OsIntegrityClientFault.Transport || result.StatusCode is null)
        {
            return StudentFault.OsIntegrityTransport;
        }

        if (!string.IsNullOrWhiteSpace(result.Code))
        {
            return ServerNoticeOr(result.Code, HttpStatusNotice(result.StatusCode));
        }

        // StatusCode cannot be null here, because the transport branch above already returned for
        // a null status.
        return BrirariaFaultIndex.OsExhausted(result.StatusCode!.Value);
    }

    /// <summary>
    /// A blank code yields the fallback. Otherwise the trimmed code is looked up, and an unknown
    /// code is still shown to the student in a generic line.
    /// </summary>
    private static string ServerNoticeOr(string? code, string fallback)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return fallback;
        }

        var trimmed = code.Trim();
        return ServerNotice.Read(trimmed) ?? StudentNotice.Line(
            trimmed,
            "The operating system server sent this code. Tell the invigilator.");
    }

    private static Task Wait(OsIntegrityGateRequest request, TimeSpan delay, CancellationToken cancellationToken)
    {
        // Uses the injected delay when one is given, otherwise Task.Delay with the same token.
        return request.Delay?.Invoke(delay, cancellationToken) ?? Task.Delay(delay, cancellationToken);
    }
}
