namespace LorroVel.Packaging;

/// <summary>
/// The signed envelope: a Base64 payload (the catalog JSON), its P-256 signature in IEEE P1363
/// form, also Base64, and the id "sha256:&lt;hex&gt;" of the key that made it.
/// </summary>
public sealed record SignedPackageCatalog(int FormatVersion, string KeyId, string Payload, string Signature);

/// <summary>
/// A catalog whose signature and structure passed PackageCatalogVerifier. Only the verifier makes
/// one, so holding one proves the check ran. The signed bytes are copied, so later changes to the
/// caller's buffer cannot alter what was verified.
/// </summary>
public sealed class VerifiedCatalog
{
    private readonly byte[] _signedBytes;

    internal VerifiedCatalog(PackageCatalog catalog, ReadOnlySpan<byte> signedBytes, bool downloadsAllowed)
    {
        Catalog = catalog;
        _signedBytes = signedBytes.ToArray();
        DownloadsAllowed = downloadsAllowed;
    }

    public PackageCatalog Catalog { get; }
    public ReadOnlyMemory<byte> SignedBytes => _signedBytes;

    /// <summary>
    /// True only on the download path, where freshness (issue and expiry time) was checked.
    /// </summary>
    public bool DownloadsAllowed { get; }

    public VerifiedPackage GetPackage(string id, string version)
    {
        // Validation made (id, version) unique, so at most one manifest matches.
        var manifest = Catalog.Packages.SingleOrDefault(p => p.Id == id && p.Version == version)
            ?? throw new PackageException("package_missing");
        return new VerifiedPackage(manifest, this);
    }
}

/// <summary>
/// One manifest together with the verified catalog it came from.
/// </summary>
public sealed class VerifiedPackage
{
    internal VerifiedPackage(PackageManifest manifest, VerifiedCatalog catalog)
    {
        Manifest = manifest;
        Catalog = catalog;
    }

    public PackageManifest Manifest { get; }
    public VerifiedCatalog Catalog { get; }
}
