/*
 * Builds a checked, journaled backup of player data and local save journals in a per-operation
 * folder under the device root. PrepareAfterWritersStopped creates the operation folder and an
 * intent journal. It then moves that journal from planned to building to ready while copying
 * documents, save files and SQLite snapshots into a content folder, and marks the journal
 * needs_review on failure. ReadLocalSaves gathers pending local saves from the outbox database and
 * the operations folder, then follows their ancestor links. SnapshotDatabase copies a database
 * through SQLite's backup API while holding its companion files. Status re-reads the journal and,
 * once it is ready, compares the manifest with the recorded hash.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed partial class CartridgeBackup
{
    /// <summary>
    /// The caller must confirm that writers are stopped. A supplied operationId must be a lowercase
    /// GUID in "N" format that has never been used. The manifest is returned only after the journal
    /// has been persisted as ready.
    /// </summary>
    public CartridgeBackupManifest PrepareAfterWritersStopped(bool writersStopped, bool includeSharedPlayerData,string? operationId=null)
    {
        if(!writersStopped)throw new InvalidOperationException("Luk spil og skrivende jobs, før du laver backup.");
        var location=PlayerDataBinding.Location(_deviceRoot)??throw new InvalidOperationException("Afslut først opsætningen af spillerdata.");
        // An existing folder or file with this id makes the call fail instead of overwriting, so
        // an earlier attempt's copy and journal are kept.
        var id=operationId??Guid.NewGuid().ToString("N");RequireId(id);if(Directory.Exists(Operation(id))||File.Exists(Operation(id)))throw new InvalidOperationException("Denne backupidentitet findes allerede. Den tidligere kopi og journal er bevaret.");
        // The parent directory lease is held while the operation folder is created and the first
        // intent is written with replace false. The planned journal therefore exists before any
        // content is copied.
        var intent=new Intent(1,id,location.LibraryId,"planned",null,null,null);using(new PlayerDataDirectoryLease(Path.GetDirectoryName(Operation(id))!,true)){Boundary?.Invoke("backup_before_operation_create");CartridgeSetup.CreateOwnedDirectory(Operation(id));Persist(intent,false);}Boundary?.Invoke("backup_planned");
        // write.lock is opened with FileShare.None and held until the method returns, so a second
        // open of this operation's lock file fails while the backup is being built.
        using var operationLease=new PlayerDataDirectoryLease(Operation(id),false);using var owner=new FileStream(Path.Combine(Operation(id),"write.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // If anything below throws and the stored journal still says planned or building, it is
        // rewritten as needs_review before the exception is rethrown.
        try
        {
            // From here on Persist replaces intent.json, overwriting the planned state written
            // above.
            intent=intent with{State="building"};Persist(intent,true);Boundary?.Invoke("backup_building");
            var content=Content(id);using var capture=new PlayerDataDirectoryLease(content,true);
            var recovery=Path.Combine(Operation(id),"private-snapshots");using var recoveryLease=new PlayerDataDirectoryLease(recovery,true);
            // The index is read from a copy placed in private-snapshots rather than from the live
            // database. A copy belonging to another library is rejected.
            var index=new PlayerDataIndex(SnapshotDatabase(PlayerDataBinding.IndexPath(_deviceRoot,location),recovery,"player-index.sqlite"),false);
            if(index.State().LibraryId!=location.LibraryId)throw new InvalidDataException("Den lokale kopi tilhører andre spillerdata.");
            var files=new PlayerDataFiles(location.Root,index);
            // With shared data the live player root is scanned. Otherwise the index's cached
            // documents are used and shared_data_unavailable is recorded as missing.
            var snapshot=includeSharedPlayerData?files.Scan():CachedSnapshot(index,location.LibraryId);
            if(snapshot.LibraryId!=location.LibraryId)throw new InvalidDataException("Spillerroden tilhører et andet bibliotek.");
            var missing=new List<BackupMissing>();if(!includeSharedPlayerData)missing.Add(new("shared_data_unavailable","Spillerdata"));var saves=ReadLocalSaves(recovery,location.LibraryId);
            // Counts each document once plus the progress files of every playthrough and every
            // local save file, and reserves 2 entries under MaximumFiles for the manifest and the
            // tombstones file written later.
            if(snapshot.Documents.Length+snapshot.Documents.Where(p=>p.Kind=="playthrough").Sum(p=>PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(p.Json).Progress.Sum(q=>(long)q.Files.Length))+saves.Sum(p=>(long)p.Intent.Files.Length)>MaximumFiles-2L)throw new InvalidDataException("Savesættet er for stort til en samlet backup.");
            // Only saves that have files are keyed by playthrough id. ToDictionary throws if two
            // such saves share a playthrough, which aborts the backup.
            var saveGroups=saves.Where(p=>p.Intent.Files.Length!=0).ToDictionary(p=>p.PlaythroughId,StringComparer.Ordinal);
            foreach(var document in snapshot.Documents)
            {
                // Each document must round-trip: parsing its path and JSON again must give an
                // equal record.
                if(PlayerDataFormat.Parse(document.RelativePath,document.Json)!=document)throw new InvalidDataException("Den lokale metadataoversigt er inkonsistent.");
                WriteNew(Child(capture,"Spillerdata/"+document.RelativePath),document.Json);
                if(document.Kind=="playthrough"){
                    var playthrough=PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
                    // The folder is the document path up to its last slash, for example
                    // "a/b/playthrough.json" gives "Spillerdata/a/b". Progress files sit under
                    // folder/SavePath/file path.
                    var folder="Spillerdata/"+document.RelativePath[..document.RelativePath.LastIndexOf('/')];
                    foreach(var local in playthrough.Progress)foreach(var file in local.Files)
                        {var source=folder+"/"+local.SavePath+"/"+file.Path;
                            // Without shared data, a file is taken from a local save only when
                            // that save's first progress entry has the same id and files
                            // fingerprint as this entry. Anything else is recorded as a missing
                            // remote_save.
                            if(includeSharedPlayerData)CopyHeld(files.Child(document.RelativePath[..document.RelativePath.LastIndexOf('/')]+"/"+local.SavePath+"/"+file.Path),Child(capture,source),file);
                            else if(saveGroups.TryGetValue(playthrough.Id,out var save)&&PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(save.Intent.Payload).Progress[0] is {} progress&&progress.Id==local.Id&&PlayerSaveOutbox.FilesFingerprint(progress.Files)==PlayerSaveOutbox.FilesFingerprint(local.Files))
                                CopyLocalIfPresent(save.Intent,file,capture,source,missing,"remote_save");
                            else missing.Add(new("remote_save",source));
                            // Caps the missing list, because with shared data unavailable every
                            // progress file can land in it.
                            if(missing.Count>MaximumFiles)throw new InvalidDataException("Backupoversigten er for stor.");
                        }
                }
            }
            // Tombstones come from the same snapshot as the documents, so both describe one point
            // in time.
            WriteNew(Child(capture,"Spillerdata/.cartridge/tombstones.json"),PlayerDataFormat.Serialize(snapshot.Tombstones));
            // Each save goes under "Lokale fremskridt/<operationId>" with its intent.json.
            // Journal-only ancestors get only the intent and no payload files.
            foreach(var save in saves)
            {
                var target="Lokale fremskridt/"+save.Intent.OperationId;
                WriteNew(Child(capture,target+"/intent.json"),PlayerDataFormat.Serialize(save.Intent));
                if(!save.JournalOnly)foreach(var file in save.Intent.Files)CopyLocalIfPresent(save.Intent,file,capture,target+"/Saves/"+file.Path,missing,"local_save");
            }
            // Only library, playthrough and episode document paths are passed on.
            CaptureMetadata(capture,recovery,missing,snapshot.Documents.Where(p=>p.Kind is "library" or "playthrough" or "episode").Select(p=>p.RelativePath).ToArray(),includeSharedPlayerData);
            Boundary?.Invoke("backup_content_copied");
            // Only a live scan can be compared afterwards. A changed fingerprint or tombstone hash
            // means the data moved during copying, so the backup fails.
            if(includeSharedPlayerData)
            {
                var after=files.Scan();
                if(after.Fingerprint!=snapshot.Fingerprint||PlayerDataFormat.Hash(PlayerDataFormat.Serialize(after.Tombstones))!=PlayerDataFormat.Hash(PlayerDataFormat.Serialize(snapshot.Tombstones)))
                    throw new IOException("Fælles spillerdata blev ændret under backup. Start en ny backup, når skriverne er stoppet.");
            }
            // The inventory is taken before the manifest file exists, so the manifest does not
            // list itself.
            var inventoryBeforeManifest=LegacyPlayerDataExport.Inventory(capture);
            var manifest=new CartridgeBackupManifest(1,id,location.LibraryId,DateTimeOffset.UtcNow,includeSharedPlayerData?"source_and_local":"local_only",saves.Select(p=>new BackupLocalHead(p.Intent.OperationId,p.PlaythroughId,p.IsHead,p.JournalOnly)).ToArray(),missing.ToArray(),inventoryBeforeManifest);
            // The size limit is checked before writing, so an oversized manifest never reaches the
            // content folder.
            var manifestJson=PlayerDataFormat.Serialize(manifest);if(Encoding.UTF8.GetByteCount(manifestJson)>MaximumManifestBytes)throw new InvalidDataException("Backupoversigten er for stor.");WriteNew(Path.Combine(capture,ManifestName),manifestJson);Verify(capture);
            // The manifest hash stored in the ready journal is what Status later compares against
            // the manifest file.
            Boundary?.Invoke("backup_verified");intent=intent with{State="ready",ManifestHash=PlayerDataFormat.Hash(manifestJson)};Persist(intent,true);Boundary?.Invoke("backup_ready");return manifest;
        }
        catch
        {if(Load(id).State is "planned" or "building")Persist(intent with{State="needs_review"},true);throw;}
    }
    /// <summary>
    /// Accepts the index's documents only if their count is within the limit and each one
    /// round-trips. Zero library documents fall through to the rebuild error, and more than one
    /// makes SingleOrDefault throw. The fingerprint hashes the documents' Sha256 values joined by
    /// newlines, in index order.
    /// </summary>
    private static PlayerDataSnapshot CachedSnapshot(PlayerDataIndex index,string library)
    {
        var documents=index.Documents();
        if(documents.Length<=PlayerDataFormat.MaximumDocuments&&!documents.Any(p=>PlayerDataFormat.Parse(p.RelativePath,p.Json)!=p)&&documents.SingleOrDefault(p=>p.Kind=="library") is{} libraryDocument&&PlayerDataFormat.Deserialize<PlayerLibraryDocument>(libraryDocument.Json).LibraryId==library)
            return new(library,documents,new(PlayerDataFormat.Version,library,index.Tombstones()),PlayerDataFormat.Hash(string.Join('\n',documents.Select(p=>p.Sha256))));
        throw new InvalidDataException("De lokale spillerfiler kræver genopbygning før backup.");
    }
    /// <summary>
    /// Returns pending saves plus every ancestor they reference, keyed and deduplicated by
    /// operation id and sorted ordinally.
    /// </summary>
    private LocalSave[] ReadLocalSaves(string recovery,string library)
    {
        // The outbox database is optional; when it is absent, only the operations folder is read.
        var heads=Path.Combine(_storageRoot,"current-player-data","outbox.sqlite");
        var saves=new Dictionary<string,LocalSave>(StringComparer.Ordinal);
        if(File.Exists(heads))
        {using var db=ReadDatabase(SnapshotDatabase(heads,recovery,"save-outbox.sqlite"));
            using(var unpaired=db.CreateCommand())
            {
                // Any head row without a matching outbox row (operation, library and run) is
                // rejected before rows are read.
                unpaired.CommandText="SELECT count(*) FROM save_local_heads h LEFT JOIN save_outbox o ON o.operation_id=h.operation_id AND o.library_id=h.library_id AND o.run_id=h.run_id WHERE o.operation_id IS NULL";
                if((long)(unpaired.ExecuteScalar()??0L)!=0L)throw new InvalidDataException("Den lokale saveoversigt har en uafklaret head-relation.");
            }
            using(var rows=db.CreateCommand())
            {rows.CommandText="SELECT o.intent,EXISTS(SELECT 1 FROM save_local_heads h WHERE h.operation_id=o.operation_id AND h.library_id=o.library_id AND h.run_id=o.run_id),o.library_id,o.run_id,o.state FROM save_outbox o WHERE o.state IN ('capturing','queued','publishing','needs_review') OR EXISTS(SELECT 1 FROM save_local_heads h WHERE h.operation_id=o.operation_id) LIMIT 25001";
                using var reader=rows.ExecuteReader();
                while(reader.Read()){var saveIntent=PlayerDataFormat.Deserialize<PendingCurrentSave>(reader.GetString(0));
                    PlayerSaveOutbox.Validate(saveIntent);
                    // The row's library, run id and state columns must agree with its intent JSON.
                    // The run id must equal the playthrough id inside the payload.
                    if(saveIntent.LibraryId!=library||reader.GetString(2)!=library||reader.GetString(3)!=PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(saveIntent.Payload).Id||reader.GetString(4)!=saveIntent.State)throw new InvalidDataException("Udestående saves til andre spillerdata kræver særskilt backup.");
                    var headIntent=ReadLocalIntent(saveIntent.OperationId);
                    // The on-disk journal must match the outbox on library, payload hash and
                    // previous operation. A capturing journal cannot have an outbox that has moved
                    // on, and a head cannot be capturing or superseded.
                    if(headIntent.LibraryId!=saveIntent.LibraryId||
                        headIntent.PayloadHash!=saveIntent.PayloadHash||headIntent.PreviousLocalOperationId!=saveIntent.PreviousLocalOperationId||
                        (headIntent.State=="capturing"&&saveIntent.State!="capturing")||
                        (reader.GetBoolean(1)&&headIntent.State is "capturing" or "superseded"))throw new InvalidDataException("Savejournalen og det lokale indeks er uenige. Begge originaler er bevaret.");
                    // Outbox saves are never journal-only. IsHead comes from the EXISTS column.
                    saves.Add(headIntent.OperationId,new(headIntent,reader.GetString(3),reader.GetBoolean(1),false));
                    if(saves.Count>25_000)throw new InvalidDataException("Den lokale savejournal er for stor.");
                }
            }}
        // Journals not already found in the outbox are added unless acknowledged or superseded.
        // They are never heads.
        var operations=Path.Combine(_storageRoot,"current-player-data","operations");
        if(Directory.Exists(operations))
        {
            using var journalLease=new PlayerDataDirectoryLease(operations,false);
            var scanned=0;
            foreach(var directory in Directory.EnumerateDirectories(operations))
            {if(++scanned>MaximumFiles)throw new InvalidDataException("Den lokale savejournal er for stor.");var id=Path.GetFileName(directory);RequireId(id);
                if(saves.ContainsKey(id))continue;
                var pending=ReadLocalIntent(id);if(pending.State is "acknowledged" or "superseded")continue;
                if(pending.LibraryId!=library)throw new InvalidDataException("Udestående saves til andre spillerdata kræver særskilt backup.");
                saves.Add(id,new(pending,PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(pending.Payload).Id,false,false));
                if(saves.Count>25_000)throw new InvalidDataException("Den lokale savejournal er for stor.");
            }
        }
        // A breadth-first walk over previous-operation links. Unknown ancestors are loaded, marked
        // journal-only when acknowledged or superseded, and queued so their own ancestors are
        // followed. Known ancestors are not queued again, so the walk stops even on repeated
        // links.
        var pendingAncestors=new Queue<LocalSave>(saves.Values);
        while(pendingAncestors.TryDequeue(out var child))
            if(child.Intent.PreviousLocalOperationId is {} ancestorId)
            {
                if(!saves.TryGetValue(ancestorId,out var ancestor))
                {
                    var intent=ReadLocalIntent(ancestorId);
                    ancestor=new(intent,PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(intent.Payload).Id,false,intent.State is "acknowledged" or "superseded");
                    saves.Add(ancestorId,ancestor);pendingAncestors.Enqueue(ancestor);
                    if(saves.Count>25_000)throw new InvalidDataException("Den lokale savejournal er for stor.");
                }
                // Every link, new or already known, must stay within the same library and
                // playthrough.
                if(ancestor.Intent.LibraryId!=library||ancestor.PlaythroughId!=child.PlaythroughId)throw new InvalidDataException("Savejournalens relation tilhører andre spillerdata.");
            }
        ValidateLocalRelations(saves.Values.Select(p=>(p.Intent,p.PlaythroughId)).ToArray());
        return saves.Values.OrderBy(p=>p.Intent.OperationId,StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Reads at most 2 MiB, and the folder name must equal the intent's operation id.
    /// </summary>
    private PendingCurrentSave ReadLocalIntent(string id)
    {
        var json=ReadHeld(Child(_storageRoot,"current-player-data/operations/"+id+"/intent.json"),2*1024*1024);
        var intent=PlayerDataFormat.Deserialize<PendingCurrentSave>(json);PlayerSaveOutbox.Validate(intent);
        if(intent.OperationId!=id)throw new InvalidDataException("Savejournalens mappe og identitet er uenige.");return intent;
    }
    /// <summary>
    /// Opens read-only without pooling and with a 1-second busy timeout. The connection is disposed
    /// if Open throws.
    /// </summary>
    private static SqliteConnection ReadDatabase(string path)
    {
        var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly,Pooling=false,DefaultTimeout=1}.ToString());
        try{connection.Open();return connection;}catch{connection.Dispose();throw;}
    }
    /// <summary>
    /// Companion -wal, -shm and -journal files, and the database itself, are opened through
    /// MigrationReadFile before connecting and kept open through the copy. The copy lands in
    /// recovery under the given name.
    /// </summary>
    private static string SnapshotDatabase(string source,string recovery,string name)
    {
        _=new PlayerDataIndex(source,false);
        using var sourceLease=new PlayerDataDirectoryLease(Path.GetDirectoryName(source)!,false);
        foreach(var companion in new[]{source+"-wal",source+"-shm",source+"-journal"})PlaythroughLibrary.CheckPath(companion);
        using var wal=File.Exists(source+"-wal")?new MigrationReadFile(source+"-wal",true):null;
        using var shm=File.Exists(source+"-shm")?new MigrationReadFile(source+"-shm",true):null;
        using var journal=File.Exists(source+"-journal")?new MigrationReadFile(source+"-journal",true):null;
        using var held=new MigrationReadFile(source,false);
        using var db=ReadDatabase(source);
        var target=Path.Combine(recovery,name);
        // CreateNew makes a second snapshot with the same name fail. The empty file is flushed
        // before SQLite writes to it.
        using(var handle=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None))handle.Flush(true);
        using(var copy=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=target,Pooling=false}.ToString())){copy.Open();db.BackupDatabase(copy);}
        using var verify=ReadDatabase(target);
        using(var integrity=verify.CreateCommand()){integrity.CommandText="PRAGMA integrity_check";if(integrity.ExecuteScalar() as string!="ok")throw new InvalidDataException("Databasesnapshottet kunne ikke verificeres.");}
        // After the copy, the companion paths are checked again, and any that exist are reopened
        // briefly.
        foreach(var companion in new[]{source+"-wal",source+"-shm",source+"-journal"})
        {PlaythroughLibrary.CheckPath(companion);if(File.Exists(companion)){using(new MigrationReadFile(companion,true)){}}}
        return target;
    }
    /// <summary>
    /// Receives a step name at each journal transition, such as "backup_planned" or "backup_ready".
    /// </summary>
    internal Action<string>? Boundary{get;set;}
    /// <summary>
    /// Rejects UNC paths and, on Windows, roots on network drives, so the journal stays on a local
    /// disk.
    /// </summary>
    public CartridgeBackup(string deviceRoot)
    {
        _deviceRoot=CartridgeFolderValidation.Normalize(deviceRoot);
        if(new Uri(_deviceRoot).IsUnc||(OperatingSystem.IsWindows()&&new DriveInfo(Path.GetPathRoot(_deviceRoot)!).DriveType==DriveType.Network))throw new ArgumentException("Backupjournalen skal ligge på denne pc.");
        PlaythroughLibrary.CheckPath(_deviceRoot);_storageRoot=CartridgeRuntimeData.Root(_deviceRoot);
    }
    private string Operation(string id){RequireId(id);return PlaythroughLibrary.SafeChild(_deviceRoot,"backup-operations/"+id);}
    private string Content(string id)=>Path.Combine(Operation(id),"content");
    /// <summary>
    /// TryParseExact alone would accept uppercase hex, so the lowercase comparison rejects it.
    /// </summary>
    private static void RequireId(string id){if(!Guid.TryParseExact(id,"N",out _)||id!=id.ToLowerInvariant())throw new InvalidDataException("Vælg en kendt backupidentitet.");}
    /// <summary>
    /// Validates the relative path format before SafeChild resolves it under root.
    /// </summary>
    private static string Child(string root,string relative)
    {PlayerDataFormat.RelativePath(relative);return PlaythroughLibrary.SafeChild(root,relative);}
    /// <summary>
    /// The limit is compared with the stream length in bytes before reading. The reader uses UTF-8
    /// and honours a byte-order mark.
    /// </summary>
    private static string ReadHeld(string path,int limit=PlayerDataFormat.MaximumDocumentBytes)
    {using var supplied=new MigrationReadFile(path,false);if(supplied.Stream.Length>limit)throw new InvalidDataException("Backupfilen er for stor.");using var reader=new StreamReader(supplied.Stream,Encoding.UTF8,true);return reader.ReadToEnd();}
    /// <summary>
    /// CreateNew never overwrites, and Flush(true) forces the bytes to disk before the lease is
    /// released.
    /// </summary>
    private static void WriteNew(string path,string json)
    {
        using var _=new PlayerDataDirectoryLease(Path.GetDirectoryName(path)!,true);
        using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        stream.Write(Encoding.UTF8.GetBytes(json));stream.Flush(true);
    }
    /// <summary>
    /// The intent is fully written and flushed to a uniquely named .pending file before being moved
    /// onto intent.json. With replace false, an existing journal makes the move throw.
    /// </summary>
    private void Persist(Intent intent,bool replace)
    {var path=Path.Combine(Operation(intent.BackupId),"intent.json");using var _=new PlayerDataDirectoryLease(Path.GetDirectoryName(path)!,true);
        var pending=path+"."+Guid.NewGuid().ToString("N")+".pending";WriteNew(pending,PlayerDataFormat.Serialize(intent));PlaythroughLibrary.CheckPath(path);File.Move(pending,path,replace);}
    private Intent Load(string id)
    {
        var intent=PlayerDataFormat.Deserialize<Intent>(ReadHeld(Path.Combine(Operation(id),"intent.json"),MaximumIntentBytes));
            // Only format version 1 and the six listed states are accepted. A manifest hash, if
            // present, must be 64 hex digits.
            if(intent.FormatVersion!=1||intent.BackupId!=id||intent.State is not ("planned" or "building" or "ready" or "publishing" or "published" or "needs_review")||intent.ManifestHash is not null&&!HashValid(intent.ManifestHash))throw new InvalidDataException("Backupjournalen kræver gennemgang.");
        PlayerDataFormat.Identifier(intent.LibraryId,128);return intent;
    }
    public CartridgeBackupStatus Status(string id)
    {
        var intent=Load(id);
        // A manifest is read only for ready, publishing or published states; earlier states return
        // null.
        var manifest=intent.State is "ready" or "publishing" or "published"?ReadManifest(Content(id)):null;
        // Both the manifest's ids and the hash of the manifest file's text must match the journal.
        if(manifest!=null&&(manifest.BackupId!=id||manifest.LibraryId!=intent.LibraryId||PlayerDataFormat.Hash(ReadHeld(Path.Combine(Content(id),ManifestName),MaximumManifestBytes))!=intent.ManifestHash))throw new InvalidDataException("Backupindholdet stemmer ikke med journalen.");
        return new(id,intent.State,intent.Destination,manifest);
    }
    private static bool HashValid(string? hash)=>hash is{Length:64}&&hash.All(char.IsAsciiHexDigit);
    private static string Hash(Stream stream,CancellationToken ct=default)=>MigrationDataRead.Hash(stream,ct);
    /// <summary>
    /// The source must match the expected length and hash before copying. The copy is then rehashed
    /// from its start, so a short or altered copy fails.
    /// </summary>
    private static void CopyHeld(string source,string target,CurrentSaveFile expected,CancellationToken ct=default)
    {
        using var supplied=new MigrationReadFile(source,false);
        if(supplied.Stream.Length!=expected.Bytes||Hash(supplied.Stream,ct)!=expected.Sha256.ToLowerInvariant())throw new IOException("En backupkildefil er ændret. Originaler og journal er bevaret.");
        // Hashing moved the stream to its end, so it is rewound before copying.
        supplied.Stream.Position=0;
        using var targetLease=new PlayerDataDirectoryLease(Path.GetDirectoryName(target)!,true);
        using var copy=new FileStream(target,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None);
        MigrationDataRead.Copy(supplied.Stream,copy,ct);copy.Flush(true);copy.Position=0;
        if(copy.Length!=expected.Bytes||Hash(copy,ct)!=expected.Sha256.ToLowerInvariant())throw new IOException("Backupkopien er ufuldstændig. Den er ikke publiceret.");
    }
    /// <summary>
    /// Copies one file of a local save's payload (current-player-data/operations/&lt;id&gt;/Saves) into
    /// the capture. A payload file that is gone, for example pruned after publication, is recorded
    /// as missing instead; a present file must still match its size and hash.
    /// </summary>
    private void CopyLocalIfPresent(PendingCurrentSave intent,CurrentSaveFile file,string captureRoot,string relativeTarget,List<BackupMissing> missing,string missingKind)
    {
        // The operation id is checked before it becomes part of a path under the storage root.
        RequireId(intent.OperationId);
        var source=Child(_storageRoot,"current-player-data/operations/"+intent.OperationId+"/Saves/"+file.Path);
        if(File.Exists(source))CopyHeld(source,Child(captureRoot,relativeTarget),file);
        else missing.Add(new(missingKind,relativeTarget));
    }
    private static CurrentSaveFile Describe(string path,string relative,CancellationToken ct=default)
    {using var supplied=new MigrationReadFile(path,false);return new(relative,Hash(supplied.Stream,ct),supplied.Stream.Length);}
}
