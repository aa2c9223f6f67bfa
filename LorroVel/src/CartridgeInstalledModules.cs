using System.Security.Cryptography;

namespace LorroVel;

/// <summary>
/// The optional modules installed beside the program. An installer may leave an index,
/// Modules/installed.json, that names each module's version, file and SHA-256; then only a
/// listed, unaltered file is loaded. Without an index the modules are found in their folders.
/// </summary>
public static class CartridgeInstalledModules
{
    public const string IndexName = "installed.json";
    private const int MaximumIndexBytes = 64 * 1024;

    public sealed record Module(string Id, string Version, string Path, string Sha256);
    public sealed record Index(int FormatVersion, Module[] Modules);

    /// <summary>"LorroVel.Sofa" for "sofa", "LorroVel.HomeAssistant" for "home-assistant", …</summary>
    public static string AssemblyName(string moduleId) => "LorroVel." + moduleId switch
    {
        CartridgeModules.Sofa => "Sofa",
        CartridgeModules.Store => "Store",
        CartridgeModules.Sharing => "Sharing",
        CartridgeModules.HomeAssistant => "HomeAssistant",
        _ => throw new InvalidDataException("Ukendt Cartridge-modul.")
    };

    /// <summary>Reads and checks the install index, or null when the program has none.</summary>
    public static Index? Read(string baseDir)
    {
        var path = System.IO.Path.Combine(baseDir, "Modules", IndexName);
        PlaythroughLibrary.CheckPath(path);
        if (!File.Exists(path)) return null;
        var index = PlayerDataFormat.Deserialize<Index>(CartridgeSetup.Read(path, MaximumIndexBytes));
        if (index.FormatVersion != 1 || index.Modules is null || index.Modules.Length > 4 || index.Modules.Any(m => m is null)
            || index.Modules.Select(m => m.Id).Distinct(StringComparer.Ordinal).Count() != index.Modules.Length)
            throw new InvalidDataException("Modulindekset er ugyldigt.");
        foreach (var module in index.Modules)
        {
            AssemblyName(module.Id);
            if (!Version.TryParse(module.Version, out var version) || version.ToString(3) != module.Version
                || module.Sha256 is not { Length: 64 } || !module.Sha256.All(char.IsAsciiHexDigit))
                throw new InvalidDataException("Modulindekset er ugyldigt.");
            Expected(module);
        }
        return index;
    }

    /// <summary>
    /// Returns the full path of a listed module after checking that it is the module's own file
    /// in its own folder and that its content still has the recorded SHA-256.
    /// </summary>
    public static string Verify(string baseDir, Module module)
    {
        ArgumentNullException.ThrowIfNull(module);
        var path = PlaythroughLibrary.SafeChild(baseDir, Expected(module));
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(module.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Modulfilen er ændret: " + module.Id);
        return path;
    }

    /// <summary>
    /// The manifests of what is installed: Basis with the program's own version, then each module
    /// from the index, or, without one, each module whose assembly lies in Modules/&lt;id&gt; or
    /// beside the program, with that assembly's version.
    /// </summary>
    public static IEnumerable<CartridgeModuleManifest> Definitions(string programRoot)
    {
        var basis = typeof(CartridgeInstalledModules).Assembly.GetName().Version?.ToString(3) ?? "0.2.0";
        yield return CartridgeModules.Definition(CartridgeModules.Basis, basis);
        var index = Read(programRoot);
        if (index is not null)
        {
            foreach (var module in index.Modules) yield return CartridgeModules.Definition(module.Id, module.Version);
            yield break;
        }
        foreach (var id in CartridgeModules.KnownIds.Where(id => id != CartridgeModules.Basis))
        {
            var name = AssemblyName(id) + ".dll";
            var path = new[] { System.IO.Path.Combine(programRoot, "Modules", id, name), System.IO.Path.Combine(programRoot, name) }
                .FirstOrDefault(File.Exists);
            if (path is null) continue;
            var version = System.Reflection.AssemblyName.GetAssemblyName(path).Version
                ?? throw new InvalidDataException("Modulet mangler en version: " + id);
            yield return CartridgeModules.Definition(id, version.ToString(3));
        }
    }

    /// <summary>The one relative place a module's file may have: Modules/&lt;id&gt;/LorroVel.&lt;Type&gt;.dll.</summary>
    private static string Expected(Module module)
    {
        var expected = "Modules/" + module.Id + "/" + AssemblyName(module.Id) + ".dll";
        if (module.Path?.Replace('\\', '/') != expected) throw new InvalidDataException("Modulindekset peger uden for modulets mappe.");
        return expected;
    }
}
