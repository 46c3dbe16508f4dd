/*
 * Finds the game's non-client assemblies among those loaded in the current domain by matching
 * names, and looks up types by full name in them. It also recognises client-side types by
 * namespace or name fragments. All name tests ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace OverlapClaims;

internal static class RuntimeReflectionHelper
{
    private static readonly StringComparison NameComparison = StringComparison.OrdinalIgnoreCase;

    public static IEnumerable<Assembly> EnumerateVintageStoryAssemblies()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (IsVintageStoryAssembly(assembly))
            {
                yield return assembly;
            }
        }
    }

    public static bool IsVintageStoryAssembly(Assembly assembly)
    {
        var assemblyName = assembly.GetName().Name ?? string.Empty;
        if (!assemblyName.Contains("Vintagestory", NameComparison)
            && !assemblyName.Contains("VintageStory", NameComparison))
        {
            return false;
        }

        // Names that match but also contain Client or OpenTK are excluded, keeping lookups to
        // server and shared code.
        return !assemblyName.Contains("Client", NameComparison)
            && !assemblyName.Contains("OpenTK", NameComparison);
    }

    public static bool IsClientType(Type? type)
    {
        // A null type, or one without a full name such as a generic parameter, counts as not
        // client.
        var typeName = type?.FullName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(typeName))
        {
            return false;
        }

        return typeName.StartsWith("Vintagestory.Client.", NameComparison)
            || typeName.StartsWith("VintageStory.Client.", NameComparison)
            || typeName.Contains("ClientPlatform", NameComparison)
            || typeName.Contains("Client.NoObf", NameComparison);
    }

    public static bool TryGetTypeFromVintageStoryAssemblies(string fullName, out Type? type)
    {
        foreach (var assembly in EnumerateVintageStoryAssemblies())
        {
            // The first assembly in load order that defines the exact, case-sensitive name wins.
            type = assembly.GetType(fullName, throwOnError: false, ignoreCase: false);
            if (type != null)
            {
                return true;
            }
        }

        type = null;
        return false;
    }
}
