/*
 * Restores a backup into a new player-data folder and makes it the active data binding on this PC,
 * and separately forks a verified backup into a standalone copy for Alpha installs. Activation can
 * be resumed after an interruption. An intent file records each step (planned, copying, copied,
 * completed) before the next one starts, and the runtime location file is written only after
 * completed, so ActivationStatus reports "active" only when both agree. A new activation needs a
 * device with no binding, no earlier player choice, empty data folders and empty known database
 * tables. On Alpha installs activation also needs the fork that ForkForAlpha writes; the fork
 * record is written last and is re-verified on every read.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed partial class CartridgeBackup
{
    /// <summary>
    /// Name of the manifest at the root of a backup content folder. Its bytes are hashed to tie
    /// owner records and Alpha fork records to one exact manifest.
    /// </summary>
    public const string ManifestName = "cartridge-backup.json";
    private const string PlayerImportOwnerName = ".cartridge-player-import-owner.json";
    public const int MaximumFiles = 100_000;
    /// <summary>
    /// Size cap used when a manifest is read back to hash it.
    /// </summary>
    internal const int MaximumManifestBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Size cap for the small JSON records handled here: activation intents, owner records, Alpha
    /// fork records and the location file.
    /// </summary>
    private const int MaximumIntentBytes = 64 * 1024;
    private readonly string _deviceRoot, _storageRoot;
    private const int MaximumMetadataBytes = 64 * 1024 * 1024;
    private const string OwnerName = ".cartridge-backup-owner.json";

    /// <summary>
    /// Returns null when the import has no intent. Otherwise it reports "active" only when the
    /// intent is completed and the runtime location names exactly this import, library and
    /// activation id. In that case the root comes from the live player binding; otherwise the
    /// intent's own state and root are returned.
    /// </summary>
    public BackupRestoreActivation? ActivationStatus(string importId)
    {
        string path = CartridgeRuntimeData.ActivationPath(_deviceRoot, importId);
        RequireId(importId);
        if (!File.Exists(path)) return null;
        var reservation = ReadActivation(importId);
        bool active = CartridgeRuntimeData.Location(_deviceRoot) == new CartridgeRuntimeLocation(1, reservation.ImportId, reservation.LibraryId, reservation.Id) &&
            reservation.State == "completed";
        return new(importId, reservation.Id, active ? "active" : reservation.State,
            active ? PlayerDataBinding.Location(_deviceRoot).Root : reservation.Root, reservation.LibraryId);
    }

    /// <summary>
    /// Reads the intent under the 64 KiB cap and validates it. An intent whose ImportId differs
    /// from the requested id is rejected, so a file placed in another import's folder cannot be
    /// resumed as that import.
    /// </summary>
    private RestoreActivationIntent ReadActivation(string importId)
    {
        var value = PlayerDataFormat.Deserialize<RestoreActivationIntent>(
            ReadHeld(CartridgeRuntimeData.ActivationPath(_deviceRoot, importId), MaximumIntentBytes));
        CartridgeRuntimeData.ValidateActivation(value);
        if (value.ImportId != importId) throw InvalidRestore();
        return value;
    }
    /// <summary>
    /// The first write of a new plan passes replace as false; every later state change passes true.
    /// </summary>
    private void PersistActivation(RestoreActivationIntent value, bool replace) =>
        CartridgeSetup.Durable(CartridgeRuntimeData.ActivationPath(_deviceRoot, value.ImportId), value,
            replace, MaximumIntentBytes);

    /// <summary>
    /// writersStopped is the caller's confirmation, and nothing is touched without it. A directory
    /// lease on the import folder and prepare.lock opened with FileShare.None keep two activations
    /// of the same import apart. A call either resumes an existing intent or plans a new one, and
    /// then both paths run the shared tail below.
    /// </summary>
    public BackupRestoreActivation ActivateRestoreAfterWritersStopped(string importId, string destinationParent,
        bool writersStopped, bool resume = false)
    {
        RequireId(importId);
        if (!writersStopped) throw new InvalidOperationException("Luk spil og skrivende jobs, før gendannelsen aktiveres.");
        using var preparationLock = new PlayerDataDirectoryLease(ImportOperation(importId));
        using var exclusive = new FileStream(Path.Combine(ImportOperation(importId), "prepare.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        destinationParent = CartridgeFolderValidation.Normalize(destinationParent);
        // On Alpha installs the destination must pass the Alpha player-root check, and the import
        // must already have a verified Alpha fork.
        if (RalnodorInstallation.Current.IsAlpha)
        {
            AlphaDataIsolation.PlayerRoot(destinationParent);
            if (ReadAlphaFork(importId) is null)
                throw new InvalidOperationException("Kopiér først backupen som et selvstændigt Alpha-bibliotek.");
            Directory.CreateDirectory(destinationParent);
        }
        RestoreActivationIntent intent;
        // An existing intent fixes the destination parent, and resuming elsewhere is refused. If a
        // runtime location is already bound, the call succeeds only for this same activation with
        // a completed intent. A repeated call after success therefore returns "active" without
        // copying again. An unfinished intent without resume set to true is refused.
        if (File.Exists(CartridgeRuntimeData.ActivationPath(_deviceRoot, importId)))
        {
            intent = ReadActivation(importId);
            if (!Path.GetDirectoryName(intent.Root).Equals(destinationParent, PathComparison))
                throw new IOException("Genoptag på den oprindeligt valgte placering.");
            var desired = new CartridgeRuntimeLocation(1, importId, intent.LibraryId, intent.Id);
            if (CartridgeRuntimeData.Location(_deviceRoot) is { } active)
            {
                if (active != desired || intent.State != "completed") throw new IOException("En anden eller uafsluttet databinding kræver gennemgang.");
                CartridgeRuntimeData.Root(_deviceRoot);
                return new(importId, intent.Id, "active", PlayerDataBinding.Location(_deviceRoot).Root, intent.LibraryId);
            }
            if (!resume) throw new InvalidOperationException("En tidligere aktivering afventer. Vælg bevidst Genoptag; alle kopier er bevaret.");
        }
        else
        {
            // New plan: the device must hold no player data and the preparation must be verified.
            // The destination gets a fresh id, so a parent P yields P/Cartridge-spillerdata-
            // followed by 32 hex digits. The setup choice must keep its folders apart from the
            // device root, both by path and physically.
            RequireUnboundRestoreDevice();
            var preparation = ReadPreparation(importId);
            if (preparation.State != "prepared") throw new InvalidOperationException("Klargør og verificér gendannelsen først.");
            VerifyPreparedRuntime(preparation);
            var id = Guid.NewGuid().ToString("N");
            string destination = CartridgeFolderValidation.Normalize(Path.Combine(destinationParent, "Cartridge-spillerdata-" + id));
            RequireSeparateDestination(destination, true);
            var setup = new CartridgeSetup(_deviceRoot);
            var before = setup.Status();
            if (before.Activation == "requested")
                throw new InvalidOperationException("Afslut først den allerede godkendte opsætningsgenstart.");
            var prepared = new PlayerDataIndex(Path.Combine(PreparedRuntime(importId), PlayerDataBinding.IndexName(preparation.LibraryId)), false);
            var choice = CartridgeSetup.RestoredChoice(before,
                new(PlayerDataFormat.Version, preparation.LibraryId, destination, PlayerDataBinding.IndexName(preparation.LibraryId)), prepared);
            CartridgeFolderValidation.Separate(choice.Folders, _deviceRoot);
            CartridgeFolderValidation.SeparatePhysical(choice.Folders, _deviceRoot);
            // The intent records the parent's identity, the inventory hash and a hash of the setup
            // status taken before planning. Later steps compare against these values.
            intent = new(1, id, importId, preparation.LibraryId, destination, ParentIdentity(destination),
                preparation.InventoryHash, "planned", PlayerDataFormat.Hash(PlayerDataFormat.Serialize(before)), choice);
            CartridgeRuntimeData.ValidateActivation(intent);
            PersistActivation(intent, false);
            // Boundary, when set, is called with a named step after each durable transition.
            Boundary?.Invoke("restore_activation_planned");
        }
        // Every check below runs again on resume, because things may change between runs. A new
        // binding, a swapped drive (different parent identity), or a changed library id or
        // inventory hash stops the activation.
        using var destinationLease = new PlayerDataDirectoryLease(destinationParent);
        RequireUnboundRestoreDevice();
        RequireSeparateDestination(intent.Root, true);
        if (ParentIdentity(intent.Root) != intent.ParentIdentity) throw new IOException("Spillerdata-drevet er udskiftet. Begge kopier er bevaret.");
        var current = ReadPreparation(importId);
        if (current.State != "prepared" || current.LibraryId != intent.LibraryId ||
            current.InventoryHash != intent.InventoryHash) throw InvalidRestore();
        VerifyPreparedRuntime(current);
        var restore = VerifiedRestore(importId);
        if (restore.Manifest.LibraryId != intent.LibraryId) throw InvalidRestore();
        // Copying runs for both planned and copying, so a run interrupted mid-copy repeats the
        // whole transfer. An intent already copied or completed skips straight to verification.
        if (intent.State is "planned" or "copying")
        {
            intent = intent with { State = "copying" }; PersistActivation(intent, true);
            Boundary?.Invoke("restore_activation_copying");
            TransferContent(restore.Root, intent.Root, intent.Id, current.ManifestHash, restore.Manifest, true, default, null);
            intent = intent with { State = "copied" }; PersistActivation(intent, true);
            Boundary?.Invoke("restore_activation_copied");
        }
        // The copy is verified against its owner record and manifest before the setup choice is
        // published. Completed is persisted before the location file is written.
        VerifyRestoredPlayerRoot(intent, restore.Manifest, current.ManifestHash);
        new CartridgeSetup(_deviceRoot).PublishRestoredChoice(intent.BeforeSetupHash, intent.Setup);
        Boundary?.Invoke("restore_activation_setup");
        intent = intent with { State = "completed" }; PersistActivation(intent, true);
        Boundary?.Invoke("restore_activation_committed");
        var location = new CartridgeRuntimeLocation(1, importId, intent.LibraryId, intent.Id);
        string locationPath = CartridgeRuntimeData.LocationPath(_deviceRoot);
        // The location file is the last step and is created with replace as false. If a binding
        // appeared meanwhile, the call stops and leaves both in place.
        if (File.Exists(locationPath)) throw new IOException("En anden lokal databinding er opstået. Begge valg er bevaret.");
        CartridgeSetup.Durable(locationPath, location, false, MaximumIntentBytes);
        Boundary?.Invoke("restore_activation_bound");
        CartridgeRuntimeData.Root(_deviceRoot);
        return new(importId, intent.Id, "active", intent.Root, intent.LibraryId);
    }
    /// <summary>
    /// Keeps only manifest entries under Spillerdata/ and strips that 12-character prefix, so
    /// "Spillerdata/a/b.json" becomes "a/b.json", relative to the restored player root.
    /// </summary>
    private static CurrentSaveFile[] RestoredPlayerFiles(CartridgeBackupManifest manifest) =>
        manifest.Files.Where(p => p.Path.StartsWith("Spillerdata/", StringComparison.Ordinal))
            .Select(p => p with { Path = p.Path[12..] }).ToArray();
    /// <summary>
    /// The owner file in the restored root must equal version 1 with this activation id, backup id
    /// and manifest hash. Then the expected list is built from the player files plus the owner file
    /// itself, sorted ordinally, and checked against the folder.
    /// </summary>
    private static void VerifyRestoredPlayerRoot(RestoreActivationIntent intent, CartridgeBackupManifest manifest, string manifestHash)
    {
        string owner = Path.Combine(intent.Root, PlayerImportOwnerName);
        var expected = new Owner(1, intent.Id, manifest.BackupId, manifestHash);
        if (PlayerDataFormat.Deserialize<Owner>(ReadHeld(owner, MaximumIntentBytes)) != expected) throw InvalidRestore();
        var files = RestoredPlayerFiles(manifest)
            .Append(Describe(owner, PlayerImportOwnerName)).OrderBy(p => p.Path, StringComparer.Ordinal).ToArray();
        LegacyPlayerDataExport.Verify(intent.Root, files);
    }
    /// <summary>
    /// Refuses import onto a PC that already holds player data in any form: a runtime or player
    /// binding, an earlier profile or players choice file, a non-empty data folder, or a known
    /// database table with rows.
    /// </summary>
    private void RequireUnboundRestoreDevice()
    {
        if (CartridgeRuntimeData.Location(_deviceRoot) is not null || PlayerDataBinding.Location(_deviceRoot) is not null)
            throw new InvalidOperationException("Denne pc har allerede aktive spillerdata. Sammenfletning kræver et særskilt valg; originaler og lokale saves er bevaret.");
        foreach (string choice in new[] { "active-profile.json", "active-players.json" })
            if (File.Exists(Path.Combine(_deviceRoot, choice)))
                throw new InvalidOperationException("Et tidligere spillervalg kræver gennemgang før import. Det er bevaret.");
        // Each folder is enumerated while a lease on it is held. A folder that is missing, or
        // present but empty, passes.
        foreach (string component in new[] { "current-player-data", "current-save-workspaces", "profiles", "metadata",
            "dlc", "trailers", "Saved Games", "profile-saves", "save-transfer", "saves", "playthrough-state", "player-groups", "music" })
        {
            string path = Path.Combine(_deviceRoot, component);
            PlaythroughLibrary.CheckPath(path);
            if (Directory.Exists(path))
            {
                using var lease = new PlayerDataDirectoryLease(path);
                if (Directory.EnumerateFileSystemEntries(path).Any())
                    throw new InvalidOperationException("Denne pc indeholder lokale valg eller saves, som skal gennemgås før import.");
            }
        }
        // Each tuple is a database file, the tables it may contain and an optional full-text table
        // name. A missing file passes. An unknown table name fails, and every known table must be
        // empty.
        var storage = new[]
        {
            ("catalog.sqlite", CatalogTables.Select(p => p.Name).ToArray(), default(string)),
            ("store.sqlite", StoreTables.Select(p => p.Name).Concat(new[] { "patches", "events", "store_search" }).ToArray(), "store_search"),
            ("information.sqlite", InformationTables.Select(p => p.Name).Concat(new[] { "refresh_retry", "local_providers", "names" }).ToArray(), "names"),
            ("library.sqlite", LibraryTables.Select(p => p.Name).Append("image_blobs").ToArray(), default(string)),
            ("profiles.sqlite", new[] { "profiles", "groups", "group_members" }, default(string)),
            ("sessions.sqlite", new[] { "sessions", "effects", "playtime" }, default(string))
        };
        foreach (var (name, tables, search) in storage)
        {
            string path = Path.Combine(_deviceRoot, name);
            PlaythroughLibrary.CheckPath(path);
            if (!File.Exists(path)) continue;
            using var migration = new MigrationReadFile(path, true);
            using var database = ReadDatabase(path);
            // LIMIT 257 is one row past the 256-table cap. That lets the check below detect an oversized
            // schema without reading every name.
            using var found = database.CreateCommand(); found.CommandText = "SELECT name FROM sqlite_master WHERE type='table' LIMIT 257";
            var names = new List<string>(); using (var reader = found.ExecuteReader()) while (reader.Read()) names.Add(reader.GetString(0));
            if (names.Count > 256) throw InvalidRestore();
            // For a search table, the auxiliary tables named after it with _data, _idx, _content,
            // _docsize or _config are skipped, e.g. store_search_data. The search table itself is
            // still checked for rows.
            var auxiliary = search is null ? [] : new[] { "data", "idx", "content", "docsize", "config" }
                .Select(p => search + "_" + p).ToArray();
            foreach (string table in names)
            {
                if (table == "sqlite_sequence" || auxiliary.Contains(table, StringComparer.Ordinal)) continue;
                // Only table names from the known lists get past this check. Those names are then
                // used inside the quoted identifier below.
                if (!tables.Contains(table, StringComparer.Ordinal))
                    throw new InvalidOperationException("En eksisterende database har et ukendt skema. Den og importkopien er bevaret til gennemgang.");
                // EXISTS with LIMIT 1 stops at the first row, so a large table is not counted in
                // full.
                using var count = database.CreateCommand(); count.CommandText = "SELECT EXISTS(SELECT 1 FROM \"" + table + "\" LIMIT 1)";
                if (Convert.ToInt64(count.ExecuteScalar()) != 0)
                    throw new InvalidOperationException("Denne pc indeholder personlige data. Importkopien aktiveres ikke oven på dem.");
            }
        }
    }
    private string AlphaForkPath(string id) => Path.Combine(ImportOperation(id), "alpha-fork.json");
    /// <summary>
    /// Returns null when no fork record exists. Otherwise the fork content is verified, and the
    /// record must be version 1, name this import, match the content manifest's library id and
    /// carry the hash of the manifest bytes on disk.
    /// </summary>
    private BackupRestoreStage? ReadAlphaFork(string id)
    {
        if (!File.Exists(AlphaForkPath(id))) return null;
        var value = PlayerDataFormat.Deserialize<AlphaFork>(ReadHeld(AlphaForkPath(id), MaximumIntentBytes));
        string root = Path.Combine(ImportOperation(id), "alpha-content");
        var manifest = Verify(root);
        if (value.FormatVersion != 1 || value.ImportId != id || value.LibraryId != manifest.LibraryId ||
            value.ManifestHash != PlayerDataFormat.Hash(ReadHeld(Path.Combine(root, ManifestName), MaximumManifestBytes)))
            throw InvalidRestore();
        return new(id, root, manifest);
    }
    /// <summary>
    /// Uses the running installation; the internal overload takes the profile explicitly.
    /// </summary>
    public BackupRestoreStage ForkForAlpha(string importId, bool includePlayers) =>
        ForkForAlpha(importId, includePlayers, RalnodorInstallation.Current);
    /// <summary>
    /// Builds an independent copy under the import folder, with its own library id and a new
    /// manifest. A fork that is already recorded is returned as it is. Including players needs a
    /// backup whose coverage is source_and_local.
    /// </summary>
    internal BackupRestoreStage ForkForAlpha(string importId, bool includePlayers, RalnodorInstallationProfile installation)
    {
        if (!installation.IsAlpha) throw new InvalidOperationException("alpha_copy_only");
        if (ReadAlphaFork(importId) is { } existing) return existing;
        var restore = VerifiedRestore(importId);
        if (includePlayers && restore.Manifest.PlayerCoverage != "source_and_local")
            throw new InvalidOperationException("Profiler og testsaves kræver en komplet eksport af de fælles spillerdata. Lokale pending-journaler kopieres aldrig til Alpha.");
        string content = Path.Combine(ImportOperation(importId), "alpha-content");
        CartridgeSetup.CreateOwnedDirectory(content);
        var library = Guid.NewGuid().ToString("N");
        // Local progress files are never copied. Without players, Spillerdata and Bibliotek/Music
        // are left out as well. The player index and tombstones are skipped here and rewritten
        // below for the fork's library id.
        foreach (var file in restore.Manifest.Files)
        {
            if (file.Path.StartsWith("Lokale fremskridt/", StringComparison.Ordinal)) continue;
            if (!includePlayers && (file.Path.StartsWith("Spillerdata/", StringComparison.Ordinal) ||
                file.Path.StartsWith("Bibliotek/Music/", StringComparison.Ordinal))) continue;
            if (file.Path is "Spillerdata/cartridge.json" or "Spillerdata/.cartridge/tombstones.json") continue;
            string destination = Child(content, file.Path);
            // Player settings files are copied with Values cleared. Spillerdata is skipped when
            // players are excluded, so this branch runs only when players are included.
            if (file.Path.StartsWith("Spillerdata/", StringComparison.Ordinal) &&
                file.Path.EndsWith("/indstillinger.json", StringComparison.Ordinal))
            {
                var settings = PlayerDataFormat.Deserialize<PlayerSettingsDocument>(ReadHeld(Child(restore.Root, file.Path)));
                WriteNew(destination, PlayerDataFormat.Serialize(settings with { Values = null }));
            }
            else if (!includePlayers && file.Path == "Bibliotek/Databaser/catalog/profile_history.json")
            {
                var history = PlayerDataFormat.Deserialize<BackupMetadataTable>(ReadHeld(Child(restore.Root, file.Path), MaximumMetadataBytes));
                WriteNew(destination, PlayerDataFormat.Serialize(history with { Rows = [] }));
            }
            else CopyHeld(Child(restore.Root, file.Path), destination, file);
        }
        // With players, the index is copied with the new GUID as library id. Without players, a
        // fresh player library named Alpha is initialized from a seed index, and its scanned
        // library id replaces the GUID.
        if (includePlayers)
        {
            var index = PlayerDataFormat.Deserialize<PlayerLibraryDocument>(ReadHeld(Child(restore.Root, "Spillerdata/cartridge.json")));
            WriteNew(Child(content, "Spillerdata/cartridge.json"), PlayerDataFormat.Serialize(index with { LibraryId = library }));
        }
        else
        {
            var seed = new PlayerDataIndex(Path.Combine(ImportOperation(importId), "alpha-seed-index.sqlite"), initialize: true);
            var files = new PlayerDataFiles(Path.Combine(content, "Spillerdata"), seed);
            files.Initialize("Alpha"); library = files.Scan().LibraryId;
        }
        // Tombstone entries are kept only when players are copied, and the file is always
        // rewritten with the fork's library id.
        var tombstones = includePlayers
            ? PlayerDataFormat.Deserialize<PlayerTombstonesDocument>(ReadHeld(Child(restore.Root, "Spillerdata/.cartridge/tombstones.json"))).Entries
            : [];
        WriteNew(Child(content, "Spillerdata/.cartridge/tombstones.json"), PlayerDataFormat.Serialize(new PlayerTombstonesDocument(PlayerDataFormat.Version, library, tombstones)));
        var inventory = LegacyPlayerDataExport.Inventory(content);
        // Missing assets are always carried over, but missing remote saves only when players are
        // included.
        var missing = restore.Manifest.Missing.Where(p => p.Kind == "asset" || includePlayers && p.Kind == "remote_save").ToArray();
        var manifest = new CartridgeBackupManifest(1, Guid.NewGuid().ToString("N"), library, DateTimeOffset.UtcNow,
            "source_and_local", [], missing, inventory);
        // The manifest is verified before the fork record is written, and the record comes last.
        // ReadAlphaFork therefore finds a record only once content and manifest are complete, and
        // the final read verifies everything again.
        WriteNew(Path.Combine(content, ManifestName), PlayerDataFormat.Serialize(manifest)); Verify(content);
        WriteNew(AlphaForkPath(importId), PlayerDataFormat.Serialize(new AlphaFork(1, importId, library,
            PlayerDataFormat.Hash(ReadHeld(Path.Combine(content, ManifestName), MaximumManifestBytes)), includePlayers)));
        return ReadAlphaFork(importId);
    }
}
