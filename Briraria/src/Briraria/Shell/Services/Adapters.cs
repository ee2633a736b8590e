using System.Net.NetworkInformation;

namespace Briraria.Shell.Services;

/// <summary>
/// The network adapters of this computer, for the VPN check.
/// </summary>
internal static class Adapters
{
    /// <summary>
    /// With activeOnly, adapters that are down are left out; a tunnel often reports an unknown
    /// status rather than up, so only down counts as inactive.
    /// </summary>
    internal static IEnumerable<NetworkInterface> Enumerate(bool activeOnly)
    {
        NetworkInterface[] all;
        try
        {
            all = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            yield break;
        }

        foreach (var adapter in all)
        {
            if (activeOnly && adapter.OperationalStatus == OperationalStatus.Down) continue;
            yield return adapter;
        }
    }

    internal static string GetName(this NetworkInterface adapter) => adapter.Name ?? string.Empty;
}

/// <summary>
/// What kind of Linux desktop session the exam runs in.
/// </summary>
internal static class LinuxExamSession
{
    /// <summary>
    /// True in a Wayland session, where the compositor owns the screenshot keys and an X11 key grab
    /// would not reach them.
    /// </summary>
    internal static bool IsMediaWindow() =>
        OperatingSystem.IsLinux()
        && string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase);
}
