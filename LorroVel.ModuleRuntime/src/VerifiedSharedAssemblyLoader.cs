/*
 * Verifies the managed assemblies of installed shared packages and loads them into the default
 * load context. Load first indexes flat native libraries by normalized stem. It then checks each
 * .dll's size and SHA-256 against its manifest entry and records its metadata identity and
 * references, skipping names the runtime framework already supplies. Every recorded reference must
 * match a framework or shared assembly. Assemblies already in the default context are verified
 * before the two resolving handlers are attached; the handlers use the maps built here and are
 * removed only if loading throws.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using LorroVel.Packaging;
namespace LorroVel.ModuleRuntime;
public static class VerifiedSharedAssemblyLoader {
  public static IReadOnlyList<string> FrameworkAssemblyNames()
    => Array.AsReadOnly(RuntimeFrameworkInventory.Read().Keys.Order(StringComparer.Ordinal).ToArray());
  public static IReadOnlyList<Assembly> Load(PackageActiveSelection selection) {
    var frameworks=RuntimeFrameworkInventory.Read();
    Dictionary<string,(string Path, AssemblyName Name)> paths=new(StringComparer.OrdinalIgnoreCase);
    List<AssemblyName> references=[];
    Dictionary<string,(string Path,PackageFile File)> native=new(StringComparer.OrdinalIgnoreCase);
    foreach(var package in selection.Installed.Where(p=>p.Manifest.Kind==PackageKind.Shared))
      foreach(var file in package.Manifest.Files.Where(f=>f.Path.StartsWith("native/",StringComparison.Ordinal) && !f.Path[7..].Contains('/'))){
        string fileName=Path.GetFileName(file.Path), name;
        if(fileName.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)) name=fileName[..^4];
        else if(fileName.EndsWith(".so",StringComparison.Ordinal)) name=fileName[..^3];
        else if(fileName.EndsWith(".dylib",StringComparison.Ordinal)) name=fileName[..^6];
        else continue;
        // Stems are normalized so that "libfoo.so", "libfoo.dylib" and "foo.dll" all map to "foo",
        // which is the same rule Unmanaged applies to requested names.
        if(name.StartsWith("lib",StringComparison.Ordinal)) name=name[3..];
        // A stem claimed twice, even by different packages, makes the whole inventory invalid.
        if(!native.TryAdd(name,(Path.Combine(package.ContentRoot,file.Path.Replace('/',Path.DirectorySeparatorChar)),file))) throw new PackageException("module_shared_inventory_invalid");
      }
    foreach(var package in selection.Installed.Where(p=>p.Manifest.Kind==PackageKind.Shared))
      foreach(var file in package.Manifest.Files.Where(f=>f.Path.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))) {
        string path=Path.Combine(package.ContentRoot,file.Path.Replace('/',Path.DirectorySeparatorChar));
        // The bound is 64 MiB (64 × 1024 × 1024), which also keeps the int cast below in range.
        if(file.Bytes<=0 || file.Bytes>67_108_864) throw new PackageException("module_shared_inventory_invalid");
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(stream.Length!=file.Bytes) throw new PackageException("module_shared_identity_changed");
        var bytes=new byte[(int)file.Bytes]; stream.ReadExactly(bytes);
        if(Convert.ToHexStringLower(SHA256.HashData(bytes))!=file.Sha256) throw new PackageException("module_shared_identity_changed");
        using var pe=new PEReader(new MemoryStream(bytes,false));
        // Native PE files without metadata are skipped here, after their hash has already been
        // checked.
        if(!pe.HasMetadata) continue;
        MetadataReader md=pe.GetMetadataReader(); if(!md.IsAssembly) throw new PackageException("module_shared_inventory_invalid");
        AssemblyName identity=AssemblyName.GetAssemblyName(path);
        // Framework names are not indexed, so their references are never collected and Resolve
        // ignores them.
        if(frameworks.ContainsKey(identity.Name!)) continue;
        // A duplicate simple name or more than 256 shared assemblies is rejected.
        if(!paths.TryAdd(identity.Name!,(path,identity)) || paths.Count>256) throw new PackageException("module_shared_inventory_invalid");
        // The flag decides whether the blob is a full public key or a token, so GetPublicKeyToken
        // compares like with like later.
        foreach(var handle in md.AssemblyReferences){var r=md.GetAssemblyReference(handle);var reference=new AssemblyName{Name=md.GetString(r.Name),Version=r.Version,CultureName=r.Culture.IsNil?null:md.GetString(r.Culture)};var key=r.PublicKeyOrToken.IsNil?[]:md.GetBlobBytes(r.PublicKeyOrToken);if((r.Flags&AssemblyFlags.PublicKey)!=0)reference.SetPublicKey(key);else reference.SetPublicKeyToken(key);references.Add(reference);}
      }
    foreach(var r in references){
      bool framework=frameworks.TryGetValue(r.Name!,out var known);
      if(!framework&&paths.TryGetValue(r.Name!,out var local)) known=local.Name;
      // A framework may be newer than the referenced version (8.0.1 satisfies 8.0.0), but a shared
      // assembly must match exactly (1.2.0 fails a 1.2.1 reference). A missing token counts as
      // empty.
      if(known is null||known.Name!=r.Name||
         (framework? known.Version < r.Version : known.Version!=r.Version)||!(known.GetPublicKeyToken()??[]).AsSpan().SequenceEqual(r.GetPublicKeyToken()??[]))throw new PackageException("module_shared_dependency_not_declared");
    }
    // Any copy already in the default context must pass verification before the handlers are
    // hooked.
    Assembly[] loaded=AssemblyLoadContext.Default.Assemblies.Where(a=>paths.ContainsKey(a.GetName().Name!)).ToArray();
    VerifiedModuleLoadContext.VerifySharedAssemblies(selection.Installed,loaded);
    AssemblyLoadContext.Default.Resolving+=Resolve; AssemblyLoadContext.Default.ResolvingUnmanagedDll+=Unmanaged;
    try {
      // An assembly already loaded under the same simple name is reused instead of being loaded
      // again.
      var result=paths.Values.Select(p=>AssemblyLoadContext.Default.Assemblies.SingleOrDefault(a=>a.GetName().Name==p.Name!.Name)??AssemblyLoadContext.Default.LoadFromAssemblyPath(p.Path)).ToArray();
      VerifiedModuleLoadContext.VerifySharedAssemblies(selection.Installed,result); return Array.AsReadOnly(result);
    } catch { AssemblyLoadContext.Default.Resolving-=Resolve; AssemblyLoadContext.Default.ResolvingUnmanagedDll-=Unmanaged; throw; }
    Assembly? Resolve(AssemblyLoadContext context, AssemblyName requested){
      // Returning null lets other resolvers handle names outside the shared set, while a known
      // name with a different full identity throws.
      if(!paths.TryGetValue(requested.Name!,out var value)) return null;
      if(value.Name!.FullName!=requested.FullName) throw new PackageException("module_shared_identity_changed");
      return context.LoadFromAssemblyPath(value.Path);
    }
    IntPtr Unmanaged(Assembly assembly,string name){
      // Only native requests from shared assemblies are served. Returning 0 defers to default
      // probing.
      if(!paths.ContainsKey(assembly.GetName().Name!)) return 0;
      string lookup=name; if(lookup.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)) lookup=lookup[..^4]; else if(lookup.EndsWith(".so",StringComparison.Ordinal)) lookup=lookup[..^3]; else if(lookup.EndsWith(".dylib",StringComparison.Ordinal)) lookup=lookup[..^6]; if(lookup.StartsWith("lib",StringComparison.Ordinal)) lookup=lookup[3..];
      // The file is rehashed on every request, so a library changed after the inventory was built
      // fails with identity_changed.
      if(!native.TryGetValue(lookup,out var value)) return 0; using var stream=new FileStream(value.Path,FileMode.Open,FileAccess.Read,FileShare.Read); if(stream.Length!=value.File.Bytes||Convert.ToHexStringLower(SHA256.HashData(stream))!=value.File.Sha256) throw new PackageException("module_shared_identity_changed"); return NativeLibrary.Load(NativePackagePath.ForLoader(value.Path));
    }
  }
}
