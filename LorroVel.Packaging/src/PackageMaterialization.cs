/*
 * Holds the results of package materialization: installed packages, each with its manifest and
 * content root, plus downloaded entries, and an internal download record carrying identity and
 * manifest and catalog hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LorroVel.Packaging;

public sealed class InstalledPackage
{
    /// <summary>
    /// Internal, so code outside this assembly can only receive instances, never construct them.
    /// </summary>
    internal InstalledPackage(PackageManifest manifest, string contentRoot)
    {
        Manifest = manifest;
        ContentRoot = contentRoot;
    }

    public PackageManifest Manifest { get; }
    public string ContentRoot { get; }
}

public sealed record PackageMaterialization(
    IReadOnlyList<InstalledPackage> Packages,
    IReadOnlyList<string> Downloaded);

internal sealed record PackageDownloadIntent(
    int FormatVersion,
    string OperationId,
    string Id,
    string Version,
    string ManifestSha256,
    string CatalogSha256);
