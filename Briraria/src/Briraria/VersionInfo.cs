/*
 * Returns the assembly's informational version with the text from the first '+' on and surrounding
 * spaces removed, else the assembly version, else an empty string.
 */
using System.Reflection;

namespace Briraria;

internal static class VersionInfo
{
	public static string GetDisplayVersion()
	{
		string? version = typeof(VersionInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
		if (string.IsNullOrWhiteSpace(version)) return typeof(VersionInfo).Assembly.GetName().Version?.ToString() ?? string.Empty;
		int plusIndex = version.IndexOf('+');
		return (plusIndex >= 0 ? version[..plusIndex] : version).Trim();
	}
}
