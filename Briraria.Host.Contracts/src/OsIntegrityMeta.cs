/*
 * Immutable record describing one request: its id, attempt number, send time, measured
 * milliseconds, and nullable module, version, host and exam identifiers.
 */
using System.Runtime.CompilerServices;

namespace Briraria.Host.Contracts;

public sealed record OsIntegrityMeta(
    string RequestId,
    int Attempt,
    string? Module,
    string? BrirariaVersion,
    DateTimeOffset SentAt,
    long MeasuringMilliseconds,
    string? Hostname,
    string? ExamSessionId,
    string? ExamCode,
    string? StudentExamAssignmentId);
