/*
 * Reads a deps.json file into a read-only, case-insensitive map from simple assembly name to an
 * identity taken from each listed DLL's metadata. The file is read whole within a byte cap. The
 * target named by runtimeTarget is then walked library by library, keeping only runtimepack
 * libraries in portable mode, and each .dll runtime asset is resolved under the runtime root.
 * Failures surface as PackageException with a missing or invalid code, such as an absent file, bad
 * JSON, an asset outside the root, a repeated name or a bad image.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using LorroVel.Packaging;

namespace LorroVel.ModuleRuntime;

internal static partial class RuntimeFrameworkInventory
{
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes, which also keeps the int cast of the file length in
    /// range.
    /// </summary>
    private const int MaximumManifestBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Lists the managed runtime assemblies named by a deps.json file, keyed by simple name
    /// (ignoring case), with the identity read from each file's own metadata, since deps.json
    /// carries no public-key token. For the shared framework every runtime asset of the runtime
    /// target counts; for a self-contained (portable) layout only the runtime pack's assets do, so
    /// the application's own libraries never pass as framework.
    /// </summary>
    static IReadOnlyDictionary<string, AssemblyName> ReadManifest(string dotnetRoot, string depsJsonPath,
        bool portableSharedFramework)
    {
        // Trimming the trailing separator lets the containment check append exactly one, so
        // "C:\dotnet\" and "C:\dotnet" behave alike.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dotnetRoot));
        byte[] bytes;
        try
        {
            using var input = new FileStream(depsJsonPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (input.Length <= 0 || input.Length > MaximumManifestBytes)
                throw new PackageException("module_framework_inventory_invalid");
            bytes = new byte[(int)input.Length];
            input.ReadExactly(bytes);
        }
        catch (FileNotFoundException) { throw new PackageException("module_framework_inventory_missing"); }
        catch (DirectoryNotFoundException) { throw new PackageException("module_framework_inventory_missing"); }

        var result = new Dictionary<string, AssemblyName>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
            var manifest = document.RootElement;
            // A missing property throws KeyNotFoundException and a non-string name throws
            // InvalidOperationException; both are caught below as invalid.
            var targetName = manifest.GetProperty("runtimeTarget").GetProperty("name").GetString()
                ?? throw new PackageException("module_framework_inventory_invalid");
            var target = manifest.GetProperty("targets").GetProperty(targetName);
            // When libraries is absent the element stays Undefined, so portable mode skips every
            // library and the empty result is later refused as missing.
            manifest.TryGetProperty("libraries", out var libraries);
            foreach (var library in target.EnumerateObject())
            {
                if (portableSharedFramework &&
                    !(libraries.ValueKind == JsonValueKind.Object &&
                      libraries.TryGetProperty(library.Name, out var description) &&
                      description.TryGetProperty("type", out var type) &&
                      type.GetString() == "runtimepack"))
                    continue;
                if (!library.Value.TryGetProperty("runtime", out var runtime)) continue;
                foreach (var asset in runtime.EnumerateObject())
                {
                    if (!asset.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                    // For example, root "/usr/share/dotnet" and asset
                    // "shared/x/System.Runtime.dll" give
                    // "/usr/share/dotnet/shared/x/System.Runtime.dll", while an asset
                    // "../evil.dll" resolves outside and is refused.
                    var path = Path.GetFullPath(Path.Combine(root, asset.Name.Replace('/', Path.DirectorySeparatorChar)));
                    // Assets must lie inside the runtime directory; deps.json cannot point elsewhere.
                    if (!path.StartsWith(root + Path.DirectorySeparatorChar, RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        throw new PackageException("module_framework_inventory_invalid");
                    if (!File.Exists(path)) throw new PackageException("module_framework_inventory_missing");
                    // Reads the identity from metadata without loading the assembly; a
                    // non-assembly file throws BadImageFormatException, caught as invalid.
                    var identity = AssemblyName.GetAssemblyName(path);
                    var name = new AssemblyName
                    {
                        Name = identity.Name,
                        Version = identity.Version,
                        CultureName = identity.CultureName,
                    };
                    // A missing token is stored as an empty array, so unsigned assemblies still
                    // carry an explicit token.
                    name.SetPublicKeyToken(identity.GetPublicKeyToken() ?? []);
                    // The same simple name listed twice, ignoring case, fails the whole inventory
                    // instead of letting one entry win.
                    if (string.IsNullOrEmpty(name.Name) || !result.TryAdd(name.Name, name))
                        throw new PackageException("module_framework_inventory_invalid");
                }
            }
        }
        catch (JsonException) { throw new PackageException("module_framework_inventory_invalid"); }
        catch (KeyNotFoundException) { throw new PackageException("module_framework_inventory_invalid"); }
        catch (InvalidOperationException) { throw new PackageException("module_framework_inventory_invalid"); }
        catch (BadImageFormatException) { throw new PackageException("module_framework_inventory_invalid"); }
        if (result.Count == 0) throw new PackageException("module_framework_inventory_missing");
        return new ReadOnlyDictionary<string, AssemblyName>(result);
    }
}
