/*
 * Publishes a finished backup to a user-chosen folder and stages restores from a backup folder
 * into a fresh import copy. Each operation is driven by a journal whose state moves forward only
 * after the matching step has finished: ready, publishing, published for a backup, and planned,
 * copying, verified for an import. Both paths run through TransferContent, which copies file by
 * file through a work directory, writes the manifest last and then re-verifies the whole
 * destination. Verify checks a folder's manifest, optional owner file and exact file inventory.
 * Boundary is called with a named checkpoint after each persisted step.
 */
namespace LorroVel;

public sealed partial class CartridgeBackup
{
    /// <summary>
    /// Accepts a store-state entry only by the shape its id promises, and any unknown id throws.
    /// "hypervisor-urls" must be a string array of public URLs. "game-release-", "library-version-"
    /// and "ranking-" entries must parse as their types and agree with their own id.
    /// </summary>
    private static void ValidateStoreState(string id, string json)
    {
        if (id == "hypervisor-urls")
            foreach (var url in ReadLegacy<string[]>(json, true)) PublicUrl(url, true);
        else if (id.StartsWith("game-release-", StringComparison.Ordinal))
        {
            var release = ReadLegacy<StoreRelease>(json, true);
            // The id must name the release it holds: "game-release-abc" only accepts a release
            // whose TitleKey is "abc".
            if (id != "game-release-" + release.TitleKey) throw InvalidRestore();
            ValidateIdentity(release.SelectedSource);
        }
        else if (id.StartsWith("library-version-", StringComparison.Ordinal))
        {
            var versions = ReadLegacy<LibraryPackageVersion[]>(json, true);
            // The version list is capped at MaximumFiles entries, and a single null entry rejects
            // the whole list.
            if (versions.Length > MaximumFiles || versions.Any(p => p == null)) throw InvalidRestore();
        }
        else if (id.StartsWith("ranking-", StringComparison.Ordinal))
        {
            var ranking = ReadLegacy<StoreRanking>(json, true);
            // Period must be week, month or year and must also be the id's suffix. So
            // "ranking-week" holding a "month" ranking is rejected.
            if (ranking.Period is not ("week" or "month" or "year")
                || id != "ranking-" + ranking.Period || ranking.Urls == null
                || ranking.Urls.Length > MaximumFiles) throw InvalidRestore();
            PublicUrl(ranking.SourceUrl, true);
            foreach (var url in ranking.Urls) PublicUrl(url, true);
        }
        else throw InvalidRestore();
    }
    /// <summary>
    /// Returns the published folder path. Calling it again after success only re-verifies that
    /// folder. An interrupted publish continues only when resume is true and the same destination
    /// parent is reachable.
    /// </summary>
    public string Publish(
        string id,
        string destinationParent,
        bool resume = false,
        CancellationToken ct = default,
        Action<BackupCopyProgress>? progress = null)
    {
        ct.ThrowIfCancellationRequested();
        // One publish operation may inspect media after the live-store lease
        // has been released. Preventing competing publishers keeps pruning and
        // other destructive operation-directory cleanup away from that work.
        using var content = new PlayerDataDirectoryLease(Operation(id));
        // FileShare.None means a second publisher for the same id fails to open write.lock while
        // this call holds it. The lock is released when the method returns.
        using var writeLock = new FileStream(
            Path.Combine(Operation(id), "write.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var intent = Load(id);
        var status = Status(id);
        // Without a manifest the backup was never completed, so nothing is published.
        if (status.Manifest == null)
            throw new InvalidOperationException("Denne backup er ikke færdigbygget. Originaler og journal er bevaret.");
        // The destination name is derived from the id, e.g. parent "E:\" and id "abc" give
        // "E:\Cartridge-backup-abc". A resumed publish therefore lands on the same folder.
        var destination = CartridgeFolderValidation.Normalize(Path.Combine(destinationParent, "Cartridge-backup-" + id));
        // Network protected roots are only considered when the backup covers more than local
        // player data.
        RequireSeparateDestination(destination, status.Manifest.PlayerCoverage != "local_only");
        // The content is verified before the journal changes. The returned manifest drives the
        // transfer below.
        var manifest = Verify(Content(id), ct);
        var identity = ParentIdentity(destination);
        // The parent identity is stored on the first publish. A different drive mounted under the
        // same letter or path changes it and stops the publish.
        if (intent.DestinationIdentity != null && intent.DestinationIdentity != identity)
            throw new IOException("Destinationsdrevet eller mappen er udskiftet. Backup fortsætter ikke på en anden placering.");
        if (intent.Destination != null && !intent.Destination.Equals(destination, PathComparison))
            throw new InvalidOperationException("Backupjournalen bruger en anden destination. Den flyttes ikke automatisk.");
        // Already published: no copying, only a check that the destination still matches its
        // manifest.
        if (intent.State == "published")
        {
            Verify(destination, ct);
            return destination;
        }
        if (intent.State == "publishing" && !resume)
            throw new InvalidOperationException("Backupoverførslen blev afbrudt. Vælg bevidst Genoptag efter at have tilsluttet samme drev.");
        // Any state other than ready or publishing, including an unknown one, stops here.
        if (intent.State is not "ready" and not "publishing")
            throw new InvalidOperationException("Backupjournalen kræver gennemgang.");
        intent = intent with { State = "publishing", Destination = destination, DestinationIdentity = identity };
        // "publishing" is persisted before any byte is copied, so a crash mid-copy is seen on the
        // next call and requires resume.
        Persist(intent, replace: true);
        Boundary?.Invoke("backup_publish_planned");
        TransferContent(Content(id), destination, id, intent.ManifestHash, manifest, playerOnly: false,
            ct, progress);
        // Reached only after TransferContent has copied and verified the destination.
        intent = intent with { State = "published" };
        Persist(intent, replace: true);
        Boundary?.Invoke("backup_published");
        return destination;
    }
    // Stage only after every source byte and inventory relationship verifies.
    public BackupRestoreStage BeginRestore(string source, string destinationParent)
    {
        // The source is verified in full before anything is written. The import folder is named by
        // a fresh random id, so each call targets a new "Cartridge-import-<hex>" folder.
        source = CartridgeFolderValidation.Normalize(source);
        var manifest = Verify(source);
        var importId = Guid.NewGuid().ToString("N");
        var destination = CartridgeFolderValidation.Normalize(
            Path.Combine(destinationParent, "Cartridge-import-" + importId));
        RequireSeparateDestination(destination, includeNetworkSources: manifest.PlayerCoverage != "local_only");
        if (CartridgeFolderValidation.Overlaps(source, destination))
            throw new ArgumentException("Vælg en anden mappe til den verificerede importkopi.");
        // The journal stores the hash of the source manifest's bytes. ContinueRestore compares it
        // on every call to detect a changed backup.
        var import = new ImportIntent(1, importId, source, destination, manifest.BackupId,
            PlayerDataFormat.Hash(ReadHeld(Path.Combine(source, ManifestName), MaximumManifestBytes)),
            "planned", ParentIdentity(destination), DeviceOwned: false);
        // replace is false, so File.Move throws if an intent.json for this id already exists.
        PersistImport(import, false);
        Boundary?.Invoke("backup_import_planned");
        return ContinueRestore(importId);
    }
    /// <summary>
    /// Restores into a "content" folder inside this import's own operation directory under the
    /// device root, with a caller-chosen id. The source itself must lie outside the device root.
    /// </summary>
    public BackupRestoreStage BeginLocalRestore(
        string source,
        string importId,
        CancellationToken ct = default,
        Action<BackupCopyProgress>? progress = null)
    {
        ct.ThrowIfCancellationRequested();
        RequireId(importId);
        source = CartridgeFolderValidation.Normalize(source);
        if (CartridgeFolderValidation.Overlaps(source, _deviceRoot))
            throw new ArgumentException("Vælg backupkopien på USB eller en separat mappe.");
        ValidateDeviceImportSource(source);
        var content = Verify(source, ct);
        var operation = ImportOperation(importId);
        // A leftover file or directory with this id is never reused here. Resuming goes through
        // ContinueRestore.
        if (Directory.Exists(operation) || File.Exists(operation))
            throw new InvalidOperationException("Denne import findes allerede. Vælg bevidst Genoptag for en kendt kopi.");
        // Keep the parent verified throughout operation-directory creation and
        // first journal publish; afterwards the operation lease has the same role.
        using var parent = new PlayerDataDirectoryLease(Path.GetDirectoryName(operation)!, true);
        CartridgeSetup.CreateOwnedDirectory(operation);
        var destination = Path.Combine(operation, "content");
        // The same rules ReadImport enforces later are checked now, before the first journal
        // exists.
        ValidateDeviceImport(importId, source, destination);
        var import = new ImportIntent(1, importId, source, destination, content.BackupId,
            PlayerDataFormat.Hash(ReadHeld(Path.Combine(source, ManifestName), MaximumManifestBytes)),
            "planned", ParentIdentity(destination), DeviceOwned: true);
        PersistImport(import, false);
        Boundary?.Invoke("backup_import_planned");
        return ContinueRestore(importId, ct, progress);
    }
    /// <summary>
    /// Reads through ReadImport, so a malformed or unknown journal throws rather than returning a
    /// status.
    /// </summary>
    public BackupImportStatus ImportStatus(string importId)
    {
        var intent = ReadImport(importId);
        return new(importId, intent.State, intent.Destination);
    }
    private ImportIntent ReadImport(string importId)
    {
        var intent = PlayerDataFormat.Deserialize<ImportIntent>(ReadHeld(Path.Combine(ImportOperation(importId),
            "intent.json"), MaximumIntentBytes));
        // Only format 1, a matching id, a valid hash and the three import states are accepted.
        // Anything else is left for manual review.
        if (intent.FormatVersion != 1 || intent.ImportId != importId || !HashValid(intent.ManifestHash)
            || intent.State is not ("planned" or "copying" or "verified"))
            throw new InvalidDataException("Importjournalen kræver gennemgang.");
        RequireId(intent.BackupId);
        // Both Normalize results are discarded; the calls only make malformed stored paths throw.
        CartridgeFolderValidation.Normalize(intent.Source);
        CartridgeFolderValidation.Normalize(intent.Destination);
        // Device-owned imports must still point at their own content folder on every read, not
        // only when planned.
        if (intent.DeviceOwned) ValidateDeviceImport(importId, intent.Source, intent.Destination);
        return intent;
    }
    private void ValidateDeviceImport(string id, string source, string destination)
    {
        var expectedContent = Path.Combine(ImportOperation(id), "content");
        // The destination must be exactly "<operation>\content", compared case-insensitively on
        // Windows. The source must not overlap the device root.
        if (!destination.Equals(expectedContent, PathComparison)
            || CartridgeFolderValidation.Overlaps(source, _deviceRoot))
            throw new InvalidDataException("Den lokale import peger uden for sin egen arbejdsmappe.");
        PlaythroughLibrary.CheckPath(destination);
        if (NetworkPath(destination))
            throw new InvalidDataException("Importens arbejdsfiler skal ligge lokalt.");
    }
    private void ValidateDeviceImportSource(string source)
    {
        // Physical identity comparison runs only on Windows; elsewhere this check passes without
        // inspection.
        if (!OperatingSystem.IsWindows()) return;
        // The user can select a different drive letter or directory link for
        // Cartridge's own data. Normalized strings then hide the inode-backed
        // overlap that a transactional import must reject.
        using var identities = new MigrationFolderIdentities();
        if (MigrationFolderIdentities.Overlaps(identities.Describe(source), identities.Describe(_deviceRoot)))
            throw new InvalidDataException("Importkilden peger på arbejdsfilerne gennem en anden drevplacering.");
    }
    /// <summary>
    /// Resumes or completes a planned import. Order matters: take the lock, reread the journal,
    /// confirm the destination parent and source are unchanged, then copy and mark verified. Each
    /// call re-verifies the source, even when the import is already verified.
    /// </summary>
    public BackupRestoreStage ContinueRestore(
        string importId,
        CancellationToken ct = default,
        Action<BackupCopyProgress>? progress = null)
    {
        ct.ThrowIfCancellationRequested();
        var operation = ImportOperation(importId);
        // The lease plus exclusive write.lock keep a second ContinueRestore for the same id from
        // running at once.
        using var content = new PlayerDataDirectoryLease(operation);
        using var writeLock = new FileStream(
            Path.Combine(operation, "write.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var import = ReadImport(importId);
        if (import.DeviceOwned) ValidateDeviceImportSource(import.Source);
        // Compares against the identity captured when the import was planned.
        if (ParentIdentity(import.Destination) != import.DestinationIdentity)
            throw new IOException("Importdestinationen er udskiftet. Den gamle kopi og journal er bevaret.");
        if (CartridgeFolderValidation.Overlaps(import.Source, import.Destination))
            throw new InvalidDataException("Importkilden og destinationen indeholder hinanden.");
        if (OperatingSystem.IsWindows())
        {
            // A letter and an ordinary folder name can both point at one inode.
            // Reject that transactional loop before any byte transfer starts.
            using var identities = new MigrationFolderIdentities();
            if (MigrationFolderIdentities.Overlaps(identities.Describe(import.Source), identities.Describe(import.Destination)))
                throw new InvalidDataException("Importdestinationen peger ind i backupkilden gennem en anden drevplacering.");
        }
        var manifest = Verify(import.Source, ct);
        // Device-owned imports are skipped here, because their destination lies under the device
        // root, which RequireSeparateDestination always treats as protected.
        if (!import.DeviceOwned) RequireSeparateDestination(import.Destination, includeNetworkSources: manifest.PlayerCoverage != "local_only");
        // Both the backup id and the exact manifest bytes must match the plan. A re-created backup
        // with the same id but a different manifest is refused.
        if (manifest.BackupId != import.BackupId || PlayerDataFormat.Hash(ReadHeld(Path.Combine(import.Source,
            ManifestName), MaximumManifestBytes)) != import.ManifestHash)
            throw new IOException("Backupkilden er ændret. Importen fortsætter ikke med andre data.");
        // Already verified: only the destination is checked again and returned.
        if (import.State == "verified")
        {
            Verify(import.Destination, ct);
            return new(importId, import.Destination, manifest);
        }
        import = import with { State = "copying" };
        // "copying" is persisted before transfer, so an interruption resumes through
        // TransferContent's existing-file checks.
        PersistImport(import, true);
        Boundary?.Invoke("backup_import_copying");
        TransferContent(import.Source, import.Destination, importId, import.ManifestHash, manifest,
            playerOnly: false, ct, progress);
        import = import with { State = "verified" };
        // Marked verified only after TransferContent has verified the copied folder.
        PersistImport(import, true);
        Boundary?.Invoke("backup_import_verified");
        return new(importId, import.Destination, manifest);
    }
    private string ImportOperation(string id)
    {
        RequireId(id);
        // RequireId runs first, so every import path is built from a validated id under
        // "backup-imports".
        return Child(_deviceRoot, "backup-imports/" + id);
    }
    // A crash while replacing intent.json must not leave the only description
    // of an availability/resumption state half-written.
    private void PersistImport(ImportIntent intent, bool replace)
    {
        var path = Path.Combine(ImportOperation(intent.ImportId), "intent.json");
        using var parent = new PlayerDataDirectoryLease(Path.GetDirectoryName(path)!, true);
        // A fresh random suffix keeps concurrent or leftover pending files from colliding.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        WriteNew(temporary, PlayerDataFormat.Serialize(intent));
        // With replace false this is a create-only publish of the journal; with true it swaps the
        // journal in one move.
        File.Move(temporary, path, replace);
    }
    /// <summary>
    /// Windows paths compare case-insensitively; other systems compare exactly.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// Returns the full parent path on non-Windows systems and the physical identity of the parent
    /// on Windows. The parent is held under a lease while it is described.
    /// </summary>
    private static string ParentIdentity(string destination)
    {
        var parent = Path.GetDirectoryName(destination)!;
        using (new PlayerDataDirectoryLease(parent))
        {
            if (!OperatingSystem.IsWindows()) return Path.GetFullPath(parent);
            using var identities = new MigrationFolderIdentities();
            return identities.Describe(parent).Parent
                ?? throw new IOException("Destinationsmappen er utilgængelig.");
        }
    }
    private void RequireSeparateDestination(string destination, bool includeNetworkSources)
    {
        // Blank or unresolved roots are dropped, so on a system without ProgramFilesX86 that entry
        // simply does not apply.
        var protectedRoots = new[] {
            _deviceRoot, PlayerDataBinding.Location(_deviceRoot)?.Root,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            CartridgePaths.ApplicationRoot }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!).ToArray();
        if (protectedRoots.Any(p => CartridgeFolderValidation.Overlaps(p, destination)))
            throw new ArgumentException("Vælg en separat backupmappe uden for Spillerdata, Windows og Cartridges arbejdsfiler.");
        // A network destination is allowed only when network sources are also checked for overlap.
        if (!includeNetworkSources && NetworkPath(destination))
            throw new ArgumentException("Vælg USB eller en lokal mappe til offlinekopien. En netværksdestination kræver kontrol af de fælles placeringer.");
        if (OperatingSystem.IsWindows())
        {
            // SUBST, directory links, or different drive letters can reach one
            // inode without string overlap. Compare physical boundaries before
            // creating the backup destination or copying its contents.
            using var physical = new MigrationFolderIdentities();
            var target = physical.Describe(destination);
            // When network sources are excluded, network-located protected roots are left out of
            // the physical comparison too.
            if (protectedRoots.Where(p => includeNetworkSources || !NetworkPath(p))
                .Any(p => MigrationFolderIdentities.Overlaps(physical.Describe(p), target)))
                throw new ArgumentException("Backupdestinationen peger på beskyttede kildefiler gennem en anden drevplacering.");
        }
    }
    /// <summary>
    /// Copies payload files one at a time into destination, then the manifest, then verifies the
    /// result. Already present files are accepted only when they match their recorded description,
    /// so a repeated call continues where an earlier one stopped. playerOnly switches to the
    /// player-data subfolder, its own owner name and "cartridge.json" as the final file.
    /// </summary>
    private void TransferContent(string source, string destination, string operationId,
        string manifestHash, CartridgeBackupManifest manifest, bool playerOnly = false,
        CancellationToken ct = default, Action<BackupCopyProgress>? progress = null)
    {
        var ownerName = playerOnly ? PlayerImportOwnerName : OwnerName;
        var finalName = playerOnly ? "cartridge.json" : ManifestName;
        var manifestFiles = playerOnly ? RestoredPlayerFiles(manifest) : manifest.Files;
        if (playerOnly) source = Path.Combine(source, "Spillerdata");
        // For a full backup the manifest is described from the journal's hash and its current
        // on-disk length. A changed manifest then fails the comparison at the destination.
        var manifestFile = playerOnly
            ? manifestFiles.Single(p => p.Path == finalName)
            : new CurrentSaveFile(ManifestName, manifestHash,
                new FileInfo(Path.Combine(source, ManifestName)).Length);
        var payloads = manifestFiles.Where(p => p.Path != finalName).ToArray();
        var parent = Path.GetDirectoryName(destination)!;
        using var operationParent = new PlayerDataDirectoryLease(parent);
        var owner = new Owner(1, operationId, manifest.BackupId, manifestHash);
        // The owner file is written right after the folder is created. An existing folder without
        // a matching owner is never written into.
        if (!Directory.Exists(destination)) { CartridgeSetup.CreateOwnedDirectory(destination);
            Boundary?.Invoke("backup_destination_created");
            WriteNew(Path.Combine(destination, ownerName), PlayerDataFormat.Serialize(owner));
            Boundary?.Invoke("backup_destination_owned");
        }
        // A symlink or directory replacement must fail before file listing or
        // copying. The path lease then covers that exact validated directory.
        using var destinationLease = new PlayerDataDirectoryLease(destination);
        // A destination created by another operation, backup or manifest hash has a different
        // owner record and is refused.
        if (PlayerDataFormat.Deserialize<Owner>(ReadHeld(Path.Combine(destination, ownerName),
            MaximumIntentBytes)) != owner)
            throw new IOException("Destinationens ejerskab er ukendt. Eksisterende filer overskrives ikke.");
        // A stable operation work directory lets a disappeared drive resume by
        // content hash instead of recopying already verified payload files.
        var work = Path.Combine(parent, ".cartridge-transfer-" + operationId);
        if (!Directory.Exists(work)) { CartridgeSetup.CreateOwnedDirectory(work);
            WriteNew(Path.Combine(work, ownerName), PlayerDataFormat.Serialize(owner));
        }
        using var operationLease = new PlayerDataDirectoryLease(work);
        if (PlayerDataFormat.Deserialize<Owner>(ReadHeld(Path.Combine(work, ownerName),
            MaximumIntentBytes)) != owner)
            throw new IOException("Den afbrudte kopis arbejdsmappe kræver gennemgang.");
        using var operationWriteLock = new FileStream(Path.Combine(work, "write.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Only names this transfer will write, plus the owner file, may already exist in the
        // destination. Anything else stops the copy.
        RejectUnexpectedDestination(destination, payloads.Select(p => p.Path).Append(manifestFile.Path).Append(ownerName), ct);
        var totalFiles = payloads.Length + 1;
        // For example, payloads of 10, 20 and 30 bytes with a 5-byte manifest give 4 files and 65
        // bytes. Progress is reported after each file, including files that were already present.
        var totalBytes = payloads.Append(manifestFile).Sum(p => p.Bytes);
        var copiedFiles = 0;
        var copiedBytes = 0L;
        void Copied(CurrentSaveFile file)
        {
            copiedFiles++;
            copiedBytes += file.Bytes;
            progress?.Invoke(new BackupCopyProgress(copiedFiles, totalFiles, copiedBytes, totalBytes));
        }
        foreach (var file in payloads.Append(manifestFile))
        {
            ct.ThrowIfCancellationRequested();
            // The manifest is appended last, so this check runs after every payload is in place.
            // Only when the manifest is still missing must the inventory equal exactly the
            // payloads plus the owner file, sorted by ordinal path.
            if (file.Path == finalName && !File.Exists(Path.Combine(destination, finalName)))
            {
                // The completion marker is written last, only over an exact payload set.
                var staged = payloads.Append(Describe(Path.Combine(destination, ownerName), ownerName));
                if (!LegacyPlayerDataExport.Inventory(destination, ct)
                    .SequenceEqual(staged.OrderBy(p => p.Path, StringComparer.Ordinal)))
                    throw new IOException("Destinationsdata er ændret før færdigmarkeringen. Kopien er ikke publiceret.");
                if (!playerOnly) ValidatePortableContent(destination, manifest);
            }
            var target = Child(destination, file.Path);
            if (File.Exists(target))
            {
                // An existing target counts as copied only if its description matches the manifest
                // entry; otherwise both copies are left alone.
                if (Describe(target, file.Path, ct) != file) throw new IOException("En destinationsfil er ændret. Begge kopier er bevaret.");
                Copied(file);
                continue;
            }
            var id = Guid.NewGuid().ToString("N");
            // Take(2001) bounds the listing: more than 2000 leftover entries in the work folder
            // stop further attempts.
            if (Directory.EnumerateFileSystemEntries(work).Take(2001).Count() > 2000)
                throw new IOException("Mange afbrudte kopiforsøg er bevaret. Gennemgå dem før flere forsøg.");
            var intent = new Transfer(1, operationId, file.Path, id, "planned");
            var intentPath = Path.Combine(work, "transfer.json");
            var pending = intentPath + "." + id + ".pending";
            // The transfer record is replaced through a pending file, so transfer.json always
            // names one whole planned file.
            WriteNew(pending, PlayerDataFormat.Serialize(intent)); File.Move(pending, intentPath, true);
            Boundary?.Invoke("backup_file_planned");
            var partial = Path.Combine(work, id + ".partial");
            // Bytes go to a uniquely named partial file first, and a target name only ever appears
            // after the copy completes.
            CopyHeld(Child(source, file.Path), partial, file, ct);
            Boundary?.Invoke("backup_file_copied");
            using var targetLease = new PlayerDataDirectoryLease(Path.GetDirectoryName(target)!, true);
            // overwrite is false, so a file that appeared at the target in the meantime makes the
            // move fail instead of being replaced.
            File.Move(partial, target, false);
            Boundary?.Invoke("backup_file_published");
            Copied(file);
        }
        // Player-only copies are checked against the manifest entries plus the owner file. Full
        // backups go through Verify, which also checks the owner record.
        if (playerOnly)
            LegacyPlayerDataExport.Verify(destination,
                manifestFiles.Append(Describe(Path.Combine(destination, ownerName), ownerName))
                    .OrderBy(p => p.Path, StringComparer.Ordinal).ToArray());
        else
        {
            Verify(destination, ct);
        }
        Boundary?.Invoke("backup_destination_verified");
    }
    private static void RejectUnexpectedDestination(string destination, IEnumerable<string> paths,
        CancellationToken ct)
    {
        // Matching is case-insensitive, and files that are expected but absent are not reported
        // here.
        var expected = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in LegacyPlayerDataExport.Inventory(destination, ct))
            if (!expected.Contains(file.Path))
                throw new IOException("Destinationen indeholder fremmede filer. De er bevaret.");
    }
    /// <summary>
    /// Returns the manifest only if the folder holds exactly the listed files, its manifest and an
    /// optional valid owner file, each matching its description. An extra, missing or altered file
    /// throws.
    /// </summary>
    public static CartridgeBackupManifest Verify(string root, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested(); root = CartridgeFolderValidation.Normalize(root);
        // All reads happen through leases held for this graph. An external
        // rename or directory link cannot redirect later inventory or hashing.
        using var rootLease = new PlayerDataDirectoryLease(root);
        var manifest = ReadManifest(root);
        var manifestFile = Describe(Path.Combine(root, ManifestName), ManifestName);
        var actual = manifest.Files.Append(manifestFile).ToList();
        if (File.Exists(Path.Combine(root, OwnerName)))
        {
            var owner = PlayerDataFormat.Deserialize<Owner>(ReadHeld(Path.Combine(root, OwnerName), MaximumIntentBytes));
            RequireId(owner.OperationId);
            // The owner record must belong to this backup id and this exact manifest content.
            if (owner.FormatVersion != 1 || owner.BackupId != manifest.BackupId || owner.ManifestHash != manifestFile.Sha256)
                throw new InvalidDataException("Backupmappens ejerskab er ukendt.");
            actual.Add(Describe(Path.Combine(root, OwnerName), OwnerName));
        }
        // Inventory returns entries in ordinal path order, so the expected list is sorted the same
        // way before a sequence comparison.
        if (!LegacyPlayerDataExport.Inventory(root, ct).SequenceEqual(actual.OrderBy(p => p.Path, StringComparer.Ordinal)))
            throw new IOException("Backupfilernes indhold eller medlemskab er ændret.");
        // Runs only after membership and content have matched.
        ValidatePortableContent(root, manifest);
        return manifest;
    }
}
