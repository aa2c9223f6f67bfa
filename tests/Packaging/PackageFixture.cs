/*
 * Builds a throw-away packaging setup for tests. It creates a P-256 key, a temporary root with a
 * store path and a seed folder, and four zipped packages written into the seed. It also builds a
 * catalog of two combinations, signs it with the key and saves it as catalog.signed.json in the
 * seed. The constructor writes every archive through Archive, which records each file's hash and
 * the finished zip's hash in the manifest, and only then builds and signs the catalog. Plan
 * verifies the signed bytes on the install path and selects a combination. Dispose releases the
 * key and deletes the whole root.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LorroVel.Packaging;

namespace Kit.Tests.Packaging;

/// <summary>
/// A throw-away signing key, store root and installer seed: four packages (base, contracts,
/// runtime, store module), each a real zip in the seed folder, and a catalog offering
/// "features-0" (the basis) and "features-2" (basis plus store), signed with the key.
/// </summary>
internal sealed class PackageFixture : IDisposable
{
    /// <summary>
    /// Host compatibility that every manifest and plan here uses; tests derive incompatible hosts
    /// from it by changing one field with a with expression.
    /// </summary>
    public static readonly PackageCompatibility Compatibility = new("win-x64", 1, 1, 3);
    /// <summary>
    /// One hour in the past, so a catalog valid thirty days from here is current when verified for
    /// download; refusal tests build times at or before its window from this value.
    /// </summary>
    public static readonly DateTimeOffset Issued = DateTimeOffset.UtcNow.AddHours(-1);

    /// <summary>
    /// The sequence goes into the catalog, so a test can build a catalog whose sequence is below
    /// one a verifier says it already saw.
    /// </summary>
    public PackageFixture(long sequence = 1)
    {
        // A new GUID per fixture keeps each fixture's folders apart; Store is only a path and is
        // not created here.
        Root = Path.Combine(Path.GetTempPath(), "kit-packaging-" + Guid.NewGuid().ToString("N"));
        Store = Path.Combine(Root, "store");
        Seed = Path.Combine(Root, "PackageSeed");
        Directory.CreateDirectory(Seed);
        // Trusts exactly one key: the fixture key's public key in SubjectPublicKeyInfo form.
        Verifier = new PackageCatalogVerifier([Key.ExportSubjectPublicKeyInfo()]);
        // Each file's content is the text "<id>:<path>", so a test can tell which package and path
        // a file came from.
        Manifests =
        [
            Package("cartridge.base", PackageKind.Base, "code/LorroVel.dll", "app/readme.txt"),
            Package("cartridge.contracts", PackageKind.Shared, "code/LorroVel.ModuleContracts.dll"),
            Package("cartridge.runtime", PackageKind.Shared, "code/LorroVel.ModuleRuntime.dll"),
            Package("cartridge.store", PackageKind.Module, "code/LorroVel.Store.dll"),
        ];
        Catalog = new PackageCatalog(1, "stable", sequence, Issued, Issued.AddDays(30), Manifests,
        [
            Combination("features-0", "cartridge.base", "cartridge.contracts", "cartridge.runtime"),
            Combination("features-2", "cartridge.base", "cartridge.contracts", "cartridge.runtime", "cartridge.store"),
        ]);
        // Signing comes after every archive is written, because the manifests carry the archive
        // sizes and hashes.
        Signed = PackageCatalogSigner.Sign(Catalog, Key);
        File.WriteAllBytes(Path.Combine(Seed, "catalog.signed.json"), Signed);
    }

    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string Root { get; }
    public string Store { get; }
    public string Seed { get; }
    public PackageCatalogVerifier Verifier { get; }
    public PackageManifest[] Manifests { get; }
    public PackageCatalog Catalog { get; }
    public byte[] Signed { get; }

    /// <summary>
    /// Re-verifies the signed bytes on each call, so the plan holds the verified catalog rather
    /// than the unsigned Catalog object.
    /// </summary>
    public PackagePlan Plan(string combination) =>
        PackagePlan.Select(Verifier.VerifyInstalled(Signed), combination, Compatibility);

    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// A quiescence witness that matches the fixture's data schema; each call takes a new
    /// timestamp.
    /// </summary>
    public static PackageQuiescence Quiet() =>
        new(true, Compatibility.DataSchema, new string('a', 64), DateTimeOffset.UtcNow, []);

    private PackageManifest Package(string id, PackageKind kind, params string[] paths) =>
        Archive(Seed, id, "1.0.0", kind, Compatibility,
            paths.Select(path => (path, Encoding.UTF8.GetBytes($"{id}:{path}"))).ToArray(), [], []);

    /// <summary>Writes &lt;seed&gt;/&lt;id&gt;-&lt;version&gt;.zip with the files and returns its manifest.</summary>
    public static PackageManifest Archive(string seed, string id, string version, PackageKind kind,
        PackageCompatibility compatibility, IReadOnlyList<(string Path, byte[] Content)> content,
        PackageReference[] dependencies, PackageEntryPoint[] entryPoints)
    {
        var files = new List<PackageFile>();
        var archive = Path.Combine(seed, $"{id}-{version}.zip");
        // The zip is closed at the end of this using statement, before it is read back, so the
        // archive size and hash cover the finished file.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (var (path, bytes) in content)
            {
                // Each entry stream is disposed before the next entry is created.
                using (var entry = zip.CreateEntry(path, CompressionLevel.Fastest).Open()) entry.Write(bytes);
                files.Add(new PackageFile(path, bytes.Length, Sha(bytes)));
            }
        var zipped = File.ReadAllBytes(archive);
        // Both data schema fields take the host's schema, so any plan built with Compatibility
        // accepts these packages.
        return new PackageManifest(id, version, kind, compatibility.Platform, compatibility.CoreContract,
            compatibility.PipeContract, 1, compatibility.DataSchema, compatibility.DataSchema, new string('0', 40),
            $"https://packages.example/{id}-{version}.zip", zipped.Length, Sha(zipped), dependencies, files, entryPoints);
    }

    /// <summary>
    /// Every reference pins version 1.0.0, the version each Package call writes.
    /// </summary>
    private static PackageCombination Combination(string id, params string[] packages) =>
        new(id, packages.Select(p => new PackageReference(p, "1.0.0")).ToArray());

    public void Dispose()
    {
        Key.Dispose();
        // One delete removes seed, archives and store together; a root that is already gone is
        // skipped.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
