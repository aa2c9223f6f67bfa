/*
 * Rebuilds a runtime directory's databases and metadata files from backup text that was read into
 * memory as path-to-content pairs. Table dumps under Bibliotek/Databaser/ are inserted into the
 * matching SQLite databases, with one transaction per database. Library image blobs are checked
 * against the manifest and stored after the library tables commit. Search indexes are rebuilt only
 * once every database has been filled. Assets listed in assets.json are then copied with checksum
 * checks, and the Metadata, Gallery, Dlc, Trailers and Music documents are rewritten under runtime
 * paths, with their image paths remapped by Media.
 */
using System.Text.Json;
using System.Text;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed partial class CartridgeBackup
{
    private static void RestoreMetadata(string source,string runtime,CartridgeBackupManifest manifest,IReadOnlyDictionary<string,string> metadata)
    {
        var data=ReadRestoreTables(metadata);
        // Each catalog is constructed and queried, and the results are discarded, before any
        // database is opened below in ReadWrite mode, which fails on a missing file instead of
        // creating it.
        _=new GameCatalog(Path.Combine(runtime,"catalog.sqlite")).All();
        _=new StoreCatalog(runtime).Count;
        _=new MetadataCatalog(runtime).Find("restore-schema");
        _=new LibraryCatalog(runtime).All();if(data.Any(p=>p.Database=="public-information"))_=new MetadataCatalog(Path.Combine(runtime,"public-information")).Find("restore-schema");
        // Tables are grouped by their target database with ordinal keys, so every table for one
        // database shares a single connection and transaction.
        foreach(var group in data.GroupBy(p=>p.Database,StringComparer.Ordinal))
        {
            // A database name outside these five throws, so the restore stops before anything is
            // written for that group.
            string path=group.Key switch {"catalog"=>Path.Combine(runtime,"catalog.sqlite"),"store"=>Path.Combine(runtime,"store.sqlite"),"information"=>Path.Combine(runtime,"information.sqlite"),"public-information"=>Path.Combine(runtime,"public-information","information.sqlite"),"library"=>Path.Combine(runtime,"library.sqlite"),_=>throw InvalidRestore()};
            using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString());db.Open();using var tx=db.BeginTransaction();
            // Single throws unless exactly one known table matches the name. The kept columns
            // follow the spec's order: spec "id,title,year" with backup columns [title,id,extra]
            // gives [id,title], so extra is dropped and year is left to the table.
            foreach(var table in group){var spec=(group.Key switch {"catalog"=>CatalogTables,"store"=>StoreTables,"information" or "public-information"=>InformationTables,"library"=>LibraryTables,_=>throw InvalidRestore()}).Single(p=>p.Name==table.Table);var columns=spec.Columns.Split(',').Where(p=>table.Columns.Contains(p,StringComparer.Ordinal)).ToArray();
                // Only catalog.games gets these machine-local columns, and they are always reset
                // rather than taken from the backup.
                var runtimeColumns=group.Key=="catalog"&&table.Table=="games"?new[]{"install_path","launch_reference","installed"}:[];
                // For catalog.games with columns [id,title] this builds INSERT INTO
                // games(id,title,install_path,launch_reference,installed)
                // VALUES($p0,$p1,$e0,$e1,$e2).
                using var insert=db.CreateCommand();insert.Transaction=tx;insert.CommandText="INSERT INTO "+spec.Name+"("+string.Join(',',columns.Concat(runtimeColumns))+") VALUES("+string.Join(',',columns.Select((_,i)=>"$p"+i).Concat(runtimeColumns.Select((_,i)=>"$e"+i)))+")";
                // Each cell is found by its position in the backup's own column list. Only null,
                // string and whole-number JSON values are accepted; booleans, fractions, objects
                // and arrays throw. Index 2 (installed) gets 0 and the two path columns get an
                // empty string.
                foreach(var row in table.Rows){insert.Parameters.Clear();foreach(var(name,i)in columns.Select((p,i)=>(p,i))){JsonElement cell=row[Array.IndexOf(table.Columns,name)];object value=cell.ValueKind switch{JsonValueKind.Null=>DBNull.Value,JsonValueKind.String=>cell.GetString()!,JsonValueKind.Number when cell.TryGetInt64(out long number)=>number,_=>throw InvalidRestore()};insert.Parameters.AddWithValue("$p"+i,value);}foreach(var(name,i)in runtimeColumns.Select((p,i)=>(p,i))){insert.Parameters.AddWithValue("$e"+i,i==2?0L:"");}insert.ExecuteNonQuery();}
            }
            // Blobs go in only after the table commit, because the blob step starts its own
            // transaction on the same connection, and Microsoft.Data.Sqlite does not allow nested
            // transactions.
            tx.Commit();if(group.Key=="library")RestoreLibraryBlobs(source,db,manifest);
        }new StoreCatalog(runtime).RebuildSearchIndex();new MetadataCatalog(runtime).RebuildSearchIndex();if(data.Any(p=>p.Database=="public-information"))new MetadataCatalog(Path.Combine(runtime,"public-information")).RebuildSearchIndex();
        // ToDictionary throws if the manifest lists a path twice. The lookup in the asset loop
        // throws for an asset that has no manifest entry.
        var checksums=manifest.Files.ToDictionary(p=>p.Path,StringComparer.Ordinal);
        var assets=metadata.TryGetValue("Bibliotek/assets.json",out var assetJson)?PlayerDataFormat.Deserialize<BackupAssetReference[]>(assetJson):[];
        // Example: kind store_artwork with name x.png is copied to store-artwork/x.png. Every
        // other kind goes to metadata/x.png.
        foreach(var asset in assets){string target=asset.Kind=="store_artwork"?"store-artwork/"+asset.Name:"metadata/"+asset.Name;CopyHeld(Child(source,asset.RelativePath),Child(runtime,target),checksums[asset.RelativePath]);}
        // The first path segment is not checked. A crop file stays beside the metadata only when
        // its SourceFile names a crop_source asset; otherwise it goes under imported-media/crops.
        // Keys that match no branch, such as the database dumps, are skipped.
        foreach(var(name,raw)in metadata){string item=name;var parts=item.Split('/');if(parts.Length==3&&parts[1]=="Metadata"){if(parts[2].EndsWith(".crop.json",StringComparison.Ordinal)){var crop=ReadLegacy<GameMetadataStore.CropSelection>(raw);if(assets.Any(p=>p.Kind=="crop_source"&&p.Name==crop.SourceFile))WriteLegacy(runtime,"metadata/"+parts[2],crop);else WriteLegacy(runtime,"imported-media/crops/"+parts[2],crop);}else{var metadataItem=ReadLegacy<GameMetadata>(raw);WriteLegacy(runtime,"metadata/"+parts[2],metadataItem with{ArtworkPath=Media(runtime,metadataItem.ArtworkPath)});}}
            else if(parts.Length==4&&parts[1]=="Gallery"){string key="metadata/"+parts[2]+"-gallery/"+parts[3];if(parts[3] is "gallery.json"or"steam-gallery.json"){var gal=ReadLegacy<GameArtworkGallery>(raw);WriteLegacy(runtime,key,gal with{Images=Media(runtime,gal.Images)});}else{var gal=ReadLegacy<WebArtworkGallery>(raw);WriteLegacy(runtime,key,gal with{Images=Media(runtime,gal.Images)});}}
            else if(parts.Length==3&&parts[1]=="Dlc"){var dlc=ReadLegacy<GameDlcCatalog>(raw);WriteLegacy(runtime,"dlc/"+parts[2],dlc with{Items=dlc.Items.Select(item=>item with{ArtworkPath=Media(runtime,item.ArtworkPath)}).ToArray()});}
            else if(parts.Length==3&&parts[1]=="Trailers")WriteLegacy(runtime,"trailers/"+parts[2],ReadLegacy<TrailerChoice>(raw));
            else if(parts.Length==3&&parts[1]=="Music")WriteNew(Child(runtime,"imported-media/music/"+parts[2]),raw);
            else if(item=="Bibliotek/arkiver.json")WriteNew(Child(runtime,"imported-media/archives.json"),raw);
        }
    }
    /// <summary>
    /// Maps a bundle image path Assets/images/x to the restored copy &lt;runtime&gt;/backup-assets/images/x
    /// made while preparing the runtime. An empty path stays empty.
    /// </summary>
    private static string? Media(string runtime,string? assetPath)
    {
        if(string.IsNullOrEmpty(assetPath))return assetPath;
        // Any non-empty path outside Assets/images/ aborts the restore.
        if(!assetPath.StartsWith("Assets/images/",StringComparison.Ordinal))throw InvalidRestore();
        return Child(runtime,"backup-assets/images/"+assetPath["Assets/images/".Length..]);
    }
    /// <summary>
    /// Applies the string mapping to each gallery image. A null Path stays null despite the
    /// null-forgiving operator.
    /// </summary>
    private static GameArtworkCandidate[] Media(string runtime,GameArtworkCandidate[] images)=>
        images.Select(p=>p with{Path=Media(runtime,p.Path)!}).ToArray();
    private static void RestoreLibraryBlobs(string source,SqliteConnection db,CartridgeBackupManifest manifest)
    {
        // Each Assets/library/ file must match its manifest length and hash and stay within
        // MaxArtworkBytes. The stream is rewound because hashing consumed it. A file that is not a
        // recognised image throws, and the uncommitted transaction is rolled back on disposal, so
        // no blob is kept. Rows are inserted positionally as hash, type, bytes.
        using var tx=db.BeginTransaction();foreach(var row in manifest.Files.Where(p=>p.Path.StartsWith("Assets/library/",StringComparison.Ordinal))){using var input=new MigrationReadFile(Child(source,row.Path));if(input.Stream.Length!=row.Bytes||row.Bytes>LibraryCatalog.MaxArtworkBytes||Hash(input.Stream,default)!=row.Sha256)throw InvalidRestore();input.Stream.Position=0;var bytes=new byte[checked((int)row.Bytes)];input.Stream.ReadExactly(bytes);string type=LibraryCatalog.ImageType(bytes)??throw InvalidRestore();using var command=db.CreateCommand();command.Transaction=tx;command.CommandText="INSERT INTO image_blobs VALUES($h,$t,$b)";command.Parameters.AddWithValue("$h",row.Sha256);command.Parameters.AddWithValue("$t",type);command.Parameters.AddWithValue("$b",bytes);command.ExecuteNonQuery();}tx.Commit();
    }
    /// <summary>
    /// Intent files must sit exactly one folder deep, as Lokale
    /// fremskridt/&lt;folder&gt;/intent.json. The manifest hash is lowercased before the
    /// comparison, and text is decoded as UTF-8 with any byte order mark honoured. A path listed
    /// twice makes Add throw.
    /// </summary>
    private static Dictionary<string,string> ReadRestorationMetadata(string root,CartridgeBackupManifest manifest)
    {
        // Reads the Bibliotek files plus the player documents, the tombstones and the local save
        // intents. The running total counts each file before it is opened, so the 256 MiB limit fails fast.
        // Each file may be at most 64 MiB. Example: five 60 MiB files pass individually but the
        // fifth pushes the total to 300 MiB and throws.
        Dictionary<string,string> result=new(StringComparer.Ordinal);long total=0;foreach(var row in manifest.Files.Where(p=>p.Path.StartsWith("Bibliotek/",StringComparison.Ordinal)||PlayerDocument(p.Path)||p.Path=="Spillerdata/.cartridge/tombstones.json"||p.Path.StartsWith("Lokale fremskridt/",StringComparison.Ordinal)&&p.Path.EndsWith("/intent.json",StringComparison.Ordinal)&&p.Path.Split('/').Length==3)){total+=row.Bytes;if(row.Bytes>64L*1024*1024||total>256L*1024*1024)throw InvalidRestore();using var input=new MigrationReadFile(Child(root,row.Path));if(input.Stream.Length!=row.Bytes||Hash(input.Stream,default)!=row.Sha256.ToLowerInvariant())throw InvalidRestore();input.Stream.Position=0;using var reader=new StreamReader(input.Stream,Encoding.UTF8,true);result.Add(row.Path,reader.ReadToEnd());}return result;
    }
    /// <summary>
    /// A player document sits where PlayerDataFormat.Parse places one: cartridge.json at the root,
    /// profile, group and settings files three segments deep and playthroughs six deep. Save files
    /// lie deeper, below their playthrough's save folder, and tombstones under .cartridge.
    /// </summary>
    private static bool PlayerDocument(string path)=>path.StartsWith("Spillerdata/",StringComparison.Ordinal)&&path.Split('/') is{Length:2 or 4 or 7}parts&&
        parts[^1] is "cartridge.json" or "profil.json" or "gruppe.json" or "indstillinger.json" or "gennemspilning.json";
    private static BackupMetadataTable[] ReadRestoreTables(IReadOnlyDictionary<string,string> metadata)
    {
        // Every entry whose key starts with this prefix is taken as one table dump, including
        // entries in deeper folders, and keeps the dictionary's enumeration order.
        return metadata.Where(p=>p.Key.StartsWith("Bibliotek/Databaser/",StringComparison.Ordinal)).Select(p=>PlayerDataFormat.Deserialize<BackupMetadataTable>(p.Value)).ToArray();
    }
}
