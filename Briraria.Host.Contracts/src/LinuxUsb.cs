namespace Briraria.Host.Contracts;

/// <summary>
/// Whether USB support has been activated on Linux.
/// </summary>
public static class LinuxUsb
{
    /// <summary>
    /// Set only from inside this assembly and never cleared once set.
    /// </summary>
    public static bool Active { get; private set; }

    internal static void Activate()
    {
        Active = true;
    }
}
