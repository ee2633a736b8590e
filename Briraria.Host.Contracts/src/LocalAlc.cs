using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Briraria.Host.Contracts;

// Decides which assembly names a plug-in load context must leave to the
// runtime and the default context, and what to report when a name can be
// neither resolved nor left alone.
internal static class AssemblyGate
{
    private static bool WellKnown(string name) =>
        name.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase);

    public static bool YieldsToRuntime(string name)
    {
        // A satellite yields only when its base name is framework, so
        // "Avalonia.Controls.resources" goes on to lookup and refusal.
        if (name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)) return WellKnown(name);
        // The Avalonia prefix has no trailing dot, so any name starting with it yields,
        // "AvaloniaEdit" included.
        return
            WellKnown(name) || name.StartsWith("Avalonia", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "netstandard", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "mscorlib", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Briraria.Host.Contracts", StringComparison.OrdinalIgnoreCase);
    }

    public static Assembly? AlreadyLoaded(string name) =>
        AssemblyLoadContext.Default.Assemblies
                           .FirstOrDefault(
                                assembly => string.Equals(
                                    assembly.GetName().Name, name, StringComparison.OrdinalIgnoreCase
                                )
                            );

    /// <summary>
    /// Satellite names raise FileLoadException and all other names raise InvalidOperationException.
    /// </summary>
    public static Exception Stop(string name) =>
        name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)
            ? new FileLoadException($"Could not load file or assembly '{name}'.")
            : new InvalidOperationException($"Could not load file or assembly '{name}'.");
}

// A collectible load context that resolves nothing of its own: a name is
// either left to the runtime, taken from what the default context already
// holds, or refused.
internal sealed class ClosedAlc(string name) : AssemblyLoadContext(name, true)
{
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var name = assemblyName.Name;

        // A null or empty name is left to default resolution.
        if (name is not
            {
                Length: > 0
            }) return null;
        if (AssemblyGate.YieldsToRuntime(name)) return null;

        // Refusal throws, so the load fails here instead of falling back to default resolution.
        return AssemblyGate.AlreadyLoaded(name) ?? throw AssemblyGate.Stop(name);
    }
}
