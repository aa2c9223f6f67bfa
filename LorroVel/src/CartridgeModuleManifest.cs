/*
 * Immutable records describe module packages and their readiness, and a bootstrap plan answers
 * queries over its active manifests only; Readiness entries are never consulted.
 */
namespace LorroVel;

/// <summary>Host-neutral V1 module package descriptor.</summary>
public sealed record CartridgeModuleManifest(
    int FormatVersion,
    string Id,
    string Version,
    int ContractVersion,
    IReadOnlyList<ModuleDependency> Dependencies,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<ModuleNavigation> Navigation,
    IReadOnlyList<ModuleGuideStep> GuideSteps,
    IReadOnlyList<string> SettingsSections);

/// <summary>Host-neutral activation state for one required module surface.</summary>
public sealed record ModuleReadiness(string Id, string State, string Version);

/// <summary>Read-only runtime assembly result.</summary>
public sealed record CartridgeBootstrapPlan(
    IReadOnlyList<CartridgeModuleManifest> Active,
    IReadOnlyList<ModuleReadiness> Readiness)
{
    /// <summary>
    /// String == is an ordinal, case-sensitive match, and an empty Active list always yields false.
    /// </summary>
    public bool Has(string id) => Active.Any(p => p.Id == id);
    /// <summary>
    /// Ordinal comparison makes "Export" and "export" distinct; true if any active manifest lists
    /// the capability.
    /// </summary>
    public bool Can(string capability) => Active.Any(p => p.Capabilities.Contains(capability, StringComparer.Ordinal));
}
