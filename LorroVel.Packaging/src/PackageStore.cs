/*
 * Installs signed packages into a content-addressed tree under the store root, laid out as
 * packages/<id>/<version>/<archive digest>, holding a content folder and the signed catalog
 * receipt. EnsureAsync and ImportSeedAsync both run EnsureCoreAsync under the store lease. That
 * method first clears leftover staging folders, inspects what is already present, records the
 * plan's catalog per channel, then fetches each missing package. Each fetch is staged in
 * cache/incoming/<guid> with an intent record, hashed, extracted, re-verified from disk and
 * published with one directory move. InspectAsync rehashes every file of an installed package on
 * each call.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;

namespace LorroVel.Packaging;

public sealed class PackageStore(string root, PackageCatalogVerifier verifier, TimeProvider? timeProvider = null)
{
    private readonly PackagePaths _paths = new(root);
    private readonly PackageCatalogVerifier _verifier = verifier;
    /// <summary>
    /// The injected clock drives every catalog expiry and issue-time check, and falls back to the
    /// system clock when none is given.
    /// </summary>
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    public Task<PackageMaterialization> EnsureAsync(PackagePlan plan, IPackageTransport transport,
        CancellationToken cancellationToken = default)
        => EnsureCoreAsync(plan, transport, false, cancellationToken);

    /// <summary>
    /// Startup cleanup: holds the startup lock on store.lock and removes staged payloads from both
    /// the legacy incoming folder and cache/incoming, without installing anything.
    /// </summary>
    public void DiscardAbandonedDownloads()
    {
        // The root is created first so the lock path under it has a parent directory.
        _paths.Create(_paths.Root);
        using var ownership = PackagePaths.LockForStartup(_paths.Under("store.lock"));
        CleanAbandonedPayloads(true);
        CleanAbandonedPayloads(false);
    }

    /// <summary>
    /// The seed folder serves as the transport, and localSeed set to true lets catalogs that are
    /// expired or that disallow downloads through.
    /// </summary>
    public Task<PackageMaterialization> ImportSeedAsync(PackagePlan plan, string seedDirectory,
        CancellationToken cancellationToken = default)
        => EnsureCoreAsync(plan, new LocalPackageSeed(plan, seedDirectory), true, cancellationToken);

    private async Task<PackageMaterialization> EnsureCoreAsync(PackagePlan plan,
        IPackageTransport transport, bool localSeed, CancellationToken cancellationToken)
    {
        // The lease from _paths.Lock() is held until the method returns, so cleanup, inspection
        // and publishing run as one unit for other holders of that lease.
        using var lease = _paths.Lock();
        // Leftovers from earlier interrupted operations are cleared before anything new is staged.
        CleanAbandonedPayloads(true);
        CleanAbandonedPayloads(false);
        var installed = new List<InstalledPackage>();
        var downloaded = new List<string>();
        foreach (var package in plan.Packages)
        {
            // InspectAsync returns null only for an absent package or an empty version folder. A
            // corrupt or mismatched install throws here rather than being replaced.
            var current = await InspectAsync(package, cancellationToken);
            if (current is not null) installed.Add(current);
        }
        // Matching is by id alone: a plan entry whose id already appears among installed packages
        // is not pending, whatever its version.
        var pending = plan.Packages.Where(p =>
            installed.All(i => i.Manifest.Id != p.Manifest.Id)).ToArray();
        // This check comes before any catalog is recorded or any download starts, so a plan with a
        // missing ProtectedHelper records and downloads nothing.
        if (pending.Any(p => p.Manifest.Kind == PackageKind.ProtectedHelper))
            throw new PackageException("package_protected_installer_required");
        // The plan's catalog is recorded once, before any package is fetched; when it disallows
        // downloads and this is not a seed import, nothing is recorded.
        if (plan.Catalog.DownloadsAllowed || localSeed)
            RecordCatalog(plan.Catalog, localSeed);
        foreach (var package in pending)
        {
            var catalog = package.Catalog;
            // Outside seed import, each package's own catalog must allow downloads, be unexpired,
            // and be issued at most five minutes ahead of the clock; for example, issued at 12:06
            // with the clock at 12:00 fails.
            if (!localSeed &&
                (!catalog.DownloadsAllowed ||
                 catalog.Catalog.ExpiresUtc <= _time.GetUtcNow() ||
                 catalog.Catalog.IssuedUtc > _time.GetUtcNow().AddMinutes(5)))
                throw new PackageException("package_catalog_expired");
            // Packages are published one at a time, so if a later one throws, the earlier ones
            // stay installed and no result is returned.
            installed.Add(await MaterializeAsync(package, transport, cancellationToken));
            downloaded.Add(package.Manifest.Id);
        }
        return new PackageMaterialization(
            Array.AsReadOnly(installed.ToArray()), Array.AsReadOnly(downloaded.ToArray()));
    }

    /// <summary>
    /// Keeps one active catalog per channel at catalogs/&lt;channel&gt;.json and only ever lets its
    /// sequence rise.
    /// </summary>
    private void RecordCatalog(VerifiedCatalog catalog, bool installedSeed = false)
    {
        // By operator precedence, expiry is skipped for a seed, but an issue time more than five
        // minutes ahead is rejected in both cases.
        if (!installedSeed && catalog.Catalog.ExpiresUtc <= _time.GetUtcNow() ||
            catalog.Catalog.IssuedUtc > _time.GetUtcNow().AddMinutes(5))
            throw new PackageException("package_catalog_expired");
        _paths.Create(_paths.Under("catalogs"));
        var activePath = _paths.Under("catalogs", catalog.Catalog.Channel + ".json");
        if (File.Exists(activePath))
        {
            // The stored catalog is verified again before its sequence is compared.
            var active = _verifier.VerifyInstalled(
                PackagePaths.ReadMetadata(activePath, PackageJson.DefaultMaximumBytes));
            // The incoming catalog is rejected when the stored file's channel differs from its
            // file name, or when the stored sequence is higher; for example, stored 7 and incoming
            // 6 fails.
            if (active.Catalog.Channel != catalog.Catalog.Channel ||
                active.Catalog.Sequence > catalog.Catalog.Sequence)
                throw new PackageException("package_catalog_replay");
            // An equal sequence is accepted only when both catalogs serialize to identical bytes,
            // and in that case nothing is rewritten.
            if (active.Catalog.Sequence == catalog.Catalog.Sequence)
            {
                if (!PackageJson.Write(active.Catalog).SequenceEqual(
                        PackageJson.Write(catalog.Catalog)))
                    throw new PackageException("package_catalog_sequence_reused");
                return;
            }
        }
        // The replacement is written under a unique name first, so the active file is never
        // written in place.
        var operation = Guid.NewGuid().ToString("N");
        var replacement = _paths.Under("catalogs", operation + ".new.json");
        // The original signed bytes are stored, so later reads verify them again through
        // VerifyInstalled.
        PackagePaths.WriteNew(replacement, catalog.SignedBytes.Span);
        PackagePaths.Check(activePath);
        // File.Replace swaps in the new file and keeps the old one as <guid>.previous.json; Move
        // is used when no active file exists yet.
        if (File.Exists(activePath))
            File.Replace(
                replacement, activePath,
                _paths.Under("catalogs", operation + ".previous.json"));
        else File.Move(replacement, activePath);
    }

    /// <summary>
    /// Returns the installed package, returns null when nothing is published for this id and
    /// version, or throws when what is on disk disagrees with the manifest.
    /// </summary>
    public async Task<InstalledPackage?> InspectAsync(VerifiedPackage package, CancellationToken cancellationToken = default)
    {
        var manifest = package.Manifest;
        var versionDirectory = _paths.Under("packages", manifest.Id, manifest.Version);
        if (!Directory.Exists(versionDirectory)) return null;
        var versionEntries = Directory.GetFileSystemEntries(versionDirectory);
        // An empty folder, left by an interrupted publish, counts as never published.
        if (versionEntries.Length == 0) return null;
        // Otherwise exactly one child, named by the archive digest, is allowed. Any other shape
        // means this id and version were published with different bytes.
        if (versionEntries.Length != 1 ||
            Path.GetFileName(versionEntries[0]) != manifest.ArchiveSha256 ||
            !Directory.Exists(versionEntries[0]))
            throw new PackageException("package_version_reused");
        var root = _paths.Under("packages", manifest.Id, manifest.Version, manifest.ArchiveSha256);
        var receiptPath = _paths.Under("packages", manifest.Id, manifest.Version,
            manifest.ArchiveSha256, "catalog.signed.json");
        // The receipt must be a file within the metadata size limit; a missing receipt and an
        // oversized one fail the same way.
        var receipt = new FileInfo(receiptPath);
        if (!receipt.Exists || receipt.Length > PackageJson.DefaultMaximumBytes) throw new PackageException("package_receipt_missing");
        // The receipt is verified and the package looked up by id and version. Its manifest must
        // then serialize to the same bytes as the requested one, so the same id and version under
        // a different manifest counts as reuse.
        var installedCatalog = _verifier.VerifyInstalled(
            PackagePaths.ReadMetadata(receiptPath, PackageJson.DefaultMaximumBytes)).GetPackage(
                manifest.Id, manifest.Version);
        if (!PackageJson.Write(installedCatalog.Manifest).SequenceEqual(PackageJson.Write(manifest)))
            throw new PackageException("package_version_reused");
        // The digest folder must hold exactly two entries, one of them named content; since the
        // receipt was already found, nothing else fits.
        var entries = Directory.GetFileSystemEntries(root);
        if (entries.Length != 2 || !entries.Any(p => Path.GetFileName(p) == "content"))
            throw new PackageException("package_store_invalid");
        var content = _paths.Under("packages", manifest.Id, manifest.Version,
            manifest.ArchiveSha256, "content");
        // Every file is rehashed on each inspection, so the cost grows with package size.
        await VerifyFilesAsync(content, manifest, cancellationToken);
        return new InstalledPackage(manifest, content);
    }

    /// <summary>
    /// Stages the download under cache/incoming/&lt;guid&gt; and verifies it twice, first the
    /// archive digest and then the extracted files on disk, before publishing it with one directory
    /// move.
    /// </summary>
    private async Task<InstalledPackage> MaterializeAsync(
        VerifiedPackage package, IPackageTransport transport, CancellationToken ct)
    {
        var manifest = package.Manifest;
        var operation = Guid.NewGuid().ToString("N");
        _paths.Create(_paths.Under("cache", "incoming", operation));
        // The intent stores digests of the manifest and of the signed catalog, so
        // CleanAbandonedPayloads can later match this folder against its receipt before deleting
        // anything.
        PackagePaths.WriteNew(
            _paths.Under("cache", "incoming", operation, "intent.json"),
            PackageJson.Write(new PackageDownloadIntent(
                1, operation, manifest.Id, manifest.Version,
                Digest(PackageJson.Write(manifest)),
                Digest(package.Catalog.SignedBytes.Span))));
        PackagePaths.WriteNew(
            _paths.Under("cache", "incoming", operation,
                "catalog.signed.json"),
            package.Catalog.SignedBytes.Span);
        var archive = _paths.Under("cache", "incoming", operation, "payload.partial");
        // The finally below deletes the verified tree and payload.partial whether or not
        // publishing succeeded; intent.json, the receipt and completed.json stay in the operation
        // folder.
        try
        {
            // CreateNew fails if the file already exists, and WriteThrough together with
            // Flush(true) pushes the bytes to disk before they are hashed.
            await using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                // The manifest's byte count is passed as the cap, and the exact length is checked
                // after the copy, so both a short archive and a long one fail.
                await transport.CopyAsync(PackageRules.Https(
                    manifest.ArchiveUrl, false), output,
                    manifest.ArchiveBytes, ct);
                await output.FlushAsync(ct);
                output.Flush(true);
                if (output.Length != manifest.ArchiveBytes)
                    throw new PackageException("package_archive_size");
                // The same stream is rewound and hashed, so the digest covers exactly the bytes on
                // disk.
                output.Position = 0;
                var archiveDigest = Convert.ToHexString(
                    await SHA256.HashDataAsync(output, ct)).ToLowerInvariant();
                if (archiveDigest != manifest.ArchiveSha256)
                    throw new PackageException("package_archive_hash");
            }
            // Extraction goes into verified/content beside a copy of the receipt, giving the
            // two-entry layout that InspectAsync expects after the move.
            var staged = _paths.Under("cache", "incoming", operation, "verified");
            _paths.Create(staged);
            var content = _paths.Under("cache", "incoming", operation, "verified", "content");
            _paths.Create(content);
            await ExtractAsync(archive, content, manifest, ct);
            PackagePaths.WriteNew(
                _paths.Under("cache", "incoming", operation, "verified",
                    "catalog.signed.json"),
                package.Catalog.SignedBytes.Span);
            // Files are read back from disk after extraction, so an extra or altered file is
            // caught before publishing.
            await VerifyFilesAsync(content, manifest, ct);
            var versionDirectory = _paths.Under("packages", manifest.Id, manifest.Version);
            // A non-empty version folder means some digest is already published there; an empty
            // one, left by an interrupted publish, is reused.
            if (Directory.Exists(versionDirectory) &&
                Directory.EnumerateFileSystemEntries(versionDirectory).Any())
                throw new PackageException("package_version_reused");
            _paths.Create(versionDirectory);
            var destination = _paths.Under("packages", manifest.Id, manifest.Version, manifest.ArchiveSha256);
            PackagePaths.Check(staged);
            PackagePaths.Check(destination);
            // One rename publishes the whole verified tree instead of copying files in one by one.
            Directory.Move(staged, destination);
            PackagePaths.WriteNew(
                _paths.Under("cache", "incoming", operation, "completed.json"),
                PackageJson.Write(new
                {
                    FormatVersion = 1,
                    manifest.Id,
                    manifest.Version,
                    Digest = manifest.ArchiveSha256
                }));
            // The package is inspected again at its final location; a null result means the
            // publish left nothing readable.
            return await InspectAsync(package, ct) ?? throw new PackageException("package_publish_unknown");
        }
        finally { CleanPayload(operation); }
    }

    /// <summary>
    /// Walks one staging root, either the legacy incoming folder or cache/incoming, and cleans
    /// folders named as 32-hex-digit GUIDs that hold both an intent and a receipt; all other
    /// folders are left alone.
    /// </summary>
    private void CleanAbandonedPayloads(bool legacy = false)
    {
        var root = legacy
            ? _paths.Under("incoming")
            : _paths.Under("cache", "incoming");
        if (!Directory.Exists(root)) return;
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(directory);
            if (!Guid.TryParseExact(name, "N", out var operation)) continue;
            var intentPath = legacy
                ? _paths.Under("incoming", name, "intent.json")
                : _paths.Under("cache", "incoming", name, "intent.json");
            var receiptPath = legacy
                ? _paths.Under("incoming", name, "catalog.signed.json")
                : _paths.Under("cache", "incoming", name, "catalog.signed.json");
            if (!File.Exists(intentPath) || !File.Exists(receiptPath)) continue;
            var intent = PackageJson.Read<PackageDownloadIntent>(
                PackagePaths.ReadMetadata(intentPath, PackageJson.DefaultMaximumBytes), PackageJson.DefaultMaximumBytes);
            var receiptBytes = PackagePaths.ReadMetadata(receiptPath, PackageJson.DefaultMaximumBytes);
            var receipt = _verifier.VerifyInstalled(receiptBytes);
            // Each intent must match its folder name and the receipt's digests. A single mismatch
            // throws, stops cleanup of the remaining folders and fails the caller.
            if (intent.FormatVersion != 1 ||
                intent.OperationId != name ||
                intent.CatalogSha256 != Digest(receiptBytes) ||
                intent.ManifestSha256 != Digest(PackageJson.Write(
                    receipt.GetPackage(intent.Id, intent.Version).Manifest)))
                throw new PackageException("package_download_intent_invalid");
            CleanPayload(name, legacy);
        }
    }

    /// <summary>
    /// Deletes only the verified tree and payload.partial of one operation folder.
    /// </summary>
    private void CleanPayload(string operation, bool legacy = false)
    {
        var archive = legacy
            ? _paths.Under("incoming", operation, "payload.partial")
            : _paths.Under("cache", "incoming", operation, "payload.partial");
        var verified = legacy
            ? _paths.Under("incoming", operation, "verified")
            : _paths.Under("cache", "incoming", operation, "verified");
        var files = new List<string>();
        var directories = new List<string>();
        // The walk records each directory before its children, so the reversed list below names
        // children before their parents.
        if (Directory.Exists(verified)) {
            var pending = new Stack<string>();
            pending.Push(verified);
            while (pending.TryPop(out var directory)) {
                PackagePaths.Check(directory);
                directories.Add(directory);
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) {
                    PackagePaths.Check(entry);
                    if (Directory.Exists(entry)) pending.Push(entry);
                    else files.Add(entry);
                }
            }
        }
        // Files are deleted first because a non-recursive Directory.Delete throws on a folder that
        // is not empty.
        foreach (var file in files) {
            PackagePaths.Check(file);
            File.Delete(file);
        }
        // Example: verified, verified/content and verified/content/bin are recorded in that order
        // and deleted as bin, then content, then verified.
        foreach (var directory in directories.AsEnumerable().Reverse()) {
            PackagePaths.Check(directory);
            Directory.Delete(directory);
        }
        // File.Delete does nothing when payload.partial is absent.
        PackagePaths.Check(archive);
        File.Delete(archive);
    }

    /// <summary>
    /// Checks every zip entry against the manifest before writing any file, then streams each entry
    /// to disk while hashing it.
    /// </summary>
    private static async Task ExtractAsync(string archive, string content, PackageManifest manifest, CancellationToken ct)
    {
        PackagePaths.Check(archive);
        PackagePaths.Check(content);
        using var zip = ZipFile.OpenRead(archive);
        // Equal counts, no repeated names and every name present in the manifest together mean
        // each manifest file appears exactly once.
        if (zip.Entries.Count != manifest.Files.Count) throw new PackageException("package_archive_files");
        var expected = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Names are de-duplicated ignoring case, so two entries that would collide on a
        // case-insensitive file system are rejected, while manifest lookup stays exact.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            PackageRules.RelativePath(entry.FullName);
            // The upper 16 bits of the external attributes hold the Unix mode, and only a
            // regular-file type (0x8000) or no recorded type passes. In the low DOS bits, 0x10
            // marks a directory and 0x400 a reparse point, and both are rejected.
            var type = (entry.ExternalAttributes >> 16) & 0xF000;
            if (!seen.Add(entry.FullName) ||
                !expected.TryGetValue(entry.FullName, out var expectedFile) ||
                entry.Length != expectedFile.Bytes ||
                type is not (0 or 0x8000) ||
                (entry.ExternalAttributes & 0x410) != 0)
                throw new PackageException("package_archive_entry");
        }
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var destination = Path.Combine(content,
                entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            PackagePaths.Check(destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            PackagePaths.Check(destination);
            var expectedFile = expected[entry.FullName];
            await using var source = entry.Open();
            await using var output = new FileStream(destination, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 81920,
                FileOptions.Asynchronous | FileOptions.WriteThrough);
            var buffer = new byte[81920];
            long bytes = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            while (true)
            {
                // The declared length was checked above, but the decompressed stream is counted
                // again and stopped as soon as it exceeds the manifest size.
                var read = await source.ReadAsync(buffer, ct);
                if (read == 0) break;
                // checked makes an overflow of the long total throw instead of wrapping around.
                bytes = checked(bytes + read);
                if (bytes > expectedFile.Bytes)
                    throw new PackageException("package_file_size");
                hash.AppendData(buffer.AsSpan(0, read));
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // A file with too few bytes or the wrong digest fails once the stream ends.
            if (bytes != expectedFile.Bytes || actual != expectedFile.Sha256)
                throw new PackageException("package_file_hash");
            // Each file is forced to disk before the next entry is opened.
            await output.FlushAsync(ct);
            output.Flush(true);
        }
    }

    /// <summary>
    /// Requires the extracted tree to match the manifest exactly: no extra file or folder, none
    /// missing, and every size and SHA-256 equal.
    /// </summary>
    private static async Task VerifyFilesAsync(string content, PackageManifest manifest, CancellationToken ct)
    {
        var expected = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var allowedDirectories = new HashSet<string>(StringComparer.Ordinal);
        // Allowed folders are every prefix before a slash in a manifest path; for example,
        // bin/x64/a.dll allows bin and bin/x64.
        foreach (var file in manifest.Files) {
            var slash = file.Path.IndexOf('/');
            while (slash >= 0) {
                allowedDirectories.Add(file.Path[..slash]);
                slash = file.Path.IndexOf('/', slash + 1);
            }
        }
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new Stack<string>();
        directories.Push(content);
        var entries = 0;
        while (directories.TryPop(out var directory))
        {
            ct.ThrowIfCancellationRequested();
            PackagePaths.Check(directory);
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                ct.ThrowIfCancellationRequested();
                PackagePaths.Check(entry);
                // At most 50000 files and folders are examined before the store is rejected.
                if (++entries > 50000)
                    throw new PackageException("package_store_size");
                // Paths are compared with forward slashes, as the manifest writes them.
                var relative = Path.GetRelativePath(content, entry).Replace('\\', '/');
                if (Directory.Exists(entry)) {
                    if (!allowedDirectories.Contains(relative))
                        throw new PackageException("package_file_extra");
                    directories.Push(entry);
                    continue;
                }
                // A file seen twice (differing only in case) or absent from the manifest counts as
                // extra.
                if (!found.Add(relative) || !expected.TryGetValue(relative, out var file))
                    throw new PackageException("package_file_extra");
                await using var stream = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
                if (stream.Length != file.Bytes ||
                    Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant() != file.Sha256)
                    throw new PackageException("package_file_hash");
            }
        }
        // Each found file is a distinct manifest entry, so a lower count means some files are
        // missing.
        if (found.Count != expected.Count) throw new PackageException("package_file_missing");
    }

    /// <summary>
    /// Returns SHA-256 as lower-case hex, the same form the manifest digests are compared in.
    /// </summary>
    private static string Digest(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
