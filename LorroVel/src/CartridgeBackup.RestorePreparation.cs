/*
 * Exports metadata tables and library artwork with strict format and size checks, and turns a
 * verified backup import into an isolated, prepared player-data runtime. Export reads only known
 * SQLite columns, rewrites JSON payloads into a sanitised form, and writes each artwork blob to a
 * hash-named file after checking it against its hash. Preparation moves a journal through planned,
 * building and prepared, copies manifest files into the runtime, and rebuilds its databases, index
 * and outbox. It then seals the result with an inventory hash. A later call on a prepared journal
 * only re-verifies that inventory, while a journal stuck earlier is left as needs_review.
 */
using System.IO;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed partial class CartridgeBackup
{
    /// <summary>
    /// Returns null when the table does not exist. The exported columns are the spec's columns that
    /// the table actually has. Any table column outside the spec aborts the export; seven
    /// install-related extras are tolerated only on catalog.games. Missing the spec's first column
    /// also aborts, as does lacking the data column when the spec has a JsonType.
    /// </summary>
    static BackupMetadataTable? ExportTable(SqliteConnection db,string database,TableSpec spec)
    {
        using SqliteCommand exists=db.CreateCommand();
        exists.CommandText="SELECT name FROM sqlite_schema WHERE type='table' AND name=$name";
        exists.Parameters.AddWithValue("$name",spec.Name);
        if(exists.ExecuteScalar()==null)return null;
        // Table names can't be bound as parameters, so spec.Name is concatenated here; column 1 of
        // each table_info row is the column name.
        exists.CommandText="PRAGMA table_info("+spec.Name+")";
        var actual=new HashSet<string>(StringComparer.Ordinal);
        using(var r=exists.ExecuteReader())while(r.Read())actual.Add(r.GetString(1));
        // Where keeps the spec's order. Example: spec "id,data,x" on a table with only id and data
        // gives ["id","data"], so selected[0] is the first spec column.
        var selected=spec.Columns.Split(',').Where(actual.Contains).ToArray();
        var known=database=="catalog"&&spec.Name=="games"
            ?spec.Columns.Split(',').Concat(new[]{"install_path","launch_reference","installed","installation_checked_utc","install_state",
                "install_requested_utc","launch_arguments"})
            :spec.Columns.Split(',');
        // A column that no rule knows makes the whole export fail rather than leaving its data
        // out.
        if(actual.Except(known,StringComparer.Ordinal).Any())throw new InvalidDataException("En ny metadatakolonne kræver en kompatibel backupregel. Originalen er bevaret.");
        if(selected.Length==0 || selected[0]!=spec.Columns.Split(',')[0] || spec.JsonType!=null && !selected.Contains("data"))
            throw new InvalidDataException("Et metadataformat kræver en kendt migrationsregel.");
        // Fetching one row past MaximumFiles lets the loop below detect an oversized table instead
        // of truncating it.
        exists.CommandText="SELECT "+string.Join(',',selected)+" FROM "+spec.Name+(spec.Filter==null?"":" WHERE "+spec.Filter)+" ORDER BY rowid LIMIT "+(MaximumFiles+1);
        using var reader=exists.ExecuteReader();
        var rows=new List<JsonElement[]>(); long bytes=0;
        while(reader.Read())
        {
            // Checked before adding, so exactly MaximumFiles rows pass and reading row
            // MaximumFiles+1 throws.
            if(rows.Count>=MaximumFiles)throw new InvalidDataException("Metadataoversigten er for stor.");
            var row=new JsonElement[selected.Length];
            for(int i=0;i<selected.Length;i++)
            {
                object value=reader.IsDBNull(i)?null:reader.GetValue(i);
                // Any string cell over 1,048,576 UTF-8 bytes, and any blob cell, stops the export;
                // NULL becomes a JSON null.
                if(value is string s && Encoding.UTF8.GetByteCount(s)>1_048_576)throw new InvalidDataException("En metadatarække er for stor.");
                if(value is byte[])throw new InvalidDataException("Ukendte binære metadata kræver særskilt eksport.");
                // Only the data column is rewritten. Posts and sources go through their
                // sanitisers, and three legacy record types are re-serialised from their typed
                // form. Any other or null JsonType only validates the JSON and keeps the text.
                if(selected[i]=="data" && value is string text)
                    value=spec.JsonType switch{
                        "post"=>PostJson(text),
                        "source"=>SourceJson(text),
                        "information"=>JsonSerializer.Serialize(ReadLegacy<GameInformation>(text,true)),
                        "contribution"=>JsonSerializer.Serialize(ReadLegacy<MetadataContribution>(text,true)),
                        "library"=>JsonSerializer.Serialize(ReadLegacy<LibraryGameUpload>(text,true)),_=>CheckedJson(text)};
                // A rewritten data cell is still a string here, so it is stored as a JSON string
                // holding JSON, not as a nested object.
                row[i]=JsonSerializer.SerializeToElement(value);
                bytes+=Encoding.UTF8.GetByteCount(row[i].GetRawText());
                // The running byte count covers every serialized cell across all rows, capped at
                // twice MaximumManifestBytes; with a 32 MiB manifest limit the table stops at 64 MiB.
                if(bytes>MaximumManifestBytes*2L)throw new InvalidDataException("Metadataoversigten er for stor.");
            }
            rows.Add(row);
        }
        return new BackupMetadataTable(1,database,spec.Name,selected,rows.ToArray());
    }
    /// <summary>
    /// Rejects a source whose URL StoreLinks can't map to a store page, and clears AutoDownload on
    /// the exported copy.
    /// </summary>
    static string SourceJson(string json)
    {
        GameSource source=ReadLegacy<GameSource>(json,true);
        if(StoreLinks.Page(source.Url)==null)throw new InvalidDataException("Butiksvalget har en ukendt kilde.");
        return JsonSerializer.Serialize(source with{AutoDownload=false});
    }
    /// <summary>
    /// Drops the entry's sources and marks it not installed before validating it as public JSON;
    /// this legacy read passes false where the others pass true.
    /// </summary>
    static string PostJson(string json)
    {
        StoreEntry post=ReadLegacy<StoreEntry>(json,false)with{Sources=null,LibraryInstalled=false};
        ValidatePublicJson(JsonSerializer.SerializeToElement(post)); return JsonSerializer.Serialize(post);
    }
    /// <summary>
    /// Parses only to validate; the caller receives the input string unchanged.
    /// </summary>
    static string CheckedJson(string json)
    {
        ValidatePublicJson(PlayerDataFormat.Deserialize<JsonElement>(json)); return json;
    }

    /// <summary>
    /// True for UNC paths on any platform, and on Windows also for drives whose root reports
    /// DriveType.Network; relative paths are resolved against the current directory first.
    /// </summary>
    static bool NetworkPath(string path)
    {
        return new Uri(Path.GetFullPath(path)).IsUnc || OperatingSystem.IsWindows() &&
            new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).DriveType==DriveType.Network;
    }
    /// <summary>
    /// Fails before writing anything if an artwork row names a hash with no image_blobs row. Each
    /// referenced blob, in hash order, must have a valid hash and fit
    /// LibraryCatalog.MaxArtworkBytes. Its detected type must equal its stored media_type, and its
    /// content must hash to its own key. Blobs that no artwork references are skipped.
    /// </summary>
    static void ExportLibraryImages(SqliteConnection db,string root)
    {
        using var check=db.CreateCommand(); check.CommandText="SELECT count(*) FROM artwork a LEFT JOIN image_blobs b ON b.hash=a.hash WHERE b.hash IS NULL";
        if(Convert.ToInt64(check.ExecuteScalar())!=0)throw new InvalidDataException("Biblioteket mangler et nødvendigt artwork. Originalerne er bevaret.");
        using var cmd=db.CreateCommand(); cmd.CommandText="SELECT b.hash,b.media_type,b.bytes FROM image_blobs b WHERE EXISTS(SELECT 1 FROM artwork a WHERE a.hash=b.hash) ORDER BY b.hash LIMIT "+(MaximumFiles+1);
        using var reader=cmd.ExecuteReader();int count=0;
        while(reader.Read()){
            if(++count>MaximumFiles)throw new InvalidDataException("Bibliotekets billedoversigt er for stor.");
            string hash=reader.GetString(0);byte[] data=(byte[])reader[2];
            if(!HashValid(hash) || data.Length>LibraryCatalog.MaxArtworkBytes || LibraryCatalog.ImageType(data)!=reader.GetString(1) || PlayerDataFormat.Hash(data)!=hash)throw new InvalidDataException("Bibliotekets billeddata stemmer ikke med deres beskrivelse.");
            string path=Child(root,"Assets/library/"+hash+".img");
            using(new PlayerDataDirectoryLease(Path.GetDirectoryName(path)!,true))
            using(FileStream output=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(data);output.Flush(true);}
        }
    }

    /// <summary>
    /// Accepts only an import whose journal state is verified and whose destination still has the
    /// recorded parent identity. Its manifest must match both the journaled backup id and the
    /// journaled manifest hash. A stage from ReadAlphaFork, if present, is returned instead of a
    /// fresh one.
    /// </summary>
    public BackupRestoreStage VerifiedRestore(string importId)
    {
        ImportIntent intent=ReadImport(importId);
        if(intent.State!="verified")throw new InvalidOperationException("Afslut først kopieringen af denne import.");
        RequireId(intent.BackupId);
        if(ParentIdentity(intent.Destination)!=intent.DestinationIdentity)throw new IOException("Importdrevet er udskiftet. Kopien er bevaret til gennemgang.");
        var manifest=Verify(intent.Destination);
        if(manifest.BackupId!=intent.BackupId||PlayerDataFormat.Hash(ReadHeld(Path.Combine(intent.Destination,ManifestName),MaximumManifestBytes))!=intent.ManifestHash)
            throw new IOException("Importkopien stemmer ikke med den verificerede journal.");
        return ReadAlphaFork(importId) ?? new BackupRestoreStage(importId,intent.Destination,manifest);
    }
    string PreparedRuntime(string id)=>Path.Combine(ImportOperation(id),"runtime");
    string PreparationPath(string id)=>Path.Combine(ImportOperation(id),"runtime-prepare.json");
    /// <summary>
    /// Writes a uniquely named .pending file first, then moves it onto runtime-prepare.json. With
    /// replace false the move fails when a journal already exists, so the first planned write never
    /// overwrites another.
    /// </summary>
    void PersistPreparation(PrepareRestoreIntent intent,bool replace)
    {
        string target=PreparationPath(intent.ImportId); string temp=target+"."+Guid.NewGuid().ToString("N")+".pending";
        string data=PlayerDataFormat.Serialize(intent);if(Encoding.UTF8.GetByteCount(data)>MaximumManifestBytes)throw InvalidRestore();
        WriteNew(temp,data);File.Move(temp,target,replace);
    }
    /// <summary>
    /// Besides the version and id checks, a prepared journal must carry a valid inventory hash.
    /// Both counts must lie between 0 and 25,000, and the missing list must be present, within
    /// MaximumFiles and free of null entries.
    /// </summary>
    PrepareRestoreIntent ReadPreparation(string id)
    {
        var intent=PlayerDataFormat.Deserialize<PrepareRestoreIntent>(ReadHeld(PreparationPath(id),MaximumManifestBytes));
        if(intent.FormatVersion!=1||intent.ImportId!=id||!HashValid(intent.ManifestHash)||intent.State is not("planned"or"building"or"prepared"or"needs_review")||
            intent.State=="prepared" && !HashValid(intent.InventoryHash)||intent.PendingOperations<0||intent.LocalHeads<0||
            intent.PendingOperations>25_000||intent.LocalHeads>25_000||intent.Missing==null||intent.Missing.Length>MaximumFiles||intent.Missing.Any(p=>p==null))throw InvalidRestore();
        RequireId(intent.BackupId);PlayerDataFormat.Identifier(intent.LibraryId,128);return intent;
    }
    /// <summary>
    /// The runtime path is reported only when the journal says prepared; in other states it is
    /// null.
    /// </summary>
    public BackupRestorePreparation RestorationStatus(string importId)
    {
        var intent=ReadPreparation(importId);
        return new(importId,intent.State,intent.State=="prepared"?PreparedRuntime(importId):null,intent.LibraryId,intent.PendingOperations,intent.LocalHeads,intent.Missing);
    }

    /// <summary>
    /// The caller's flag is the only check that writers are stopped. The import's directory lease
    /// and an exclusively opened prepare.lock make a concurrent preparation of the same import
    /// fail. An existing journal decides the outcome: prepared means re-verify and return, and any
    /// other state is refused so the interrupted work stays untouched.
    /// </summary>
    public BackupRestorePreparation PrepareRestoredRuntimeAfterWritersStopped(string importId,bool writersStopped)
    {
        if(!writersStopped)throw new InvalidOperationException("Luk spil og skrivende jobs, før en gendannelse klargøres.");
        // Refuses to rebuild an import that the device's current runtime location already points
        // at.
        if(CartridgeRuntimeData.Location(_deviceRoot)?.ImportId==importId)
            throw new InvalidOperationException("Denne gendannelse er allerede aktiv. Dens aktuelle databaser og saves genopbygges ikke.");
        BackupRestorePreparation result;
        using(new PlayerDataDirectoryLease(ImportOperation(importId),false))
        using(new FileStream(Path.Combine(ImportOperation(importId),"prepare.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
        var transfer=VerifiedRestore(importId);
        var manifest=transfer.Manifest;
        var metadata=ReadRestorationMetadata(transfer.Root,manifest);
        ValidateRestoration(manifest,metadata);
        // Hash of the manifest bytes on disk; an existing journal must match it, and a new journal
        // stores it.
        string hash=PlayerDataFormat.Hash(ReadHeld(Path.Combine(transfer.Root,ManifestName),MaximumManifestBytes));
        if(File.Exists(PreparationPath(importId)))
        {
            var existing=ReadPreparation(importId);if(existing.BackupId!=manifest.BackupId||existing.LibraryId!=manifest.LibraryId||existing.ManifestHash!=hash)throw InvalidRestore();
            if(existing.State!="prepared")throw new InvalidOperationException("Den afbrudte klargøring er bevaret til gennemgang. Ingen data er aktiveret.");
            VerifyPreparedRuntime(existing);result=PreparationResult(existing,manifest);
            return result;
        }
        // Each local save's intent.json comes from the restoration metadata; ToDictionary below
        // throws on a duplicate OperationId.
        var pending=manifest.LocalSaves.Select(p=>PlayerDataFormat.Deserialize<PendingCurrentSave>(metadata["Lokale fremskridt/"+p.OperationId+"/intent.json"]!)).ToArray();
        var byId=pending.ToDictionary(p=>p.OperationId,StringComparer.Ordinal);
        // PendingOperations counts intents still capturing, queued, publishing or needing review;
        // LocalHeads counts manifest saves flagged as heads.
        int activePending=pending.Count(p=>p.State is "capturing"or"queued"or"publishing"or"needs_review");
        // Only non-head saves whose intent is still capturing may lack files; their operation's
        // Saves/ folder becomes an allowed prefix.
        var capturing=manifest.LocalSaves.Where(p=>!p.IsHead && byId[p.OperationId].State=="capturing").Select(p=>"Lokale fremskridt/"+p.OperationId+"/Saves/").ToArray();
        // A missing remote save is always fatal, and a missing local save is fatal unless its path
        // starts with one of those prefixes. Example: a missing "Lokale
        // fremskridt/op1/Saves/a.sav" passes only when op1 is a non-head capturing save.
        if(manifest.Missing.Any(p=>p.Kind=="remote_save" || p.Kind=="local_save" && !capturing.Any(prefix=>p.RelativePath.StartsWith(prefix,StringComparison.Ordinal))))
            throw new InvalidOperationException("Kopien mangler nødvendige savefiler. Importen bevares; den kan ikke aktiveres som komplette spillerdata.");
        var intent=new PrepareRestoreIntent(1,importId,manifest.BackupId,manifest.LibraryId,hash,"planned",activePending,manifest.LocalSaves.Count(p=>p.IsHead),manifest.Missing,null);
        // Boundary, when set, receives a stage name after each journaled or completed step.
        PersistPreparation(intent,false);Boundary?.Invoke("restore_prepare_planned");
        try{
        // From here on, any failure while the journal still reads planned or building turns it
        // into needs_review, which later calls refuse.
        intent=intent with{State="building"};PersistPreparation(intent,true);Boundary?.Invoke("restore_prepare_building");
        string runtime=PreparedRuntime(importId);CartridgeSetup.CreateOwnedDirectory(runtime);
        using(new PlayerDataDirectoryLease(runtime,false)){
        // The owner marker records this runtime as unpaired and isolated for restore review.
        WriteNew(Path.Combine(runtime,".cartridge-restored-runtime.json"),PlayerDataFormat.Serialize(new RestoredRuntimeOwner(1,importId,manifest.BackupId,manifest.LibraryId,"unpaired","isolated_restore_review")));
        foreach(var file in manifest.Files){
            // Spillerdata/ keeps its path under the runtime, Lokale fremskridt/X goes to
            // current-player-data/operations/X, and Assets/images/X goes to
            // backup-assets/images/X. Other manifest paths are not copied.
            string path=file.Path; string destination=path.StartsWith("Spillerdata/",StringComparison.Ordinal) ? Child(runtime,path) :
                path.StartsWith("Lokale fremskridt/",StringComparison.Ordinal) ?Child(runtime,"current-player-data/operations/"+path.Substring("Lokale fremskridt/".Length)) :
                path.StartsWith("Assets/images/",StringComparison.Ordinal) ?Child(runtime,"backup-assets/images/"+path.Substring("Assets/images/".Length)):null;if(destination!=null)CopyHeld(Child(transfer.Root,file.Path),destination,file);}
        Boundary?.Invoke("restore_prepare_files");
        RestoreMetadata(transfer.Root,runtime,manifest,metadata);
        Boundary?.Invoke("restore_prepare_metadata");
        // Intents are re-read from the copied runtime, at most 2,097,152 bytes each, so the outbox
        // is rebuilt from what was actually copied.
        var copiedPending=manifest.LocalSaves.Select(p=>PlayerDataFormat.Deserialize<PendingCurrentSave>(ReadHeld(Child(runtime,"current-player-data/operations/"+p.OperationId+"/intent.json"),2_097_152))).ToArray();
        // For operations whose intent lists no files, only the lease's constructor and disposal
        // run, with the same true flag used before writing artwork files.
        foreach(var operation in copiedPending)if(operation.Files.Length==0)
            using(new PlayerDataDirectoryLease(Child(runtime,"current-player-data/operations/"+operation.OperationId+"/Saves"),true)){}
        var outbox=new PlayerSaveOutbox(runtime);outbox.RestoreProjection(manifest.LibraryId,copiedPending,manifest.LocalSaves);
        Boundary?.Invoke("restore_prepare_outbox");
        var location=new PlayerDataLocation(PlayerDataFormat.Version,manifest.LibraryId,Path.Combine(runtime,"Spillerdata"),PlayerDataBinding.IndexName(manifest.LibraryId));
        var index=new PlayerDataIndex(PlayerDataBinding.IndexPath(runtime,location),true);
        // The scan must report the manifest's library id before the index is published as ready.
        var files=new PlayerDataFiles(location.Root,index);var built=files.Scan(null);if(built.LibraryId!=manifest.LibraryId)throw InvalidRestore();index.Publish(built,"ready");
        new PlayerDataSync(files,outbox).RebuildPendingViews();
        WriteNew(PlayerDataBinding.LocationPath(runtime),PlayerDataFormat.Serialize(location));
        // Every SQLite file in the runtime must pass integrity_check. Its WAL is then checkpointed
        // and truncated, and the journal mode is set to DELETE, so no WAL sidecar remains in the
        // inventory taken below.
        foreach(string database in Directory.EnumerateFiles(runtime,"*.sqlite",SearchOption.AllDirectories))
        {
            using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=database,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString());db.Open();using var check=db.CreateCommand();
            check.CommandText="PRAGMA integrity_check";if(check.ExecuteScalar() as string!="ok")throw InvalidRestore();
            check.CommandText="PRAGMA wal_checkpoint(TRUNCATE)";check.ExecuteNonQuery();check.CommandText="PRAGMA journal_mode=DELETE";check.ExecuteNonQuery();
        }
        // The inventory of the finished runtime is the proof; its hash goes into the prepared
        // journal.
        string proof=PlayerDataFormat.Serialize(LegacyPlayerDataExport.Inventory(runtime));if(Encoding.UTF8.GetByteCount(proof)>MaximumManifestBytes)throw InvalidRestore();
        WriteNew(Path.Combine(ImportOperation(importId),"runtime-inventory.json"),proof);
        intent=intent with{State="prepared",InventoryHash=PlayerDataFormat.Hash(proof)};PersistPreparation(intent,true);Boundary?.Invoke("restore_prepare_ready");
        VerifyPreparedRuntime(intent);result=PreparationResult(intent,manifest);
        }
        }catch{if(ReadPreparation(importId).State is "planned"or"building")PersistPreparation(intent with{State="needs_review"},true);throw;}
        }
        return result;
    }
    /// <summary>
    /// Always reports the prepared state and runtime path, along with the journal's counts and
    /// missing list.
    /// </summary>
    BackupRestorePreparation PreparationResult(PrepareRestoreIntent intent,CartridgeBackupManifest manifest)=>
        new(intent.ImportId,"prepared",PreparedRuntime(intent.ImportId),intent.LibraryId,intent.PendingOperations,intent.LocalHeads,intent.Missing);
    /// <summary>
    /// The inventory file must still hash to InventoryHash and hold at most 100,032 entries, each
    /// with a non-negative size, a valid SHA-256 and a valid relative path. It must also equal, in
    /// order, a fresh inventory of the runtime, so any added, removed or changed file fails.
    /// </summary>
    void VerifyPreparedRuntime(PrepareRestoreIntent intent)
    {
        string proof=ReadHeld(Path.Combine(ImportOperation(intent.ImportId),"runtime-inventory.json"),MaximumManifestBytes);
        if(PlayerDataFormat.Hash(proof)!=intent.InventoryHash)throw new IOException("Gendannelsens verificerede oversigt er ændret.");
        var expected=PlayerDataFormat.Deserialize<CurrentSaveFile[]>(proof);
        if(expected==null||expected.Length>100_032||
           expected.Any(p=>p==null||p.Bytes<0||!HashValid(p.Sha256)))throw InvalidRestore();
        foreach(var file in expected)PlayerDataFormat.RelativePath(file.Path);
        var actual=LegacyPlayerDataExport.Inventory(PreparedRuntime(intent.ImportId));
        if(!actual.SequenceEqual(expected))throw new IOException("Den klargjorte runtime er ændret. Originaler og kandidat er bevaret.");
    }
}
