/*
 * Immutable records that shape a package catalog, which holds package manifests and named
 * combinations of package references; each manifest lists its dependencies, files and entry
 * points.
 */
namespace LorroVel.Packaging;

public sealed record PackageEntryPoint(
    PackageProcess Process,
    string Assembly,
    string Type);

/// <summary>
/// Record equality compares the list properties by reference, so two manifests holding equal but
/// separately built lists are not equal.
/// </summary>
public sealed record PackageManifest(
    string Id,
    string Version,
    PackageKind Kind,
    string Platform,
    int CoreContract,
    int PipeContract,
    int MinimumReadableSchema,
    int MaximumReadableSchema,
    int WriteSchema,
    string SourceCommit,
    string ArchiveUrl,
    long ArchiveBytes,
    string ArchiveSha256,
    IReadOnlyList<PackageReference> Dependencies,
    IReadOnlyList<PackageFile> Files,
    IReadOnlyList<PackageEntryPoint> EntryPoints);

public sealed record PackageCombination(
    string Id,
    IReadOnlyList<PackageReference> Packages);

public sealed record PackageCatalog(
    int FormatVersion,
    string Channel,
    long Sequence,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    IReadOnlyList<PackageManifest> Packages,
    IReadOnlyList<PackageCombination> Combinations);
