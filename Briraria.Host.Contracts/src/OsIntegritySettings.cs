/*
 * Holds the timeout, retry delay, attempt limit, warning threshold and poll interval for an OS
 * integrity check, and builds them from environment variables. Each value falls back to a built-in
 * number when its variable is absent or invalid. The parameterless Load reads the process
 * environment, while the overload accepts any lookup function.
 */
using System.Globalization;

namespace Briraria.Host.Contracts;

public sealed record OsIntegritySettings(
    TimeSpan Timeout,
    TimeSpan RetryDelay,
    int MaxAttempts,
    TimeSpan WarnAfter,
    TimeSpan PollInterval)
{
    public const string TimeoutVariable = "BRIRARIA_OS_INTEGRITY_TIMEOUT_SECONDS";
    public const string RetryDelayVariable = "BRIRARIA_OS_INTEGRITY_RETRY_DELAY_SECONDS";
    public const string MaxAttemptsVariable = "BRIRARIA_OS_INTEGRITY_MAX_ATTEMPTS";
    public const string WarnVariable = "BRIRARIA_OS_INTEGRITY_WARN_SECONDS";
    public const string PollVariable = "BRIRARIA_OS_INTEGRITY_POLL_SECONDS";

    /// <summary>
    /// Uses the same numbers as the fallbacks in Load, so Default equals what Load returns when
    /// every lookup yields null.
    /// </summary>
    public static OsIntegritySettings Default { get; } = new(
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(3),
        5,
        TimeSpan.FromSeconds(120),
        TimeSpan.FromSeconds(1));

    public static OsIntegritySettings Load()
    {
        return Load(Environment.GetEnvironmentVariable);
    }

    public static OsIntegritySettings Load(Func<string, string?> read)
    {
        return new OsIntegritySettings(
            Seconds(read, TimeoutVariable, 10),
            Seconds(read, RetryDelayVariable, 3),
            Count(read, MaxAttemptsVariable, 5),
            Seconds(read, WarnVariable, 120),
            Seconds(read, PollVariable, 1));
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-5", " 5", "+5", null, "0" and values overflowing
    /// int all fall back, while "30" gives 30 seconds.
    /// </summary>
    private static TimeSpan Seconds(Func<string, string?> read, string name, int fallback)
    {
        return int.TryParse(read(name), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? TimeSpan.FromSeconds(parsed)
            : TimeSpan.FromSeconds(fallback);
    }

    /// <summary>
    /// Applies the same parsing rule as Seconds but returns the plain integer.
    /// </summary>
    private static int Count(Func<string, string?> read, string name, int fallback)
    {
        return int.TryParse(read(name), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : fallback;
    }
}
