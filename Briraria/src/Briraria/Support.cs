using Avalonia.Controls;

namespace Briraria;

internal static class VolumeMath
{
    /// <summary>Volumes closer than one step in a thousand count as equal.</summary>
    internal static bool AreClose(float first, float second) => Math.Abs(first - second) < 0.001f;
}

internal static class Platform
{
    internal static void CenterTopLevel(Window window, bool showInTaskbar)
    {
        window.ShowInTaskbar = showInTaskbar;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }
}

/// <summary>
/// File names of the external sound-level player helpers shipped beside the program on Windows.
/// </summary>
internal static class OsName
{
    internal const string WasapiLoopbackExecutable = "briraria-loopback.exe";
    internal const string WasapiPlayerExecutable = "briraria-player.exe";
}

internal static class NativeLibAccess
{
    /// <summary>
    /// The helper beside the program, else the first on PATH; null when there is none.
    /// </summary>
    internal static string? GetProcessPath(string fileName)
    {
        var beside = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(beside)) return beside;
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(folder, fileName);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}

/// <summary>
/// The seat check whose fault the security overlay shows, run again by the overlay's retry.
/// </summary>
internal static class SeatCheckRetry
{
    private static Action? _last;

    internal static void Remember(Action check) => _last = check;

    /// <summary>
    /// Posted, so the check runs after the overlay's retry has hidden it, and a fault that stays
    /// shows the overlay again.
    /// </summary>
    public static void Retry()
    {
        if (_last is { } check) Avalonia.Threading.Dispatcher.UIThread.Post(check);
    }
}
