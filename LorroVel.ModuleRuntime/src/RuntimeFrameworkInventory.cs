/*
 * Finds the deps.json manifest that lists the running framework's assemblies and reads it into a
 * dictionary keyed by name. The shared framework's own manifest in the runtime directory is
 * preferred. When it is absent, the application is treated as carrying a portable framework: its
 * entry assembly must sit in that same directory, and the entry assembly's deps.json is read
 * instead. The portable flag is passed on to ReadManifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LorroVel.ModuleRuntime;

internal static partial class RuntimeFrameworkInventory
{
    public static IReadOnlyDictionary<string, AssemblyName> Read()
    {
        var dotnetRoot = Path.GetFullPath(RuntimeEnvironment.GetRuntimeDirectory());
        var dependencies = Path.Combine(dotnetRoot, "Microsoft.NETCore.App.deps.json");
        var portableSharedFramework = !File.Exists(dependencies);
        if (portableSharedFramework)
        {
            var entrypoint = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(entrypoint) || !SameRoot(Path.GetDirectoryName(entrypoint), dotnetRoot))
                throw new Packaging.PackageException("module_framework_inventory_missing");
            dependencies = Path.ChangeExtension(entrypoint, ".deps.json");
        }
        return ReadManifest(dotnetRoot, dependencies, portableSharedFramework);
    }

    /// <summary>
    /// Compares full paths after trimming a trailing separator, ignoring case on Windows only.
    /// </summary>
    static bool SameRoot(string? first, string second) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(first!)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)), RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
}
