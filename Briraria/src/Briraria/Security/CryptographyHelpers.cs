/*
 * Signs and checks query values with an HMAC-SHA1 over the trimmed parts joined together, followed
 * by an hour-level timestamp, and encodes the result as Base64 with '/' and '+' swapped for '_'
 * and '-'. SignQueryParts stamps with the local clock only. VerifyQuerySignature recomputes the
 * HMAC for each timestamp from GetTimestampCandidates until one matches. Candidates cover local
 * time, UTC and an optional named time zone, each also shifted one hour either side, so a signer
 * on a different clock or across an hour boundary still verifies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Briraria.Security;

public static class CryptographyHelpers
{
    /// <summary>
    /// Day, month, four-digit year, then the two-digit hour, so a timestamp changes once per clock
    /// hour.
    /// </summary>
    private const string _timestampFormat = "ddMMyyyyhh";
    /// <summary>
    /// Zone IDs tried in order; the first one the system resolves supplies an extra clock for the
    /// candidates.
    /// </summary>
    private static readonly string[] _badServerTimeZones = ["Turkey Standard Time", "Turkey Daylight Time"];

    /// <summary>
    /// Parts are trimmed and concatenated with no separator, so ("ab","c") and ("a","bc") yield the
    /// same signature.
    /// </summary>
    public static string SignQueryParts(string secret, params string[] parts)
    {
        var timestamp = DateTime.Now.ToString(_timestampFormat, CultureInfo.InvariantCulture);
        return Compute(string.Concat(string.Concat(parts.Select(p => p.Trim())), timestamp), secret);
    }

    public static IReadOnlyList<string> GetTimestampCandidates()
    {
        return GetTimestampCandidates(DateTime.Now, DateTime.UtcNow);
    }

    /// <summary>
    /// Order is local, zone, UTC, then each of those an hour earlier and later. The set drops
    /// repeats and keeps the first, so on a UTC host the local and UTC entries merge, leaving up to
    /// nine strings.
    /// </summary>
    internal static IReadOnlyList<string> GetTimestampCandidates(DateTime localNow, DateTime utcNow)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        AddCandidate(list, set, localNow);
        if (GetTimeForBadServerZones(utcNow) is { } badNow)
        {
            AddCandidate(list, set, badNow);
        }
        AddCandidate(list, set, utcNow);
        AddCandidate(list, set, localNow.AddHours(-1.0));
        AddCandidate(list, set, localNow.AddHours(1.0));
        if (GetTimeForBadServerZones(utcNow) is { } badNow2)
        {
            AddCandidate(list, set, badNow2.AddHours(-1.0));
            AddCandidate(list, set, badNow2.AddHours(1.0));
        }
        AddCandidate(list, set, utcNow.AddHours(-1.0));
        AddCandidate(list, set, utcNow.AddHours(1.0));
        return list;
    }

    /// <summary>
    /// Blank secret, signature or part returns false instead of throwing. Both signatures go
    /// through Normalize so an encoded or padded copy still compares.
    /// </summary>
    public static bool VerifyQuerySignature(string secret, string signature, params string[] parts)
    {
        if (string.IsNullOrWhiteSpace(secret) || parts.Length == 0 || parts.Any(string.IsNullOrWhiteSpace) || string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }
        var normalizedSignature = Normalize(signature);
        foreach (var timestamp in GetTimestampCandidates())
        {
            var prefix = string.Concat(string.Concat(parts.Select(p => p.Trim())), timestamp);
            // Compared in constant time, so the time taken does not tell how much of a guess matched.
            if (CryptographicOperations.FixedTimeEquals(MemoryMarshal.AsBytes(normalizedSignature.AsSpan()), MemoryMarshal.AsBytes(Normalize(Compute(prefix, secret)).AsSpan())))
            {
                return true;
            }
        }
        return false;
    }

    private static void AddCandidate(List<string> values, HashSet<string> seen, DateTime value)
    {
        // Formatted text, not the DateTime, is deduplicated, since different times within one hour
        // give the same string.
        var text = value.ToString(_timestampFormat, CultureInfo.InvariantCulture);
        if (seen.Add(text))
        {
            values.Add(text);
        }
    }

    /// <summary>
    /// Returns null when no listed zone exists on the system.
    /// </summary>
    private static DateTime? GetTimeForBadServerZones(DateTime utcNow)
    {
        foreach (var text in _badServerTimeZones)
        {
            if (!TimeZoneInfo.TryFindSystemTimeZoneById(text, out var timeZoneInfo))
            {
                continue;
            }
            // ConvertTimeFromUtc rejects a Local-kind value, so the kind is forced to Utc first.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), timeZoneInfo);
        }
        return null;
    }

    public static string Compute(string data, string key)
    {
        ArgumentNullException.ThrowIfNull(data, "data");
        ArgumentNullException.ThrowIfNull(key, "key");
        // Key and data are read as ASCII bytes.
        byte[] keyBytes = Encoding.ASCII.GetBytes(key);
        byte[] dataBytes = Encoding.ASCII.GetBytes(data);
        using HMACSHA1 hmac = new HMACSHA1(keyBytes);
        // SHA-1 gives 20 bytes, which Base64 turns into 28 characters ending in one '=' that is
        // kept.
        return Convert.ToBase64String(hmac.ComputeHash(dataBytes)).Replace("/", "_", StringComparison.Ordinal).Replace("+", "-", StringComparison.Ordinal);
    }

    private static string Normalize(string value)
    {
        // Trims and maps '%2F' in any case, or '/', to '_', matching the '/' substitution in
        // Compute.
        return value.Trim().Replace("%2F", "_", StringComparison.OrdinalIgnoreCase).Replace("/", "_", StringComparison.Ordinal);
    }
}
