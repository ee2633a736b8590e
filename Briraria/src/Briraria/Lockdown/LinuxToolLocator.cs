/*
 * Resolves a tool name to a full path by checking /usr/bin and then /usr/local/bin and returning
 * the first file that exists, or null. Empty names, names containing '/' and all non-Linux systems
 * get null.
 */
using System;
using System.IO;

namespace Briraria.Lockdown;

internal static class LinuxToolLocator
{
    private static readonly string[] SearchDirectories =
        ["/usr/bin", "/usr/local/bin"];

    public static string? Find(string name)
    {
        if (!OperatingSystem.IsLinux() ||
            name.Length == 0 ||
            name.Contains('/'))
        {
            return null;
        }

        foreach (var directory in SearchDirectories)
        {
            var path = Path.Combine(directory, name);
            try
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }
            catch (Exception)
            {
            }
        }

        return null;
    }
}
