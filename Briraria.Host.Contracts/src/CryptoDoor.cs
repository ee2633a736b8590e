using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Briraria.Host.Contracts;

public static class CryptoDoor
{
    // The maker is taken by shape, a public static method with no parameters
    // that hands back something carrying the contract interface, because a
    // maker has to be found wherever the plant assembly has put it.
    public static object Create(
        Assembly assembly, string interfaceName,
        string   missingFault
    )
    {
        var contract = FindInterface(assembly, interfaceName) ??
                       throw new InvalidOperationException(missingFault);

        foreach (var type in Exported(assembly)) {
            // Makers on structs and interfaces are never looked for.
            if (!type.IsClass) continue;
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public)) {
                // Property accessors, methods with parameters and methods whose return type cannot
                // be treated as the contract are all skipped.
                if (method.IsSpecialName || method.GetParameters()
                                                   .Length != 0       ||
                    !contract.IsAssignableFrom(method.ReturnType)) continue;

                try {
                    // The first match in export order wins, and a null result counts as no maker.
                    return method.Invoke(null, null) ??
                           throw new InvalidOperationException(missingFault);
                } catch (TargetInvocationException failed) when (failed.InnerException is { } inner) {
                    // The maker's own exception surfaces, not the reflection wrapper.
                    throw inner;
                }
            }
        }

        throw new InvalidOperationException(missingFault);
    }

    // The interface is matched by name on the instance's own type, because
    // the instance's contract interface is not the host's type, so the
    // host's declaration is not the method that would be invoked.
    public static MethodInfo Method(
        object instance,      string interfaceName, string methodName,
        string missingFault
    )
    {
        // Matching uses the simple name, so the first interface with that name in any namespace is
        // taken.
        var method = instance.GetType()
                             .GetInterfaces()
                             .FirstOrDefault(
                                  candidate => string.Equals(
                                      candidate.Name, interfaceName, StringComparison.Ordinal
                                  )
                              )
                            ?.GetMethod(methodName);

        return method ?? throw new InvalidOperationException(missingFault);
    }

    // The inner exception is what gets thrown rather than the invocation
    // wrapper.
    public static object? Invoke(MethodInfo method, object instance, params object?[] args)
    {
        try {
            return method.Invoke(instance, args);
        } catch (TargetInvocationException failed) when (failed.InnerException is { } inner) {
            throw inner;
        }
    }

    /// <summary>
    /// Same ordinal simple-name rule as Method, where case counts and namespace does not.
    /// </summary>
    private static Type? FindInterface(Assembly assembly, string interfaceName) =>
        Exported(assembly)
           .FirstOrDefault(
                candidate => candidate.IsInterface &&
                             string.Equals(
                                 candidate.Name, interfaceName,
                                 StringComparison.Ordinal
                             )
            );

    private static IEnumerable<Type> Exported(Assembly assembly)
    {
        // GetExportedTypes throws the whole list out when one of them
        // cannot load, so the ones that did come back are the ones that
        // get used.
        try {
            return assembly.GetExportedTypes();
        } catch (ReflectionTypeLoadException failed) {
            // Types that failed come back as null and are dropped, and IsPublic is false for
            // nested types, so public nested types are lost here.
            return failed.Types.OfType<Type>()
                         .Where(type => type.IsPublic);
        }
    }
}
