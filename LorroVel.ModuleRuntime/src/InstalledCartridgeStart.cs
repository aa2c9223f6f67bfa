using System.Runtime.InteropServices;
using LorroVel.ModuleContracts;
using LorroVel.Packaging;

namespace LorroVel.ModuleRuntime;

/// <summary>
/// The start of an installed copy. The Kit exe is the bootstrap host: when the trusted catalogue
/// keys lie beside it, it loads the program and its modules from verified packages, and the loaded
/// program's entry point calls back into Program.Main with its binding set. The repository holds
/// no key; the installer places the publisher's keys in the setting file.
/// </summary>
public static class InstalledCartridgeStart
{
    /// <summary>One to four base64 P-256 SubjectPublicKeyInfo keys, one a line.</summary>
    public const string KeysFile = "catalog-keys.txt";

    /// <summary>
    /// What this host can run: packages for its own platform (for example "win-x64"), module API 1,
    /// pipe request version 1 and data schema 1.
    /// </summary>
    public static PackageCompatibility Compatibility { get; } =
        new(RuntimeInformation.RuntimeIdentifier, 1, 1, 1);

    public static bool Installed(string applicationRoot) =>
        File.Exists(Path.Combine(applicationRoot, KeysFile));

    /// <summary>
    /// Runs the installed copy from <see cref="AppContext.BaseDirectory"/>: the data root is the
    /// installation's device root, and the package store sits in the program folder (moved there
    /// from the older store under the device root).
    /// </summary>
    public static int Run(string[] arguments)
    {
        var root = AppContext.BaseDirectory;
        var profile = RalnodorInstallation.Initialize(root, true);
        var store = PackageStoreLocation.Prepare(profile.DeviceRoot, Path.Combine(profile.InstallationRoot, "Packages"));
        using var bootstrap = Create(root, profile.DeviceRoot, store, profile.CatalogChannel);
        return bootstrap.Run(CartridgeModuleProcess.Host, arguments,
            arguments.Contains("--cartridge-preview", StringComparer.OrdinalIgnoreCase));
    }

    public static InstalledCartridgeBootstrap Create(string applicationRoot, string dataRoot, string storeRoot,
        string? channel)
    {
        var path = Path.Combine(applicationRoot, KeysFile);
        if (new FileInfo(path).Length > 16384) throw new PackageException("package_key_invalid");
        byte[][] keys;
        try
        {
            keys = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0)
                .Select(Convert.FromBase64String).ToArray();
        }
        catch (FormatException) { throw new PackageException("package_key_invalid"); }
        return new InstalledCartridgeBootstrap(storeRoot, dataRoot, applicationRoot,
            new PackageCatalogVerifier(keys), Compatibility, channel);
    }
}
