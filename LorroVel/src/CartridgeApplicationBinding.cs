/*
 * Checks a startup context against the expected process, package and version, then builds a
 * bootstrap plan. The plan lists the active module manifests and a readiness entry for each known
 * module id. Prepare only validates and builds. Bind also calls Prepare, may require the other
 * installation channel to be idle, and then publishes the binding once per process. Other code
 * reads it through Current.
 */
using LorroVel.ModuleContracts;

namespace LorroVel;

public sealed class CartridgeApplicationBinding
{
    /// <summary>
    /// Stays null until the first successful Bind. After that it is never replaced.
    /// </summary>
    private static CartridgeApplicationBinding? _current;

    private CartridgeApplicationBinding(
        ICartridgeApplicationContext context,
        CartridgeBootstrapPlan plan,
        string dataRoot,
        string applicationRoot)
    {
        Context = context;
        Plan = plan;
        DataRoot = dataRoot;
        ApplicationRoot = applicationRoot;
    }

    public static CartridgeApplicationBinding? Current =>
        Volatile.Read(ref _current);

    public ICartridgeApplicationContext Context { get; }
    public CartridgeBootstrapPlan Plan { get; }
    public string DataRoot { get; }
    public string ApplicationRoot { get; }

    public static CartridgeApplicationBinding Prepare(
        ICartridgeApplicationContext context,
        CartridgeModuleProcess process,
        string applicationVersion)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only Host or Shell is accepted, and it must match the context. Each version must be in
        // canonical form, and both roots must be fully qualified paths.
        if (process is not (CartridgeModuleProcess.Host or CartridgeModuleProcess.Shell) ||
            context.Process != process ||
            context.PackageId != "cartridge.base" ||
            context.Version != applicationVersion ||
            !VersionValid(applicationVersion) ||
            context.RegistryRevision < 1 ||
            string.IsNullOrWhiteSpace(context.DataRoot) ||
            !Path.IsPathFullyQualified(context.DataRoot) ||
            string.IsNullOrWhiteSpace(context.ApplicationRoot) ||
            !Path.IsPathFullyQualified(context.ApplicationRoot))
            throw new InvalidDataException("Den verificerede appkombination passer ikke til denne opstart.");
        var profile = RalnodorInstallation.Initialize(context.ApplicationRoot, true);
        // Only an alpha profile ties the data root to its device root.
        if (profile.IsAlpha && !RalnodorInstallation.Same(
            context.DataRoot,
            profile.DeviceRoot))
            throw new InvalidDataException(
                "installation_data_root_mismatch");
        var modules = context.Modules?.ToArray() ?? throw new InvalidDataException("Modulvalget mangler.");
        // Rejects more than four modules, null entries, non-canonical versions and duplicate
        // package ids under ordinal comparison.
        if (modules.Length > 4 || modules.Any(m => m is null || !VersionValid(m.Version)) ||
            modules.Select(m => m.PackageId).Distinct(StringComparer.Ordinal).Count() != modules.Length)
            throw new InvalidDataException("Det verificerede modulvalg er ugyldigt.");
        // "basis" always comes first at the application version. Each verified package maps to a
        // short id, and any other package id throws.
        var active = new List<CartridgeModuleManifest>
        {
            CartridgeModules.Definition("basis", applicationVersion)
        };
        foreach (var module in modules)
        {
            var id = module.PackageId switch
            {
                "cartridge.sofa" => "sofa",
                "cartridge.store" => "store",
                "cartridge.sharing" => "sharing",
                "cartridge.home-assistant" => "home-assistant",
                _ => throw new InvalidDataException("Ukendt verificeret Cartridge-modul.")
            };
            active.Add(CartridgeModules.Definition(id, module.Version));
        }

        // Readiness follows the order of KnownIds. Active ids outside KnownIds get no entry, and
        // known ids that are not active are marked "disabled" with no version.
        var readiness = CartridgeModules.KnownIds.Select(id =>
        {
            var manifest = active.SingleOrDefault(m => m.Id == id);
            return manifest is null
                ? new ModuleReadiness(id, "disabled", null)
                : new ModuleReadiness(id, "active", manifest.Version);
        }).ToArray();
        // Both roots are stored as normalized full paths.
        return new CartridgeApplicationBinding(
            context,
            new CartridgeBootstrapPlan(Array.AsReadOnly(active.ToArray()), Array.AsReadOnly(readiness)),
            Path.GetFullPath(context.DataRoot),
            Path.GetFullPath(context.ApplicationRoot));
    }

    public static CartridgeApplicationBinding Bind(
        ICartridgeApplicationContext context,
        CartridgeModuleProcess process,
        string applicationVersion)
    {
        var binding = Prepare(context, process, applicationVersion);
        // Outside preview, a start from the current installation's own root requires the other
        // channel's device root to be idle. For example, a stable start checks the alpha device
        // root.
        if (!context.Preview &&
            RalnodorInstallation.Same(context.ApplicationRoot, RalnodorInstallation.Current.InstallationRoot))
        {
            var other = RalnodorInstallation.Current.IsAlpha ? "stable" : "alpha";
            InstallationQuiescence.RequireIdle(
                RalnodorInstallation.Profile(other).DeviceRoot);
        }
        // The binding is set only if none exists. A second Bind in the same process throws even
        // after its validation has passed.
        if (Interlocked.CompareExchange(
            ref _current,
            binding,
            null) is not null)
            throw new InvalidOperationException(
                "Appopstarten kræver en ny proces.");
        return binding;
    }

    public static void RequireImplementedModules(
        ICartridgeApplicationContext context)
    {
        // Throws if any package id is outside the four known module packages.
        if (context.Modules.Any(m => m.PackageId is not
            ("cartridge.sofa" or "cartridge.store" or "cartridge.sharing" or "cartridge.home-assistant")))
            throw new InvalidDataException("Den signerede opstart kræver de færdige moduladapters.");
    }

    /// <summary>
    /// The version must have three or four parts and equal its own reformatted text. "1.2.3"
    /// passes, while "1.2" (Build -1) and "01.2.3" (reformatted as "1.2.3") fail, and null fails
    /// TryParse.
    /// </summary>
    private static bool VersionValid(string? value) =>
        Version.TryParse(value, out var parsed) &&
        parsed.Build >= 0 &&
        value == parsed.ToString(parsed.Revision < 0 ? 3 : 4);
}
