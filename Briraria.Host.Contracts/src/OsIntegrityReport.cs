using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Briraria.Host.Contracts;

/// <summary>
/// What reading the operating system's report file gave: an absence, or (with None) the report.
/// </summary>
public sealed record OsIntegrityReadResult(OsIntegrityAbsence Absence, OsIntegrityReport? Report = null);

/// <summary>
/// The report the operating system leaves for the exam: a JSON object with status ("measuring",
/// "ok" or "failed"), boot_id, hash (SHA-256 hex) and bytes, and any further fields (schema,
/// stick_serial, build, registered_at, source, hash_algorithm) that the server compares. A report
/// without status or boot id is not sent; a failed or malformed one is sent but never admitted.
/// </summary>
public sealed class OsIntegrityReport
{
    private OsIntegrityReport(OsIntegrityKind kind, string? failReason, IReadOnlyList<OsIntegrityField> fields)
    {
        Kind = kind;
        FailReason = failReason;
        Fields = fields;
    }

    public OsIntegrityKind Kind { get; }

    /// <summary>One of the <see cref="OsIntegrityReason"/> values; null for Measuring and SendOk.</summary>
    public string? FailReason { get; }

    public IReadOnlyList<OsIntegrityField> Fields { get; }

    public static OsIntegrityReport Parse(ReadOnlySpan<byte> utf8)
    {
        var fields = new List<OsIntegrityField>();
        try
        {
            if (JsonNode.Parse(utf8) is JsonObject obj)
            {
                foreach (var (key, value) in obj)
                {
                    if (value is null) continue;
                    fields.Add(new OsIntegrityField(key, value is JsonValue v && v.TryGetValue<string>(out var text)
                        ? text
                        : value.ToJsonString()));
                }
            }
        }
        catch (JsonException)
        {
            // Unreadable text reads as a report with no status.
        }

        var (kind, reason) = Classify(fields);
        return new OsIntegrityReport(kind, reason, fields);
    }

    private static (OsIntegrityKind, string?) Classify(List<OsIntegrityField> fields)
    {
        string? Get(string key) => fields.FirstOrDefault(f => f.Key == key).Value is { } v && v.Trim().Length > 0 ? v.Trim() : null;

        var status = Get("status")?.ToLowerInvariant();
        if (status is null) return (OsIntegrityKind.LockWithoutSend, OsIntegrityReason.MissingStatus);
        if (status == "measuring") return (OsIntegrityKind.Measuring, null);
        if (Get("boot_id") is null) return (OsIntegrityKind.LockWithoutSend, OsIntegrityReason.MissingBootId);
        if (status == "failed") return (OsIntegrityKind.SendFailed, OsIntegrityReason.StatusFailed);
        if (status != "ok") return (OsIntegrityKind.SendFailed, OsIntegrityReason.UnknownStatus);

        var hash = Get("hash");
        if (hash is null) return (OsIntegrityKind.SendFailed, OsIntegrityReason.MissingHash);
        if (hash.Length != 64) return (OsIntegrityKind.SendFailed, OsIntegrityReason.HashLength);
        if (!hash.All(Uri.IsHexDigit)) return (OsIntegrityKind.SendFailed, OsIntegrityReason.HashCharacters);

        var bytes = Get("bytes");
        if (bytes is null) return (OsIntegrityKind.SendFailed, OsIntegrityReason.MissingBytes);
        if (!long.TryParse(bytes, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var count))
            return (OsIntegrityKind.SendFailed, OsIntegrityReason.InvalidBytes);
        if (count < 0) return (OsIntegrityKind.SendFailed, OsIntegrityReason.NegativeBytes);
        return (OsIntegrityKind.SendOk, null);
    }

    /// <summary>
    /// The POST body: the meta of this attempt, the local fail reason, and the report's fields.
    /// </summary>
    public byte[] ToJson(OsIntegrityMeta meta)
    {
        var report = new JsonObject();
        foreach (var field in Fields) report[field.Key] = field.Value;
        var body = new JsonObject
        {
            ["request_id"] = meta.RequestId,
            ["attempt"] = meta.Attempt,
            ["module"] = meta.Module,
            ["briraria_version"] = meta.BrirariaVersion,
            ["sent_at"] = meta.SentAt.ToString("O", CultureInfo.InvariantCulture),
            ["measuring_ms"] = meta.MeasuringMilliseconds,
            ["hostname"] = meta.Hostname,
            ["exam_session_id"] = meta.ExamSessionId,
            ["exam_code"] = meta.ExamCode,
            ["student_exam_assignment_id"] = meta.StudentExamAssignmentId,
            ["fail_reason"] = FailReason,
            ["report"] = report,
        };
        return JsonSerializer.SerializeToUtf8Bytes(body);
    }

    /// <summary>
    /// The same body sealed with the wire key, names and string values alike (<see cref="WireJson.Hide"/>).
    /// </summary>
    public byte[] ToJson(OsIntegrityMeta meta, byte[] wireKey) => WireJson.Hide(ToJson(meta), wireKey);
}
