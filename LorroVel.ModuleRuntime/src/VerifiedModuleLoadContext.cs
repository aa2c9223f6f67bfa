/*
 * Loads one package's .NET assemblies and native libraries into its own load context, and accepts
 * only files whose size and SHA-256 match the package manifest. The constructor builds inventories
 * from the package's files and from the native files of its transitive shared-library
 * dependencies. It reads each .dll to decide whether it is managed or native. Load checks each
 * requested identity against the shared, framework, package and program inventories, in that
 * order, and rereads and rehashes package bytes when it loads them. VerifySharedAssemblies ties
 * already-loaded shared assemblies to shared-package manifests, and PreflightReferences can check
 * every reference before LoadEntry loads anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using LorroVel.Packaging;

namespace LorroVel.ModuleRuntime;

/// <summary>
/// Each instance serves one installed package. A module's context may be given the program's
/// context as a fallback for names the module does not carry itself.
/// </summary>
internal sealed class VerifiedModuleLoadContext : AssemblyLoadContext
{
    /// <summary>
    /// Runtime framework assemblies by simple name, read once per process. RequireIdentity lets a
    /// framework reference ask for an equal or lower version than the one listed here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AssemblyName> Framework =
        RuntimeFramework();
    /// <summary>
    /// Names here have no extension and are compared case-insensitively. A package may not ship a
    /// native file with one of these names, and only these may be loaded from System32 when no
    /// package file matches.
    /// </summary>
    private static readonly HashSet<string> WindowsSystemLibraries = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "user32","kernel32","advapi32","ole32","oleaut32","shell32","shlwapi","comctl32",
        "dwmapi","gdi32","imm32","winmm","uxtheme","setupapi","cfgmgr32","hid","xinput1_4",
        "wintrust","crypt32","version","ntdll",
    };
    /// <summary>
    /// Per-file cap of 64 MiB, applied by ReadBounded and VerifyOpenFile to managed and native
    /// files alike.
    /// </summary>
    private const int MaximumAssemblyBytes = 64 * 1024 * 1024;
    private readonly IReadOnlyDictionary<string, Assembly> _shared;
    private readonly VerifiedModuleLoadContext? _program;
    /// <summary>
    /// Package assemblies by simple name, case-insensitive. A module context also consults the
    /// program context's entries here.
    /// </summary>
    private readonly Dictionary<string, ManagedFile> _managed =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The same assemblies keyed by exact manifest path, so LoadEntry finds an entry by the path
    /// the manifest gives.
    /// </summary>
    private readonly Dictionary<string, ManagedFile> _byPath = new(StringComparer.Ordinal);
    /// <summary>
    /// Native files by the name NativeName produces, so foo.dll, libfoo.so.1 and libfoo.dylib all
    /// land under foo and collide with each other.
    /// </summary>
    private readonly Dictionary<string, ContentFile> _native =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Construction reads and hashes every .dll in the package. It throws a PackageException at the
    /// first file that is missing, resized, changed, malformed or over an inventory limit, so a
    /// constructed context holds only verified entries.
    /// </summary>
    public VerifiedModuleLoadContext(
        InstalledPackage package,
        IReadOnlyList<InstalledPackage> installed,
        IReadOnlyDictionary<string, Assembly> shared,
        VerifiedModuleLoadContext? program = null
    )
        : base($"{package.Manifest.Id}/{package.Manifest.Version}/{package.Manifest.ArchiveSha256[..12]}")
    {
        _shared = shared;
        // A module built against the program resolves the program's own assemblies in the
        // program's context, so both use the same types.
        _program = program;
        Package = package;
        long managedBytes = 0;
        foreach (PackageFile file in package.Manifest.Files)
        {
            ContentFile content = new(package, file);
            if (file.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                // A .dll name alone does not settle the file's kind. The bytes are read and
                // hash-checked first, and Describe then returns null for a PE image without
                // metadata, which is treated as a native library.
                byte[] bytes = ReadVerified(content);
                ManagedFile? managed = Describe(content, bytes);
                if (managed is null)
                {
                    AddNative(content);
                    continue;
                }
                // checked turns overflow into an OverflowException, and the total across the
                // package's assemblies is also capped at 256 MiB.
                managedBytes = checked(managedBytes + bytes.Length);
                string name = managed.Identity.Name!;
                // A package assembly may not share a name with a shared, framework or program
                // assembly, because Load would resolve that name there first and the package copy
                // would never load.
                if (_shared.ContainsKey(name) || Framework.ContainsKey(name)
                    || _program?._managed.ContainsKey(name) == true)
                    throw new PackageException("module_shared_shadow");
                // TryAdd fails for a second assembly with the same simple name, even in another
                // folder or differing only in case.
                if (_managed.Count >= 128 || managedBytes > 256L * 1024 * 1024
                    || !_managed.TryAdd(name, managed))
                    throw new PackageException("module_assembly_inventory_invalid");
                // Add throws if two manifest entries share the same path.
                _byPath.Add(file.Path, managed);
            }
            else if (IsNative(file.Path))
            {
                // Non-.dll files count only with a .so, versioned .so or .dylib name. Any other
                // file is left out of both inventories.
                AddNative(content);
            }
        }
        // Only files directly inside a dependency's native/ folder are taken, so
        // native/x64/libfoo.so is skipped by the slash test. A managed .dll there is verified but
        // not added.
        foreach (InstalledPackage dependency in SharedDependencies(package, installed))
        {
            foreach (PackageFile file in dependency.Manifest.Files.Where(f =>
                         f.Path.StartsWith("native/", StringComparison.Ordinal)
                         && !f.Path["native/".Length..].Contains('/')))
            {
                ContentFile content = new(dependency, file);
                if (file.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    if (Describe(content, ReadVerified(content)) is null)
                        AddNative(content);
                }
                else if (IsNative(file.Path))
                {
                    AddNative(content);
                }
            }
        }
    }

    public InstalledPackage Package { get; }

    /// <summary>
    /// For each assembly, every shared-package file with the same file name must carry the hash of
    /// the assembly's on-disk file. That file's MVID must equal the loaded module's, which ties the
    /// loaded code to those bytes, and the matching package files are then rehashed at their own
    /// paths. An assembly with no Location fails.
    /// </summary>
    public static void VerifySharedAssemblies(
        IReadOnlyList<InstalledPackage> installed,
        IEnumerable<Assembly> assemblies
    )
    {
        foreach (Assembly assembly in assemblies)
        {
            string name = $"{assembly.GetName().Name}.dll";
            ContentFile[] matches = installed
                .Where(p => p.Manifest.Kind == PackageKind.Shared)
                .SelectMany(p => p.Manifest.Files
                    .Where(f => Path.GetFileName(f.Path).Equals(name, StringComparison.OrdinalIgnoreCase))
                    .Select(f => new ContentFile(p, f))).ToArray();
            if (matches.Length == 0 || string.IsNullOrEmpty(assembly.Location))
                throw new PackageException("module_shared_receipt_missing");
            // The on-disk length is passed as the expected size, so only the 64 MiB cap or a
            // change during reading can fail here; the hash comparison does the real check.
            byte[] bytes = ReadBounded(assembly.Location, new FileInfo(assembly.Location).Length);
            string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            if (matches.Any(c => c.File.Sha256 != hash)
                || Mvid(bytes) != assembly.ManifestModule.ModuleVersionId)
                throw new PackageException("module_shared_receipt_changed");
            foreach (ContentFile match in matches) ReadVerified(match);
        }
    }

    /// <summary>
    /// Runs every reference of every package assembly through RequireReference. An unresolvable or
    /// mismatched reference is then reported before any package code loads, not at first use.
    /// </summary>
    public void PreflightReferences()
    {
        foreach (ManagedFile file in _managed.Values)
            foreach (AssemblyName reference in file.References) RequireReference(reference);
    }

    /// <summary>
    /// path is compared ordinally with manifest paths. LoadFromAssemblyName on this context reaches
    /// Load below for names not yet loaded here.
    /// </summary>
    public Assembly LoadEntry(string path)
    {
        if (!_byPath.TryGetValue(path, out ManagedFile? file))
            throw new PackageException("module_entry_assembly_invalid");
        return LoadFromAssemblyName(file.Identity);
    }

    protected override Assembly Load(AssemblyName assemblyName)
    {
        string name = assemblyName.Name
            ?? throw new PackageException("module_dependency_invalid");
        // RequireReference throws for any name missing from the shared, framework, package and
        // program inventories. That is why the _program! dereference below is reached only when
        // the program holds the name.
        RequireReference(assemblyName);
        if (_shared.TryGetValue(name, out Assembly? shared)) return shared;
        if (Framework.ContainsKey(name))
            return Default.LoadFromAssemblyName(assemblyName);
        if (!_managed.ContainsKey(name)) return _program!.LoadFromAssemblyName(assemblyName);
        using MemoryStream bytes = new(ReadVerified(_managed[name].Content), false);
        // The stream holds bytes that were just reread and rehashed, not the constructor's copy,
        // so a file changed since construction fails with module_file_changed.
        return LoadFromStream(bytes);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        // Names carrying a path or drive are refused, so a request can name only an inventoried
        // file or a listed system library.
        if (unmanagedDllName.IndexOfAny(['/', '\\', ':']) >= 0)
            throw new PackageException("module_native_name_invalid");
        // The key follows NativeName, so a request for libfoo.so.2 or for foo finds a file
        // inventoried as foo.
        if (_native.TryGetValue(NativeName(unmanagedDllName), out ContentFile? content))
        {
            string filePath = ContentPath(content);
            // The file stays open with FileShare.Read while it is hashed and loaded, which keeps
            // other handles from opening it for writing between the check and the load.
            using (FileStream input = new(
                       filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                VerifyOpenFile(input, content.File);
                CheckPath(filePath);
                return LoadUnmanagedDllFromPath(NativePackagePath.ForLoader(filePath));
            }
        }
        // Only a trailing .dll is stripped here, so kernel32.dll and KERNEL32 both match the
        // system list.
        string requested = unmanagedDllName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? unmanagedDllName[..^4]
            : unmanagedDllName;
        if (OperatingSystem.IsWindows() && WindowsSystemLibraries.Contains(requested))
            return NativeLibrary.Load(requested + ".dll", typeof(VerifiedModuleLoadContext).Assembly,
                DllImportSearchPath.System32);
        throw new PackageException("module_native_not_declared");
    }

    /// <summary>
    /// The first inventory that holds the name decides which identity is compared.
    /// </summary>
    private void RequireReference(AssemblyName requested)
    {
        string name = requested.Name
            ?? throw new PackageException("module_dependency_invalid");
        if (_shared.TryGetValue(name, out Assembly? shared))
        {
            RequireIdentity(shared.GetName(), requested, false);
            return;
        }
        if (Framework.TryGetValue(name, out AssemblyName? framework))
        {
            RequireIdentity(framework, requested, true);
            return;
        }
        if (_managed.TryGetValue(name, out ManagedFile? sibling))
        {
            RequireIdentity(sibling.Identity, requested, false);
            return;
        }
        if (_program is not null && _program._managed.TryGetValue(name, out ManagedFile? program))
        {
            RequireIdentity(program.Identity, requested, false);
            return;
        }
        throw new PackageException("module_dependency_not_declared");
    }

    private static void RequireIdentity(
        AssemblyName actual,
        AssemblyName requested,
        bool framework
    )
    {
        if (!string.Equals(actual.Name, requested.Name, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                actual.CultureName ?? "", requested.CultureName ?? "",
                StringComparison.OrdinalIgnoreCase)
            || !(actual.GetPublicKeyToken() ?? []).AsSpan()
                .SequenceEqual(requested.GetPublicKeyToken() ?? [])
            || (framework ? requested.Version > actual.Version : requested.Version != actual.Version))
            throw new PackageException("module_dependency_identity_changed");
    }

    /// <summary>
    /// Names are normalized before both checks. libcrypt32.so is therefore rejected as a shadow of
    /// crypt32, and a dependency's native foo clashes with the package's own foo.
    /// </summary>
    private void AddNative(ContentFile content)
    {
        string name = NativeName(Path.GetFileName(content.File.Path));
        if (WindowsSystemLibraries.Contains(name))
            throw new PackageException("module_system_native_shadow");
        if (_native.Count >= 128 || !_native.TryAdd(name, content))
            throw new PackageException("module_native_inventory_invalid");
    }

    /// <summary>
    /// foo.dll becomes foo, and libfoo.dylib becomes foo. libfoo.so.1.2 is cut at the first .so to
    /// libfoo and then to foo. The .dll test ignores case, while .dylib, .so and the lib prefix are
    /// case-sensitive.
    /// </summary>
    private static string NativeName(string name)
    {
        if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        else if (name.EndsWith(".dylib", StringComparison.Ordinal)) name = name[..^6];
        else
        {
            int index = name.IndexOf(".so", StringComparison.Ordinal);
            if (index >= 0) name = name[..index];
        }
        return name.StartsWith("lib", StringComparison.Ordinal) ? name[3..] : name;
    }

    /// <summary>
    /// Returns true for names ending in .so or .dylib. It also accepts a suffix after the last .so.
    /// made only of digits and dots: libz.so.1.2 passes, but libz.so.debug and libz.so. do not.
    /// </summary>
    private static bool IsNative(string path)
    {
        string name = Path.GetFileName(path);
        if (name.EndsWith(".dylib", StringComparison.Ordinal)
            || name.EndsWith(".so", StringComparison.Ordinal)) return true;
        int index = name.LastIndexOf(".so.", StringComparison.Ordinal);
        return index >= 0 && name[(index + 4)..].Length > 0
               && name[(index + 4)..].All(c => char.IsAsciiDigit(c) || c == '.');
    }

    /// <summary>
    /// Depth-first walk over the dependency graph. seen is keyed by id alone, so only the first
    /// version popped for an id is followed, and cycles end. Single throws when an id/version pair
    /// has no installed match or more than one. Results are produced lazily as the caller iterates.
    /// </summary>
    private static IEnumerable<InstalledPackage> SharedDependencies(
        InstalledPackage package,
        IReadOnlyList<InstalledPackage> installed
    )
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        Stack<PackageReference> pending = new(package.Manifest.Dependencies);
        while (pending.TryPop(out PackageReference reference))
        {
            if (!seen.Add(reference.Id)) continue;
            InstalledPackage dependency = installed.Single(p => p.Manifest.Id == reference.Id
                && p.Manifest.Version == reference.Version);
            foreach (PackageReference next in dependency.Manifest.Dependencies) pending.Push(next);
            // Dependencies are followed through every package kind, but only shared libraries
            // contribute native files.
            if (dependency.Manifest.Kind == PackageKind.Shared) yield return dependency;
        }
    }

    /// <summary>
    /// Returns null only for a PE image without CLI metadata. An image with metadata but no
    /// assembly manifest is rejected, and a BadImageFormatException from reading the image becomes
    /// module_binary_invalid.
    /// </summary>
    private static ManagedFile? Describe(ContentFile content, byte[] bytes)
    {
        try
        {
            using PEReader pe = new(new MemoryStream(bytes, false));
            if (!pe.HasMetadata) return null;
            MetadataReader metadata = pe.GetMetadataReader();
            if (!metadata.IsAssembly)
                throw new PackageException("module_assembly_inventory_invalid");
            AssemblyDefinition definition = metadata.GetAssemblyDefinition();
            AssemblyName identity = Identity(metadata, definition.Name, definition.Version,
                definition.Culture, definition.PublicKey, true);
            AssemblyName[] references = metadata.AssemblyReferences.Select(handle =>
            {
                AssemblyReference reference = metadata.GetAssemblyReference(handle);
                // The reference blob is a full public key when the PublicKey flag is set and a
                // token otherwise. Identity stores it to match, so GetPublicKeyToken yields
                // comparable tokens either way.
                bool hasKey = (reference.Flags & AssemblyFlags.PublicKey) != 0;
                return Identity(metadata, reference.Name, reference.Version,
                    reference.Culture, reference.PublicKeyOrToken, hasKey);
            }).ToArray();
            return new ManagedFile(content, identity, Array.AsReadOnly(references));
        }
        catch (BadImageFormatException)
        {
            throw new PackageException("module_binary_invalid");
        }
    }

    private static AssemblyName Identity(
        MetadataReader metadata,
        StringHandle name,
        Version? version,
        StringHandle culture,
        BlobHandle key,
        bool publicKey
    )
    {
        AssemblyName result = new()
        {
            Name = metadata.GetString(name),
            Version = version,
            CultureName = metadata.GetString(culture),
        };
        byte[] bytes = metadata.GetBlobBytes(key);
        if (publicKey) result.SetPublicKey(bytes);
        else result.SetPublicKeyToken(bytes);
        return result;
    }

    private static Guid Mvid(byte[] bytes)
    {
        using PEReader pe = new(new MemoryStream(bytes, false));
        MetadataReader metadata = pe.GetMetadataReader();
        return metadata.GetGuid(metadata.GetModuleDefinition().Mvid);
    }

    /// <summary>
    /// The manifest supplies both the exact byte count and the SHA-256, compared as lowercase hex;
    /// a mismatch in either throws.
    /// </summary>
    private static byte[] ReadVerified(ContentFile content)
    {
        byte[] bytes = ReadBounded(ContentPath(content), content.File.Bytes);
        return Convert.ToHexStringLower(SHA256.HashData(bytes)) == content.File.Sha256
            ? bytes : throw new PackageException("module_file_changed");
    }

    /// <summary>
    /// The size must be between 1 byte and 64 MiB and equal the open file's length. ReadExactly
    /// throws if the file shrank, and a further readable byte after it means the file grew while
    /// being read.
    /// </summary>
    private static byte[] ReadBounded(string path, long expected)
    {
        CheckPath(path);
        using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if(expected<=0||expected>MaximumAssemblyBytes||input.Length!=expected)throw new PackageException("module_binary_size");
        byte[] bytes=new byte[(int)expected];input.ReadExactly(bytes);
        return input.ReadByte() == -1 ? bytes : throw new PackageException("module_file_changed");
    }

    /// <summary>
    /// Hashes from the stream's current position, which is the start of the freshly opened stream
    /// LoadUnmanagedDll passes in.
    /// </summary>
    private static void VerifyOpenFile(FileStream input, PackageFile file)
    {
        if (input.Length != file.Bytes || input.Length > MaximumAssemblyBytes
            || Convert.ToHexStringLower(SHA256.HashData(input)) != file.Sha256)
            throw new PackageException("module_file_changed");
    }

    /// <summary>
    /// With root /pkgs/a/content, native/libz.so resolves inside the root, while ../b/x.dll
    /// resolves outside and throws. Appending the separator stops a sibling such as
    /// /pkgs/a/content2 from passing the prefix test.
    /// </summary>
    private static string ContentPath(ContentFile content)
    {
        string root = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(content.Package.ContentRoot));
        string candidate = Path.GetFullPath(Path.Combine(
            root, content.File.Path.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new PackageException("module_path_escape");
        CheckPath(candidate);
        return candidate;
    }

    /// <summary>
    /// Checks the path and every ancestor up to the root for reparse points such as symbolic links
    /// or junctions. File.GetAttributes also throws if any part does not exist.
    /// </summary>
    private static void CheckPath(string path)
    {
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new PackageException("module_path_reparse");
    }

    private static IReadOnlyDictionary<string, AssemblyName> RuntimeFramework()
    {
        return RuntimeFrameworkInventory.Read();
    }

    /// <summary>
    /// Pairs a manifest entry with the package that owns it, so a dependency's file resolves
    /// against that dependency's content root.
    /// </summary>
    private sealed record ContentFile(InstalledPackage Package, PackageFile File);

    /// <summary>
    /// References are read from metadata once and used by PreflightReferences, and Load checks each
    /// name again when it is resolved.
    /// </summary>
    private sealed record ManagedFile(
        ContentFile Content,
        AssemblyName Identity,
        IReadOnlyList<AssemblyName> References
    );
}
