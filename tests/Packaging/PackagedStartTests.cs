/*
 * Runs the installed start of the program from its real build output. PackagedSeed is shared as a
 * class fixture and zips the bootstrap libraries, the transitively referenced libraries, the four
 * module folders and two program packages once into a temporary root. Install copies these into a
 * fresh application seed and signs a catalog of sixteen feature combinations with a new key. It
 * also writes that key beside the program and the enabled module list into the data root. The
 * tests start InstalledCartridgeStart on those roots and read the resulting registry back through
 * ActiveAsync with the same key. The test class's Dispose restores the process-wide installation
 * profile and AppDomain data and deletes every installed root.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Security.Cryptography;
using LorroVel;
using LorroVel.ModuleContracts;
using LorroVel.ModuleRuntime;
using LorroVel.Packaging;
using Microsoft.Extensions.DependencyInjection;
using PackageManifest = LorroVel.Packaging.PackageManifest;

namespace Kit.Tests.Packaging;

/// <summary>
/// Packages of the program's build output, zipped once: the program (cartridge.base, QualeZo.Windows
/// with CartridgeWindowsEntryPoint), the four modules with the files of their Modules/&lt;id&gt;/ folders,
/// the bootstrap libraries (contracts, runtime) and every other library of the program folder that the
/// program and the modules reference (cartridge.libraries). A second
/// program package holds a probe entry point made here, which hands the verified context to the
/// test, since the real entry stops at its Windows guard on this system.
/// </summary>
public sealed class PackagedSeed : IDisposable
{
    /// <summary>
    /// Every package is zipped under this version, and the probe's assembly version and its
    /// reported Version match it.
    /// </summary>
    public const string Version = "0.2.0";
    /// <summary>
    /// AppDomain data slot through which the probe's Run hands its context to the test.
    /// </summary>
    public const string ContextKey = "kit.tests.packaged-context";
    /// <summary>
    /// Folder id, type name stem and feature bit of each module; a mask sums the bits, so
    /// features-15 holds all four modules and features-1 only sofa.
    /// </summary>
    private static readonly (string Id, string Type, int Bit)[] ModuleNames =
        [("sofa", "Sofa", 1), ("store", "Store", 2), ("sharing", "Sharing", 4), ("home-assistant", "HomeAssistant", 8)];
    /// <summary>
    /// Shared and module packages only; the two program packages stay apart because an installation
    /// copies just one of them.
    /// </summary>
    private readonly List<PackageManifest> _packages = [];
    private readonly PackageManifest _program, _probe;

    public PackagedSeed()
    {
        // The program's build folder comes from assembly metadata keyed KitProgramDir; Single
        // throws if that attribute is missing or repeated.
        var bin = typeof(PackagedSeed).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "KitProgramDir").Value!;
        // The probe program has the same id and version, and so the same archive file name, as the
        // real program, so it needs its own folder.
        Directory.CreateDirectory(Path.Combine(Root, "probe"));
        // The slices below put the first two names into the contracts package and the last two
        // into the runtime package.
        string[] bootstrap = ["LorroVel.ModuleContracts.dll", "Microsoft.Extensions.DependencyInjection.Abstractions.dll",
            "LorroVel.Packaging.dll", "LorroVel.ModuleRuntime.dll"];
        var modules = ModuleNames.Select(m => $"LorroVel.{m.Type}.dll").ToArray();
        // Names kept out of the libraries package because another package already carries them.
        var own = bootstrap.Concat(modules).Append("QualeZo.Windows.dll").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Prefixes every file with code/. When an entry is given, it declares one host-process
        // entry point at code/<entry> with that type, so type must then be set.
        PackageManifest Zip(string seed, string id, PackageKind kind, IEnumerable<(string Name, byte[] Bytes)> files,
            PackageReference[]? dependencies = null, string? entry = null, string? type = null) =>
            PackageFixture.Archive(seed, id, Version, kind, InstalledCartridgeStart.Compatibility,
                files.Select(f => ("code/" + f.Name, f.Bytes)).ToArray(), dependencies ?? [],
                entry is null ? [] : [new PackageEntryPoint(PackageProcess.Host, "code/" + entry, type!)]);
        IEnumerable<(string, byte[])> Read(IEnumerable<string> names) => names.Select(n => (n, File.ReadAllBytes(Path.Combine(bin, n))));
        _packages.Add(Zip(Root, "cartridge.contracts", PackageKind.Shared, Read(bootstrap[..2])));
        _packages.Add(Zip(Root, "cartridge.runtime", PackageKind.Shared, Read(bootstrap[2..])));
        // The walk starts from each module's DLL in its Modules folder and from the program
        // assembly, and collects what they reference transitively.
        _packages.Add(Zip(Root, "cartridge.libraries", PackageKind.Shared, Read(References(bin,
            ModuleNames.Select(m => Path.Combine(bin, "Modules", m.Id, $"LorroVel.{m.Type}.dll")).Append("QualeZo.Windows.dll"), own))));
        // Each module ships every DLL of its folder, depends on the base package at this version
        // and enters through <Type>.<Type>ModuleEntryPoint.
        foreach (var (id, type, _) in ModuleNames)
            _packages.Add(Zip(Root, "cartridge." + id, PackageKind.Module,
                Directory.GetFiles(Path.Combine(bin, "Modules", id), "*.dll").Select(f => (Path.GetFileName(f), File.ReadAllBytes(f))),
                [new PackageReference(PackageIds.Base, Version)], $"LorroVel.{type}.dll", $"LorroVel.{type}.{type}ModuleEntryPoint"));
        _program = Zip(Root, PackageIds.Base, PackageKind.Base, Read(["QualeZo.Windows.dll"]),
            entry: "QualeZo.Windows.dll", type: "QualeZo.Windows.CartridgeWindowsEntryPoint");
        // The probe package carries the real program assembly alongside the emitted entry
        // assembly, and the probe's entry point is the one declared.
        _probe = Zip(Path.Combine(Root, "probe"), PackageIds.Base, PackageKind.Base,
            Read(["QualeZo.Windows.dll"]).Append(("Kit.PackagedProbe.dll", Probe())),
            entry: "Kit.PackagedProbe.dll", type: "Kit.PackagedProbe.Entry");
    }

    /// <summary>
    /// Created by the property initializer before the constructor body runs, which then writes the
    /// archives into it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("kit-packaged-").FullName;

    /// <summary>
    /// An installed copy on temporary roots: the program folder with its seed, a catalogue signed
    /// with a new key and that key in the setting beside the program, the module choice in the
    /// data root, and an empty store root.
    /// </summary>
    public (string Application, string Data, string Store) Install(bool probe, params string[] enabled)
    {
        // Each install gets its own root, so no two tests share a store or data folder.
        var root = Directory.CreateTempSubdirectory("kit-installed-").FullName;
        var (application, data, store) = (Path.Combine(root, "app"), Path.Combine(root, "data"), Path.Combine(root, "store"));
        var seed = Directory.CreateDirectory(Path.Combine(application, "PackageSeed")).FullName;
        Directory.CreateDirectory(data);
        var program = probe ? _probe : _program;
        // Every shared and module archive is copied; the base archive is copied separately, from
        // the folder of the chosen program.
        foreach (var package in _packages)
            File.Copy(Path.Combine(Root, $"{package.Id}-{Version}.zip"), Path.Combine(seed, $"{package.Id}-{Version}.zip"));
        File.Copy(Path.Combine(probe ? Path.Combine(Root, "probe") : Root, $"{PackageIds.Base}-{Version}.zip"),
            Path.Combine(seed, $"{PackageIds.Base}-{Version}.zip"));
        // One combination per four-bit mask, listing the shared packages, the chosen program and
        // each module whose bit is set; mask 5 gives sofa (1) and sharing (4).
        var combinations = Enumerable.Range(0, 16).Select(mask => new PackageCombination($"features-{mask}",
            _packages.Where(p => p.Kind == PackageKind.Shared).Append(program)
                .Concat(_packages.Where(p => ModuleNames.Any(m => "cartridge." + m.Id == p.Id && (mask & m.Bit) != 0)))
                .Select(p => new PackageReference(p.Id, p.Version)).ToArray())).ToArray();
        var issued = DateTimeOffset.UtcNow.AddHours(-1);
        // A fresh key per install, disposed on return after its public key has been written out.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllBytes(Path.Combine(seed, "catalog.signed.json"), PackageCatalogSigner.Sign(
            new PackageCatalog(1, "stable", 1, issued, issued.AddDays(30), _packages.Append(program).ToArray(), combinations), key));
        // The key file holds the base64 SubjectPublicKeyInfo between blank lines; ActiveAsync
        // reads back the single non-empty line.
        File.WriteAllText(Path.Combine(application, InstalledCartridgeStart.KeysFile),
            "\n" + Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) + "\n");
        // Enabled ids are written into the JSON without escaping, so they must be plain ids.
        File.WriteAllText(Path.Combine(data, "cartridge-modules.json"),
            $$"""{"formatVersion":1,"enabled":[{{string.Join(",", enabled.Select(e => $"\"{e}\""))}}]}""");
        return (application, data, store);
    }

    /// <summary>The libraries in the program folder that the given assemblies reference, followed transitively.</summary>
    private static IEnumerable<string> References(string bin, IEnumerable<string> roots, HashSet<string> own)
    {
        // A sorted set gives the libraries package a stable file order and reports names already
        // found.
        var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>(roots);
        while (pending.TryPop(out var file))
        {
            // Roots are full paths, and Path.Combine returns a rooted second argument unchanged,
            // so the same call opens roots and bare file names.
            using var pe = new PEReader(File.OpenRead(Path.Combine(bin, file)));
            var metadata = pe.GetMetadataReader();
            foreach (var handle in metadata.AssemblyReferences)
            {
                var name = metadata.GetString(metadata.GetAssemblyReference(handle).Name) + ".dll";
                // A reference is followed only if no other package carries it, it exists in the
                // program folder, and it is new; names absent from the folder are skipped.
                if (!own.Contains(name) && File.Exists(Path.Combine(bin, name)) && found.Add(name)) pending.Push(name);
            }
        }
        return found;
    }

    /// <summary>
    /// A program entry point emitted here: identity cartridge.base/0.2.0, and a Run that stores
    /// the verified context in the AppDomain under <see cref="ContextKey"/> and returns 0.
    /// </summary>
    private static byte[] Probe()
    {
        // Identity Kit.PackagedProbe 0.2.0, saved against the core library's assembly.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("Kit.PackagedProbe") { Version = new(0, 2, 0, 0) },
            typeof(object).Assembly);
        // Implements ICartridgeApplicationEntryPoint, the interface the start's entry types
        // implement.
        var type = assembly.DefineDynamicModule("Kit.PackagedProbe").DefineType("Kit.PackagedProbe.Entry",
            TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), [typeof(ICartridgeApplicationEntryPoint)]);
        type.DefineDefaultConstructor(MethodAttributes.Public);
        // Defines a public, final, new-slot virtual method and maps it explicitly onto the
        // interface member of the same name; property getters are implemented through their get_
        // names.
        void Implement(string name, Type result, Type[] parameters, Action<ILGenerator> body)
        {
            var method = type.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final |
                MethodAttributes.HideBySig | MethodAttributes.NewSlot, result, parameters);
            body(method.GetILGenerator());
            type.DefineMethodOverride(method, typeof(ICartridgeApplicationEntryPoint).GetMethod(name)!);
        }
        // ApiVersion returns 1.
        Implement("get_ApiVersion", typeof(int), [], il => { il.Emit(OpCodes.Ldc_I4_1); il.Emit(OpCodes.Ret); });
        Implement("get_PackageId", typeof(string), [], il => { il.Emit(OpCodes.Ldstr, PackageIds.Base); il.Emit(OpCodes.Ret); });
        Implement("get_Version", typeof(string), [], il => { il.Emit(OpCodes.Ldstr, Version); il.Emit(OpCodes.Ret); });
        // The body is AppDomain.CurrentDomain.SetData(ContextKey, context); return 0. The context
        // is argument 1 because argument 0 is the instance.
        Implement("Run", typeof(int), [typeof(ICartridgeApplicationContext), typeof(string[])], il =>
        {
            il.Emit(OpCodes.Call, typeof(AppDomain).GetProperty(nameof(AppDomain.CurrentDomain))!.GetMethod!);
            il.Emit(OpCodes.Ldstr, ContextKey);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, typeof(AppDomain).GetMethod(nameof(AppDomain.SetData), [typeof(string), typeof(object)])!);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
        });
        // The type must be created before the builder can save the assembly to bytes.
        type.CreateType();
        using var stream = new MemoryStream();
        assembly.Save(stream);
        return stream.ToArray();
    }

    public void Dispose()
    {
        // Runs once the class fixture is disposed and removes every zipped package.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}

/// <summary>
/// The installed start (InstalledCartridgeStart → InstalledCartridgeBootstrap) on temporary roots:
/// seed import and activation, the shared libraries, modules and program loaded through verified
/// load contexts, and the program run with its verified context. The binding sets the process-wide
/// installation profile, so these run in the host collection and restore it.
/// </summary>
[Collection(KitHostCollection.Name)]
public sealed class PackagedStartTests(PackagedSeed seed) : IClassFixture<PackagedSeed>, IDisposable
{
    /// <summary>
    /// Captured at construction, so Dispose can put the process-wide installation root back.
    /// </summary>
    private readonly RalnodorInstallationProfile _profile = RalnodorInstallation.Current;
    private readonly List<string> _roots = [];

    private (string Application, string Data, string Store) Install(bool probe, params string[] enabled)
    {
        var installed = seed.Install(probe, enabled);
        // The parent of the app folder is the install root that holds app, data and store.
        _roots.Add(Path.GetDirectoryName(installed.Application)!);
        return installed;
    }

    /// <summary>
    /// Verifies with the key written at install and returns what the store holds as active, or null
    /// when nothing is.
    /// </summary>
    private static Task<PackageActiveSelection?> ActiveAsync(string application, string store)
    {
        var key = File.ReadAllLines(Path.Combine(application, InstalledCartridgeStart.KeysFile)).Single(l => l.Length > 0);
        return new PackageRegistry(store, new PackageCatalogVerifier([Convert.FromBase64String(key)]))
            .ActiveAsync(InstalledCartridgeStart.Compatibility);
    }

    [Fact]
    public async Task Installed_copy_runs_the_verified_program_to_its_windows_guard_and_refuses_a_changed_package()
    {
        // All four modules enabled, so the plan must be features-15.
        var (application, data, store) = Install(false, "sofa", "store", "sharing", "home-assistant");
        // Snapshot of existing load contexts, so only those created by this start are inspected.
        var before = AssemblyLoadContext.All.ToHashSet();
        using (var bootstrap = InstalledCartridgeStart.Create(application, data, store, "stable"))
        {
            // Past CartridgeApplicationBinding.Prepare the program stops at its own platform guard.
            var stop = Assert.Throws<PlatformNotSupportedException>(() =>
                bootstrap.Run(CartridgeModuleProcess.Host, ["--cartridge-preview"], true));
            Assert.Equal("Carl's Cartridge kræver Windows.", stop.Message);
            // Before the program ran, the binding pointed the process-wide installation root at
            // this copy.
            Assert.True(RalnodorInstallation.Same(application, RalnodorInstallation.Current.InstallationRoot));
        }
        var active = await ActiveAsync(application, store);
        // Started but not yet acknowledged, so the state stays restarting.
        Assert.Equal("features-15", active!.Plan.Combination.Id);
        Assert.Equal("restarting", active.ActivationState);
        // The program and each module got a verified load context of their own; the modules take
        // the host's contracts from the program's context.
        var contexts = AssemblyLoadContext.All.Where(c => !before.Contains(c)).ToDictionary(c => c.Name!.Split('/')[0]);
        Assert.Equal(["cartridge.base", "cartridge.home-assistant", "cartridge.sharing", "cartridge.sofa", "cartridge.store"],
            contexts.Keys.Order());
        var program = Assert.Single(contexts["cartridge.base"].Assemblies);
        Assert.Equal("QualeZo.Windows", program.GetName().Name);
        // The program assembly was loaded anew from the store, not resolved to the copy this test
        // project references.
        Assert.NotSame(typeof(QualeZo.Windows.CartridgeWindowsEntryPoint).Assembly, program);
        // Each module's single assembly resolves its QualeZo.Windows reference to the very
        // instance in the base context.
        foreach (var context in contexts.Where(c => c.Key != "cartridge.base").Select(c => c.Value))
            Assert.Same(program, context.LoadFromAssemblyName(Assert.Single(context.Assemblies).GetReferencedAssemblies()
                .Single(n => n.Name == "QualeZo.Windows")));

        // A changed byte in an installed module is refused at the next start, before anything runs.
        var module = active.Installed.Single(p => p.Manifest.Id == "cartridge.store");
        var file = Path.Combine(module.ContentRoot, "code", "LorroVel.Store.dll");
        var bytes = File.ReadAllBytes(file);
        // Flips the lowest bit of the file's last byte; the length stays the same, so only the
        // hash differs.
        bytes[^1] ^= 1;
        File.WriteAllBytes(file, bytes);
        // A second start on the same roots checks the installed files again.
        using var again = InstalledCartridgeStart.Create(application, data, store, "stable");
        Assert.Equal("package_file_hash", Assert.Throws<PackageException>(() =>
            again.Run(CartridgeModuleProcess.Host, ["--cartridge-preview"], true)).Message);
    }

    [Fact]
    public async Task Context_reports_module_readiness_and_the_lifecycle_publishes_a_module_change()
    {
        // Probe program with only sofa enabled, which is features-1.
        var (application, data, store) = Install(true, "sofa");
        using var bootstrap = InstalledCartridgeStart.Create(application, data, store, "stable");
        Assert.Equal(0, bootstrap.Run(CartridgeModuleProcess.Host, [], false));
        // The object the probe's Run stored, which is the context the start handed it.
        var context = Assert.IsAssignableFrom<ICartridgeApplicationContext>(AppDomain.CurrentDomain.GetData(PackagedSeed.ContextKey));
        Assert.Equal([new CartridgeModuleIdentity("cartridge.sofa", PackagedSeed.Version)], context.Modules);

        var services = new ServiceCollection();
        context.RegisterModules(services);
        await using var provider = services.BuildServiceProvider();
        // Sofa waits for its controller loop outside preview: Unavailable, and the start is
        // acknowledged with that readiness.
        Assert.Equal([new CartridgeLoadedModuleStatus("cartridge.sofa", PackagedSeed.Version, CartridgeModuleReadiness.Unavailable)],
            await context.ModuleReadinessAsync(provider));
        // Acknowledging the start stores each module's readiness and moves the activation to
        // ready.
        await context.ReportStartedAsync(provider);
        var started = await ActiveAsync(application, store);
        Assert.Equal("ready", started!.ActivationState);
        Assert.Contains(new PackageRuntimeReadiness("cartridge.sofa", PackagedSeed.Version, "unavailable"), started.Readiness);

        // Choosing all four modules: prepared from the seed, then stopped, published and restarted.
        var packages = context.Packages!;
        // Mask 15 asks for all four modules; the returned id then drives stop, publish and restart
        // in that order.
        var id = await packages.PrepareSelectionAsync(15, [], CancellationToken.None);
        Assert.NotNull(id);
        packages.BeginStop(id);
        await packages.PublishStoppedAsync(id, [], new string('a', 64), CancellationToken.None);
        packages.BeginRestart(id);
        var changed = await ActiveAsync(application, store);
        // Revision 2, one above the activation that the first start made.
        Assert.Equal(("features-15", 2L, "restarting"), (changed!.Plan.Combination.Id, changed.Registry.Revision, changed.ActivationState));
    }

    public void Dispose()
    {
        // Clears the probe context, restores the installation root captured at construction, and
        // deletes the roots this test installed.
        AppDomain.CurrentDomain.SetData(PackagedSeed.ContextKey, null);
        RalnodorInstallation.Initialize(_profile.InstallationRoot, true);
        foreach (var root in _roots.Where(Directory.Exists)) Directory.Delete(root, true);
    }
}
