/*
 * Builds the registry of a fixed base module and four optional add-ons, then runs the chosen ones
 * as IPC handlers. Definition gives the canonical manifest for each id, and Resolve checks
 * installed manifests against those definitions. Resolve then combines them with the enabled
 * feature flags into a bootstrap plan listing the active modules and a readiness state for every
 * module. A CartridgeModuleHost built from that plan activates module instances, whose register
 * callbacks call Register for operations the module owns by prefix. HandleAsync routes requests to
 * those handlers, and DisposeAsync releases the instances in reverse activation order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroVel;

public static class CartridgeModules
{
    /// <summary>
    /// Must equal a manifest's ContractVersion for it to activate, and a request's Version for it
    /// to be handled; otherwise the request gets "unsupported_version".
    /// </summary>
    public const int ContractVersion = 1;
    public const string Basis = "basis", Sofa = "sofa", Store = "store", Sharing = "sharing", HomeAssistant = "home-assistant";
    /// <summary>
    /// ToArray returns a fresh copy on each call, so callers cannot change the private Ids array.
    /// </summary>
    public static string[] KnownIds => Ids.ToArray();
    /// <summary>
    /// Canonical manifests that Validate compares against; any other id throws ArgumentException.
    /// Basis has no dependencies and is the only definition with guide steps.
    /// </summary>
    public static CartridgeModuleManifest Definition(string id, string version = "0.2.0") => id switch
    {
        Basis => new(1, Basis, version, ContractVersion, Array.Empty<ModuleDependency>(), new[] { "library", "profiles", "player-groups", "current-saves", "metadata", "media", "locations", "display", "audio", "app-update" },
            new[] { new ModuleNavigation("library", "Bibliotek"), new ModuleNavigation("settings", "Indstillinger") },
            new[] { new ModuleGuideStep("archives", "Hvor vil du gemme hentede spilfiler?", true), new ModuleGuideStep("games", "Hvor ligger dine allerede installerede spil?", true), new ModuleGuideStep("players", "Hvor skal profiler og gemte spil ligge?", false), new ModuleGuideStep("profile", "Opret eller vælg profil.", false), new ModuleGuideStep("features", "Hvilke funktioner vil du bruge?", false) },
            new[] { "folders", "profiles", "library", "media", "display", "audio" }),
        Sofa => Optional(Sofa, version, new[] { "desktop-controller", "sofa-sessions", "guide-shortcut" }, new[] { new ModuleNavigation("desktop", "Windows med controller") }, new[] { "controller", "sofa-display", "sofa-audio" }),
        Store => Optional(Store, version, new[] { Store, "downloads", "captcha", "torbox" }, new[] { new ModuleNavigation(Store, "Butik"), new ModuleNavigation("downloads", "Hentninger") }, new[] { "downloads", "torbox" }),
        Sharing => Optional(Sharing, version, new[] { "hub-pairing", "shared-metadata", "offline-files", "sync" }, Array.Empty<ModuleNavigation>(), new[] { Sharing }),
        HomeAssistant => Optional(HomeAssistant, version, new[] { "home-assistant-pairing", "room-orchestration" }, new[] { new ModuleNavigation("rooms", "Rum") }, new[] { HomeAssistant, "rooms" }),
        _ => throw new ArgumentException("Ukendt Cartridge-modul.", nameof(id))
    };
    /// <summary>
    /// Every optional module depends on basis within the half-open range 0.2.0 up to but not
    /// including 1.0.0, and has no guide steps.
    /// </summary>
    private static CartridgeModuleManifest Optional(string id, string version, string[] capabilities, ModuleNavigation[] navigation, string[] settings) => new(1, id, version, ContractVersion, new[] { new ModuleDependency(Basis, "0.2.0", "1.0.0") }, capabilities, navigation, Array.Empty<ModuleGuideStep>(), settings);

    public static CartridgeBootstrapPlan Resolve(IEnumerable<CartridgeModuleManifest> installed, CartridgeFeatures enabled)
    {
        // Clearing the four optional bits must leave zero, so any other bit throws; basis has no
        // flag because it is always active.
        if ((enabled & ~CartridgeFeatures.Sofa & ~CartridgeFeatures.Store & ~CartridgeFeatures.Sharing & ~CartridgeFeatures.HomeAssistant) != 0) throw new ArgumentException("Ukendt Cartridge-funktionsvalg.");
        var byIdList = installed.ToArray();
        // Entries must be non-null with a known id, and ids must be unique under ordinal
        // comparison, so the SingleOrDefault lookups below cannot throw.
        if (byIdList.Any(p => p == null || !Ids.Contains(p.Id, StringComparer.Ordinal)) || byIdList.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != byIdList.Length) throw new System.IO.InvalidDataException("Modulregistret har ukendte eller gentagne pakker.");
        // One malformed manifest fails the whole resolve, even for a module that is disabled.
        foreach (var value in byIdList) Validate(value);
        var basis = byIdList.SingleOrDefault(p => p.Id == Basis) ?? throw new System.IO.InvalidDataException("Basis-pakken mangler.");
        if (basis.ContractVersion != ContractVersion) throw new System.IO.InvalidDataException("Basis kræver en kompatibel appversion.");
        var activeList = new List<CartridgeModuleManifest> { basis };
        var readinessList = new List<ModuleReadiness> { new(Basis, "active", basis.Version) };
        // This fixed order sets the order of readiness entries and active modules after basis.
        foreach (var (id, flag) in new[] { (Sofa, CartridgeFeatures.Sofa), (Store, CartridgeFeatures.Store), (Sharing, CartridgeFeatures.Sharing), (HomeAssistant, CartridgeFeatures.HomeAssistant) })
        {
            var module = byIdList.SingleOrDefault(p => p.Id == id); string state;
            // State precedence: "disabled" wins over "not_installed", which wins over the
            // compatibility check. With basis at 0.5.0 and a 0.2.0–1.0.0 dependency the module is
            // "active"; with basis at 1.0.0 it is "incompatible" because the maximum is exclusive.
            if (!enabled.HasFlag(flag)) state = "disabled";
            else if (module is null) state = "not_installed";
            else state = module.ContractVersion == ContractVersion && !module.Dependencies.Any(p => p.Id != Basis || !Compatible(basis.Version, p.MinimumVersion, p.MaximumVersionExclusive)) ? "active" : "incompatible";
            // Version is null when the module is not installed.
            readinessList.Add(new(id, state, module?.Version));
            if (state == "active") activeList.Add(module!);
        }
        return new CartridgeBootstrapPlan(activeList, readinessList);
    }
    /// <summary>
    /// Version.Parse throws on unparsable strings; callers here pass values already checked by
    /// Validate.
    /// </summary>
    public static bool Compatible(string version, string minimum, string maximum) => Version.Parse(version) >= Version.Parse(minimum) && Version.Parse(version) < Version.Parse(maximum);
    private static void Validate(CartridgeModuleManifest value)
    {
        // Structural rules: format 1, contract at least 1, a parsable version, non-null
        // collections and entries, non-blank ids, labels and questions, and no duplicates within
        // any list.
        if (value.FormatVersion != 1 || value.ContractVersion < 1 || !Version.TryParse(value.Version, out _) || value.Dependencies == null || value.Capabilities == null || value.Navigation == null || value.GuideSteps == null || value.SettingsSections == null || value.Dependencies.Any(p => p == null) || value.Navigation.Any(p => p == null || string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Label)) || value.GuideSteps.Any(p => p == null || string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Question)) || value.Capabilities.Any(string.IsNullOrWhiteSpace) || value.SettingsSections.Any(string.IsNullOrWhiteSpace) || value.Capabilities.Distinct(StringComparer.Ordinal).Count() != value.Capabilities.Count || value.SettingsSections.Distinct(StringComparer.Ordinal).Count() != value.SettingsSections.Count || value.Navigation.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != value.Navigation.Count || value.GuideSteps.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != value.GuideSteps.Count) throw new System.IO.InvalidDataException("Modulpakkens kontrakt er ugyldig.");
        // Basis must have no dependencies; every other module needs exactly one, on basis. The ||
        // belongs to the false branch of the conditional.
        if (value.Id == Basis ? value.Dependencies.Count != 0 : value.Dependencies.Count != 1 || value.Dependencies[0].Id != Basis) throw new System.IO.InvalidDataException("Tilvalg skal afhænge af Basis og kan vælges uafhængigt.");
        // Each range must parse and have a minimum strictly below the exclusive maximum.
        foreach (var dependency in value.Dependencies)
            if (!Version.TryParse(dependency.MinimumVersion, out var minimum) || !Version.TryParse(dependency.MaximumVersionExclusive, out var maximum) || minimum >= maximum) throw new System.IO.InvalidDataException("Modulpakkens kompatibilitetsinterval er ugyldigt.");
        // Cannot throw here, because Resolve has already rejected unknown ids before calling
        // Validate.
        var canonical = Definition(value.Id);
        // An installed manifest may declare a subset of its canonical capabilities, navigation
        // ids, guide step ids and settings sections, but nothing outside them.
        if (value.Capabilities.Any(p => !canonical.Capabilities.Contains(p, StringComparer.Ordinal)) || value.Navigation.Any(p => !canonical.Navigation.Any(n => n.Id == p.Id)) || value.GuideSteps.Any(p => !canonical.GuideSteps.Any(n => n.Id == p.Id)) || value.SettingsSections.Any(p => !canonical.SettingsSections.Contains(p, StringComparer.Ordinal))) throw new System.IO.InvalidDataException("Modulet erklærer en anden funktions ejerskab.");
    }
    /// <summary>
    /// Maps an operation to its owning module by ordinal, case-sensitive prefix. For example
    /// "download.start" goes to store, "television.on" to home-assistant, and "library.list" or an
    /// operation with no dot to basis.
    /// </summary>
    public static string OwnerOf(string operation) => operation.StartsWith("store.", StringComparison.Ordinal) || operation.StartsWith("download.", StringComparison.Ordinal) ? Store : operation.StartsWith("desktop.", StringComparison.Ordinal) || operation.StartsWith("sofa.", StringComparison.Ordinal) ? Sofa : operation.StartsWith("hub.", StringComparison.Ordinal) ? Sharing : operation.StartsWith("ha.", StringComparison.Ordinal) || operation.StartsWith("room.", StringComparison.Ordinal) || operation.StartsWith("television.", StringComparison.Ordinal) ? HomeAssistant : Basis;
    private static readonly string[] Ids = { Basis, Sofa, Store, Sharing, HomeAssistant };
}
/// <summary>
/// Owns the module instances and the operation-to-handler table for one bootstrap plan.
/// </summary>
public sealed class CartridgeModuleHost : IAsyncDisposable
{
    public CartridgeBootstrapPlan Plan { get; private set; }
    /// <summary>
    /// One handler per operation name, compared ordinally.
    /// </summary>
    readonly Dictionary<string, Func<CartridgeRequest, System.Threading.CancellationToken, System.Threading.Tasks.Task<CartridgeReply>>> _handlers = new(StringComparer.Ordinal);
    /// <summary>
    /// Disposal callbacks in activation order; DisposeAsync runs them in reverse.
    /// </summary>
    readonly List<Func<System.Threading.Tasks.ValueTask>> _lifetimes = new();
    public CartridgeModuleHost(CartridgeBootstrapPlan plan) => Plan = plan;
    /// <summary>
    /// Returns false without calling the factory when the plan lacks the module. The instance's
    /// disposal is recorded before register runs, so it is still released at host disposal even if
    /// registration fails.
    /// </summary>
    public bool Activate<T>(string module, Func<T> factory, Action<T> register) where T : class
    {
        if (!Plan.Has(module)) return false;
        var value = factory();
        if (value is IAsyncDisposable asyncDisposable) _lifetimes.Add(asyncDisposable.DisposeAsync);
        else if (value is IDisposable disposable) _lifetimes.Add(() => { disposable.Dispose(); return System.Threading.Tasks.ValueTask.CompletedTask; });
        // Snapshot of existing keys, used to remove exactly the handlers this register call added.
        var before = _handlers.Keys.ToHashSet(StringComparer.Ordinal);
        try { register(value); }
        catch
        {
            foreach (var operation in _handlers.Keys.Where(p => !before.Contains(p)).ToArray()) _handlers.Remove(operation);
            throw;
        }
        return true;
    }
    public void Register(string module, string operation, Func<CartridgeRequest, System.Threading.CancellationToken, System.Threading.Tasks.Task<CartridgeReply>> handler)
    {
        // Throws if the module is not in the plan, the operation's prefix belongs to another
        // module, the installation policy rejects it, or it is already registered. For example
        // Register("store", "sofa.x", h) throws because OwnerOf gives sofa.
        if (!Plan.Has(module) || CartridgeModules.OwnerOf(operation) != module || GameInstallationPolicy.Rejects(operation) || !_handlers.TryAdd(operation, handler)) throw new InvalidOperationException("IPC-handleren mangler aktivering eller ejer en anden funktions handling.");
    }
    public System.Threading.Tasks.Task<CartridgeReply> HandleAsync(CartridgeRequest request, System.Threading.CancellationToken ct)
    {
        // Checks run in order: version, installation policy, owner active, then handler lookup.
        if (request.Version != CartridgeModules.ContractVersion) return System.Threading.Tasks.Task.FromResult(new CartridgeReply(false, "unsupported_version"));
        if (GameInstallationPolicy.Rejects(request.Operation)) return System.Threading.Tasks.Task.FromResult(GameInstallationPolicy.Rejection());
        if (!Plan.Has(CartridgeModules.OwnerOf(request.Operation))) return System.Threading.Tasks.Task.FromResult(new CartridgeReply(false, "module_disabled"));
        // A handler that throws synchronously makes HandleAsync throw instead of returning a
        // faulted task.
        return _handlers.TryGetValue(request.Operation, out var handler) ? handler(request, ct) : System.Threading.Tasks.Task.FromResult(new CartridgeReply(false, "unknown_operation"));
    }
    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        var failures = new List<Exception>();
        // Each failure is collected so the remaining instances are still disposed.
        foreach (var dispose in _lifetimes.AsEnumerable().Reverse()) { try { await dispose(); } catch (Exception ex) { failures.Add(ex); } }
        // Clearing makes a second DisposeAsync a no-op, and later requests fall through to
        // "unknown_operation".
        _lifetimes.Clear();
        _handlers.Clear();
        // Thrown only after all callbacks have run and both collections are cleared.
        if (failures.Count > 0) throw new AggregateException("Et Cartridge-modul kunne ikke afsluttes.", failures);
    }
}
