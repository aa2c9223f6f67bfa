/*
 * Turns a combination id into a checked set of packages from a verified catalog. Each package the
 * combination lists is looked up by id and version, then its manifest must match the given
 * platform, core and pipe contracts and accept the current data schema. The plan keeps the
 * catalog, the combination and the packages, and reports whether any package is a protected
 * helper.
 */
using System.Text.Json.Serialization;

namespace LorroVel.Packaging;

public sealed class PackagePlan
{
    internal PackagePlan(VerifiedCatalog catalog,
        PackageCombination combination,
        IReadOnlyList<VerifiedPackage> packages)
    {
        Catalog = catalog;
        Combination = combination;
        Packages = packages;
    }

    public VerifiedCatalog Catalog { get; }
    public PackageCombination Combination { get; }
    public IReadOnlyList<VerifiedPackage> Packages { get; }
    public bool RequiresProtectedInstaller => Packages.Any(p=>p.Manifest.Kind==PackageKind.ProtectedHelper);
    public static PackagePlan Select(VerifiedCatalog catalog,string combinationId,
        PackageCompatibility compatibility)
    {
        // SingleOrDefault also throws if two combinations share the id, so ids must be unique in
        // the catalog.
        var c=catalog.Catalog.Combinations.SingleOrDefault(c=>c.Id==combinationId)
            ?? throw new PackageException("package_combination_missing");
        var packages=c.Packages.Select(p=>catalog.GetPackage(p.Id,p.Version)).ToArray();
        foreach(var m in packages.Select(p=>p.Manifest)){
            // The readable schema range is inclusive: with minimum 3 and maximum 5, schemas 3 to 5
            // pass and schema 6 is rejected.
            if(m.Platform!=compatibility.Platform||m.CoreContract!=compatibility.CoreContract
                ||m.PipeContract!=compatibility.PipeContract
                ||compatibility.DataSchema<m.MinimumReadableSchema
                ||compatibility.DataSchema>m.MaximumReadableSchema)
                throw new PackageException("package_incompatible");
        }
        return new PackagePlan(catalog,c,Array.AsReadOnly(packages));
    }
}
