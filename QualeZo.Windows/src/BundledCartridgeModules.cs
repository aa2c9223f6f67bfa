/*
 * Checks and loads the optional cartridge modules listed in a bootstrap plan, skipping "basis".
 * Both methods find each module's DLL the same way: when an installed-module index exists, the
 * path comes from Verify on the index entry matching id and version; otherwise it is
 * Modules/<id>/<name>.dll under the app base directory, falling back to <name>.dll in the base
 * directory itself. Preflight only reads assembly metadata, while Register loads the assembly,
 * checks its entry point and lets it add services to the container.
 */
using System.Reflection;
using System.Runtime.Loader;
using LorroVel;
using LorroVel.ModuleContracts;
using Microsoft.Extensions.DependencyInjection;
namespace QualeZo.Windows;

public static class BundledCartridgeModules
{
    /// <summary>
    /// Throws on the first module whose file name or three-part version disagrees with the plan;
    /// Single also throws unless the index holds exactly one matching entry.
    /// </summary>
    public static void Preflight(CartridgeBootstrapPlan plan)
    {
        var index = CartridgeInstalledModules.Read(AppContext.BaseDirectory);
        foreach (var module in plan.Active.Where(m => m.Id != "basis"))
        {
            var name = CartridgeInstalledModules.AssemblyName(module.Id);
            var path = index is null ? Path.Combine(AppContext.BaseDirectory, "Modules", module.Id, name + ".dll") : CartridgeInstalledModules.Verify(AppContext.BaseDirectory, index.Modules.Single(m => m.Id == module.Id && m.Version == module.Version));
            if (index is null && !File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, name + ".dll");
            var identity = AssemblyName.GetAssemblyName(path);
            if (identity.Name != name || identity.Version.ToString(3) != module.Version) throw new InvalidDataException("Module identity/version mismatch: " + module.Id);
        }
    }
    public static void Register(IServiceCollection services, CartridgeBootstrapPlan plan, string root, bool preview)
    {
        var index = CartridgeInstalledModules.Read(AppContext.BaseDirectory);
        foreach (var module in plan.Active.Where(m => m.Id != "basis"))
        {
            // Only these four ids are accepted; any other active module stops registration.
            var type = module.Id switch { "sofa" => "Sofa", "store" => "Store", "sharing" => "Sharing", "home-assistant" => "HomeAssistant", _ => throw new InvalidDataException("Unknown module.") };
            var assemblyName = "LorroVel." + type; var path = Path.Combine(Path.Combine(AppContext.BaseDirectory, "Modules", module.Id), assemblyName + ".dll");
            if (index is not null) { var installed = index.Modules.SingleOrDefault(m => m.Id == module.Id && m.Version == module.Version) ?? throw new InvalidDataException("The selected module version is not installed."); path = CartridgeInstalledModules.Verify(AppContext.BaseDirectory, installed); }
            if (index is null && !File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
            if (!File.Exists(path)) throw new FileNotFoundException("Selected module is missing: " + module.Id, path);
            // An assembly already in the default context is reused, so the load and resolver hook
            // run only the first time.
            var assembly = AssemblyLoadContext.Default.Assemblies.SingleOrDefault(a => a.GetName().Name == assemblyName);
            if (assembly is null)
            {
                var resolver = new AssemblyDependencyResolver(path);
                // The handler is attached before loading so that the module's own dependencies can
                // be found through its deps file when the runtime asks for them.
                AssemblyLoadContext.Default.Resolving += (_, requested) => resolver.ResolveAssemblyToPath(requested) is { } dependency ? AssemblyLoadContext.Default.LoadFromAssemblyPath(dependency) : null;
                assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
            }
            // For "home-assistant" this looks up
            // LorroVel.HomeAssistant.HomeAssistantModuleEntryPoint, throwing if the type is
            // absent.
            var entry = (ICartridgeModuleEntryPoint)Activator.CreateInstance(assembly.GetType(assemblyName + "." + type + "ModuleEntryPoint", true)!)!;
            // The entry point must report the host's module API version, package id
            // "cartridge.<id>" and the planned version before it may register anything.
            if (entry.ApiVersion != CartridgeModuleApi.Version || entry.PackageId != "cartridge." + module.Id || entry.Version != module.Version) throw new InvalidDataException("Module identity/version mismatch: " + module.Id);
            entry.RegisterServices(services, new(CartridgeModuleProcess.Host, root, preview));
        }
    }
}
