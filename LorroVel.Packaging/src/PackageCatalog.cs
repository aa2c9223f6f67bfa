/*
 * Signs, verifies and applies package catalogs. The signer validates a catalog, serializes it,
 * signs the Domain-prefixed payload and wraps payload, signature and key id in an envelope. The
 * verifier reverses this: it finds the trusted key by id, checks the signature before parsing the
 * payload, then validates structure, sequence and time window. PackageFeed downloads a catalog,
 * verifies it against the installed plan's sequence and selects the same combination again. It
 * then reports which package ids changed and whether an installer is required.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroVel.Packaging;

public sealed class PackageCatalogVerifier
{
    /// <summary>
    /// Prefixed to every payload before signing and verifying, so both sides hash the same bytes
    /// and a signature over the bare payload does not match.
    /// </summary>
    internal static ReadOnlySpan<byte> Domain => "Selmenex's Cartridge package catalog v1\n"u8;

    /// <summary>
    /// Trusted keys indexed by KeyId; each value is a copy of the caller's array, made by the
    /// spread in the constructor.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);

    public PackageCatalogVerifier(IEnumerable<byte[]> trustedSubjectPublicKeys)
    {
        foreach (var key in trustedSubjectPublicKeys)
        {
            // Null or oversized blobs are rejected before any parsing; the 1024-byte cap bounds
            // the import work.
            if (key is null || key.Length > 1024) throw new PackageException("package_key_invalid");
            using var ecdsa = ECDsa.Create();
            try
            {
                ecdsa.ImportSubjectPublicKeyInfo(key, out var used);
                // The import must consume the whole array, so trailing bytes fail; the curve must
                // pass IsP256; a key whose id is already present counts as a duplicate and fails
                // too.
                if (used != key.Length || !IsP256(ecdsa) || !_keys.TryAdd(KeyId(key), [.. key]))
                    throw new PackageException("package_key_invalid");
            }
            catch (CryptographicException) { throw new PackageException("package_key_invalid"); }
        }
        // Between one and four distinct keys must remain.
        if (_keys.Count is 0 or > 4) throw new PackageException("package_trust_missing");
    }

    public VerifiedCatalog VerifyForDownload(ReadOnlySpan<byte> signedBytes, long minimumSequence, DateTimeOffset now)
        => Verify(signedBytes, minimumSequence, now);

    public VerifiedCatalog VerifyInstalled(ReadOnlySpan<byte> signedBytes)
        => Verify(signedBytes, 0, null);

    /// <summary>
    /// Order matters: parse the envelope and look up the key, verify the signature over the raw
    /// payload bytes, and only then parse the payload as a catalog.
    /// </summary>
    private VerifiedCatalog Verify(ReadOnlySpan<byte> signedBytes, long minimumSequence, DateTimeOffset? now)
    {
        var signed = PackageJson.Read<SignedPackageCatalog>(signedBytes, PackageJson.DefaultMaximumBytes);
        if (signed.FormatVersion != 1 || signed.KeyId is null || !_keys.TryGetValue(signed.KeyId, out var key))
            throw new PackageException("package_key_untrusted");
        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(signed.Payload);
            signature = Convert.FromBase64String(signed.Signature);
        }
        catch (FormatException) { throw new PackageException("package_signature_invalid"); }
        // Payload is capped at 2097152 bytes; a P1363 P-256 signature is exactly 64 bytes, r and s
        // at 32 bytes each.
        if (payload.Length is 0 or > 2097152 || signature.Length != 64)
            throw new PackageException("package_signature_invalid");
        using var ecdsa = ECDsa.Create();
        // The key was fully checked in the constructor, so the consumed count is not rechecked
        // here.
        ecdsa.ImportSubjectPublicKeyInfo(key, out _);
        if (!ecdsa.VerifyData(SigningBytes(payload), signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new PackageException("package_signature_invalid");
        var catalog = PackageJson.Read<PackageCatalog>(payload, 2097152);
        Validate(catalog);
        // A catalog older than the caller's minimum is refused; an equal sequence passes here, and
        // PackageFeed compares it further.
        if (catalog.Sequence < minimumSequence) throw new PackageException("package_catalog_replay");
        // Download only: issue time may run up to 5 minutes ahead of now, and expiry at exactly
        // now counts as expired. Example: at 12:00, an issue time of 12:04 passes and 12:06 fails.
        if (now is { } present && (catalog.IssuedUtc > present.AddMinutes(5) || catalog.ExpiresUtc <= present))
            throw new PackageException("package_catalog_expired");
        // The flag records whether the time checks ran; installed catalogs skip them and use
        // minimum sequence 0.
        return new(catalog, signedBytes, now is not null);
    }

    /// <summary>
    /// Result is "sha256:" followed by 64 lowercase hex characters, hashed over the DER public key
    /// bytes.
    /// </summary>
    public static string KeyId(ReadOnlySpan<byte> subjectPublicKey)
        => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(subjectPublicKey));

    internal static bool IsP256(ECDsa key)
    {
        if (key.KeySize != 256) return false;
        return key.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7";
    }

    /// <summary>
    /// Returns Domain followed by the payload in one new array; the signer and the verifier both
    /// call this.
    /// </summary>
    internal static byte[] SigningBytes(ReadOnlySpan<byte> payload)
    {
        var bytes = new byte[Domain.Length + payload.Length];
        Domain.CopyTo(bytes);
        payload.CopyTo(bytes.AsSpan(Domain.Length));
        return bytes;
    }

    internal static void Validate(PackageCatalog catalog)
    {
        // Both timestamps need a zero offset, and the window must be positive and at most 90 days;
        // counts are capped at 256 packages and 128 combinations.
        if (catalog is not { FormatVersion: 1, Channel: "stable" or "preview", Sequence: >= 1 }
            || catalog.IssuedUtc.Offset != TimeSpan.Zero || catalog.ExpiresUtc.Offset != TimeSpan.Zero
            || catalog.ExpiresUtc <= catalog.IssuedUtc
            || catalog.ExpiresUtc - catalog.IssuedUtc > TimeSpan.FromDays(90)
            || catalog.Packages is null || catalog.Packages.Count is 0 or > 256
            || catalog.Combinations is null || catalog.Combinations.Count is 0 or > 128)
            throw new PackageException("package_catalog_invalid");
        // Maps each (id, version) pair to its manifest; one id may appear with several versions,
        // but each pair only once.
        var byIdentity = new Dictionary<(string Id, string Version), PackageManifest>();
        foreach (var manifest in catalog.Packages)
        {
            PackageRules.Manifest(manifest);
            if (!byIdentity.TryAdd((manifest.Id, manifest.Version), manifest)) throw new PackageException("package_version_duplicate");
        }
        // All packages must share one platform value.
        if (catalog.Packages.Select(static p => p.Platform).Distinct().Count() != 1) throw new PackageException("package_platform_mixed");
        // Every dependency must name an exact (id, version) pair present somewhere in the catalog.
        foreach (var manifest in catalog.Packages)
            foreach (var dependency in manifest.Dependencies)
                if (!byIdentity.ContainsKey((dependency.Id, dependency.Version)))
                    throw new PackageException("package_dependency_missing");
        var combinationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var combination in catalog.Combinations)
        {
            if (combination is null) throw new PackageException("package_combination_invalid");
            PackageRules.Name(combination.Id);
            if (!combinationIds.Add(combination.Id) || combination.Packages is null ||
                combination.Packages.Count is 0 or > 16) throw new PackageException("package_combination_invalid");
            // Keyed by id alone, so a combination selects at most one version of each package.
            var selected = new Dictionary<string, PackageManifest>(StringComparer.Ordinal);
            foreach (var reference in combination.Packages)
                if (reference is null || !byIdentity.TryGetValue((reference.Id, reference.Version), out var manifest) ||
                    !selected.TryAdd(reference.Id, manifest)) throw new PackageException("package_combination_invalid");
            // Every combination must include these three ids.
            if (!selected.ContainsKey("cartridge.base") || !selected.ContainsKey("cartridge.contracts") ||
                !selected.ContainsKey("cartridge.runtime")) throw new PackageException("package_combination_basis_missing");
            // Inside a combination each dependency must resolve to the selected version, not just
            // to any version in the catalog.
            foreach (var manifest in selected.Values)
                foreach (var dependency in manifest.Dependencies)
                    if (!selected.TryGetValue(dependency.Id, out var required) || required.Version != dependency.Version)
                        throw new PackageException("package_combination_dependency");
            // Depth-first search: reaching an id that is still in visiting means a cycle. Example:
            // a needs b and b needs a, so Visit(a), Visit(b), then Visit(a) again throws.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var visiting = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in selected.Keys) Visit(id);

            void Visit(string id)
            {
                if (visited.Contains(id)) return;
                if (!visiting.Add(id)) throw new PackageException("package_dependency_cycle");
                foreach (var dependency in selected[id].Dependencies) Visit(dependency.Id);
                visiting.Remove(id);
                visited.Add(id);
            }
        }
    }
}

public static class PackageCatalogSigner
{
    public static byte[] Sign(PackageCatalog catalog, ECDsa privateKey)
    {
        // Runs the verifier's structural checks first, so a catalog that fails them is never
        // signed.
        PackageCatalogVerifier.Validate(catalog);
        if (!PackageCatalogVerifier.IsP256(privateKey)) throw new PackageException("package_key_invalid");
        var payload = PackageJson.Write(catalog);
        // Same 2097152-byte cap that the verifier enforces.
        if (payload.Length > 2097152) throw new PackageException("package_json_size");
        var signature = privateKey.SignData(PackageCatalogVerifier.SigningBytes(payload), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The key id comes from the private key's own public half, so it matches the KeyId lookup
        // in the verifier.
        return PackageJson.Write(new SignedPackageCatalog(1, PackageCatalogVerifier.KeyId(privateKey.ExportSubjectPublicKeyInfo()),
            Convert.ToBase64String(payload), Convert.ToBase64String(signature)));
    }
}

public sealed record PackageFeedUpdate(PackagePlan Plan, IReadOnlyList<string> Changed, bool RequiresInstaller);

public sealed class PackageFeed
{
    /// <summary>
    /// These are looked up as code/&lt;name&gt; in shared packages; a changed hash for any of them
    /// sets RequiresInstaller.
    /// </summary>
    private static readonly string[] BootstrapFiles =
    [
        "LorroVel.ModuleRuntime.dll", "LorroVel.Packaging.dll",
        "LorroVel.ModuleContracts.dll",
        "Microsoft.Extensions.DependencyInjection.Abstractions.dll"
    ];

    private Uri _catalogUri;
    private PackageCatalogVerifier _verifier;
    private PackageCompatibility _compatibility;

    public PackageFeed(Uri catalogUri, PackageCatalogVerifier verifier, PackageCompatibility compatibility)
    {
        _catalogUri = catalogUri;
        _verifier = verifier;
        _compatibility = compatibility;
    }

    public async Task<PackageFeedUpdate> CheckAsync(PackagePlan current, IPackageTransport transport, CancellationToken ct = default)
    {
        using var buffer = new MemoryStream();
        await transport.CopyAsync(PackageRules.Https(_catalogUri.AbsoluteUri, false), buffer, PackageJson.DefaultMaximumBytes, ct);
        // Passing the installed sequence as the minimum rejects any older catalog.
        var verified = _verifier.VerifyForDownload(buffer.ToArray(), current.Catalog.Catalog.Sequence, DateTimeOffset.UtcNow);
        if (verified.Catalog.Channel != current.Catalog.Catalog.Channel) throw new PackageException("package_channel_changed");
        // Reusing the same sequence is allowed only if the catalog serializes to identical bytes.
        if (verified.Catalog.Sequence == current.Catalog.Catalog.Sequence &&
            !PackageJson.Write(verified.Catalog).SequenceEqual(PackageJson.Write(current.Catalog.Catalog)))
            throw new PackageException("package_catalog_sequence_reused");
        // Re-selects the combination that is installed now, by its id.
        var plan = PackagePlan.Select(verified, current.Combination.Id, _compatibility);
        var installed = current.Packages.ToDictionary(p => p.Manifest.Id, p => p.Manifest, StringComparer.Ordinal);
        var changed = new List<string>();
        foreach (var manifest in plan.Packages.Select(p => p.Manifest))
        {
            if (installed.TryGetValue(manifest.Id, out var existing))
            {
                // Compared with System.Version, so versions must parse as dotted numbers, or Parse
                // throws.
                if (Version.Parse(manifest.Version) < Version.Parse(existing.Version))
                    throw new PackageException("package_update_downgrade");
                // An unchanged version is skipped only when the manifest bytes match; different
                // content under the same version is refused.
                if (manifest.Version == existing.Version)
                {
                    if (PackageJson.Write(manifest).SequenceEqual(PackageJson.Write(existing))) continue;
                    throw new PackageException("package_version_reused");
                }
            }
            changed.Add(manifest.Id);
        }
        // An installed module id that is missing from the new plan means the selection changed.
        if (installed.Keys.Where(PackageIds.IsModule).Except(plan.Packages.Select(p => p.Manifest.Id)).Any())
            throw new PackageException("package_update_selection_changed");
        // An installer is needed if the plan demands it, if any package writes a schema other than
        // the current one, or if a bootstrap hash differs, including a file appearing or vanishing
        // (null).
        var requiresInstaller = plan.RequiresProtectedInstaller ||
            plan.Packages.Any(p => p.Manifest.WriteSchema != _compatibility.DataSchema) ||
            BootstrapFiles.Any(name => Fingerprint(current, name) != Fingerprint(plan, name));
        return new(plan, changed.AsReadOnly(), requiresInstaller);
    }

    /// <summary>
    /// Hash of code/&lt;name&gt; across shared packages, or null if none ships it; SingleOrDefault
    /// throws if two do.
    /// </summary>
    private static string? Fingerprint(PackagePlan plan, string name)
        => plan.Packages.Where(p => p.Manifest.Kind == PackageKind.Shared).SelectMany(p => p.Manifest.Files)
            .SingleOrDefault(f => f.Path == "code/" + name)?.Sha256;
}
