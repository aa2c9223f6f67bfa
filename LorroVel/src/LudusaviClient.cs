/*
 * Runs the external Ludusavi executable to find, preview, back up, list and restore one game's
 * saves, and keeps per-game state as JSON files under the data root. FindAsync resolves the
 * manifest game name first, and most public operations call it before running the tool.
 * ConfigurationFor picks the config directory for a run: a reused custom-override directory when
 * enabled settings match the game, a throwaway auto directory built from a remembered install
 * root, or the shared config directory. InvokeAsync and ExpectedSaveFoldersAsync hold a one-slot
 * semaphore around their runs, while the portable-restore path calls the runner directly. Tool
 * output is parsed as JSON and checked for reported errors and for the requested game's entry.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorroVel;

/// <summary>
/// archivePath falls back to a saves folder under dataRoot. fullLimit and simpleArchive are used
/// only to build the backup command's --full-limit and --format arguments.
/// </summary>
public sealed class LudusaviClient(string executable, string dataRoot, ICommandRunner runner, string? archivePath = null, int fullLimit = 255, bool simpleArchive = false) : ICartridgeSaves, ICartridgeSaveConfiguration, ICartridgeSaveDiscovery, IPortableSaveArchive
{
    private readonly string _executable=executable,_dataRoot=dataRoot;
    private readonly ICommandRunner _runner=runner;
    private readonly string? _archivePath=archivePath;
    private readonly int _fullLimit=fullLimit;
    private readonly bool _simpleArchive=simpleArchive;
    /// <summary>
    /// The one-slot gate lets only one run at a time go through InvokeAsync or
    /// ExpectedSaveFoldersAsync. SemaphoreSlim is not reentrant, so neither method may be called
    /// while the other holds it.
    /// </summary>
    private readonly SemaphoreSlim _commands=new(1,1);
    private string Archive=>_archivePath??Path.Combine(_dataRoot,"saves");
    private string Config=>Path.Combine(_dataRoot,"ludusavi-config");
    /// <summary>
    /// Each access builds a new store over the data root, so every use reads the stored settings
    /// anew.
    /// </summary>
    private GameSaveSettingsStore Settings=>new(_dataRoot);
    public async Task<SaveResult> ConfigureAsync(Game game,string? folder,CancellationToken ct)
    {
        // A null folder switches the game back to automatic search, and the message says earlier
        // backups are kept.
        if(folder is null){Settings.Reset(game.Id);return new(true,"Automatisk søgning er valgt. Tidligere backups bevares.");}
        // FindAsync runs only when no settings exist yet. If it fails, its ManifestGame is null
        // and the fallback on the next line applies.
        string full=Settings.ValidateFolder(folder);var existing=Settings.Load(game.Id);var found=existing is null?await FindAsync(game,ct):null;
        // The manifest name is taken from existing settings, then from a find result, then built
        // as "Cartridge-" plus the store key of the game id.
        string manifestGame=existing?.ManifestGame??found?.ManifestGame??("Cartridge-"+GameSaveSettingsStore.Key(game.Id));
        Settings.Save(new(game.Id,full,manifestGame,true));return new(true,"Save-mappe gemt. Tag en backup for at kontrollere den.");
    }
    private string AutomaticConfigurationFor(string? manifestGame)
    {
        // With no name or no install-roots folder, the shared config directory is used unchanged.
        string roots=Path.Combine(Config,"install-roots");if(manifestGame is null||!Directory.Exists(roots))return Config;
        // Only the first remembered root whose ManifestGame matches is used. A file that
        // deserializes to null is skipped by the null-conditional compare.
        var match=Directory.EnumerateFiles(roots,"*.json").Select(path=>JsonSerializer.Deserialize<SaveInstallRoot>(File.ReadAllText(path))).FirstOrDefault(value=>value?.ManifestGame==manifestGame);
        if(match is null)return Config;
        // The GUID makes the directory unique for each call. InvokeAsync spots the "auto-" prefix
        // and deletes this directory after the run, and ExpectedSaveFoldersAsync deletes it
        // recursively.
        string dir=Path.Combine(Config,"cache","auto-"+GameSaveSettingsStore.Key(match.GameId)+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);var manifest=Path.Combine(Config,"manifest.yaml");
        // The shared manifest is copied in only when present, so the per-run config sees the same
        // manifest as the shared one.
        if(File.Exists(manifest))File.Copy(manifest,Path.Combine(dir,"manifest.yaml"),true);
        string content=JsonSerializer.Serialize(new
        {
            roots=new[]{new{path=Path.GetDirectoryName(match.InstallPath)!.Replace('\\','/'),store="other"}},
            customGames=new[]{new
            {
                // For an install path C:\Games\Foo, the root above is C:/Games and installDir is
                // Foo. The custom entry extends the manifest game with any remembered extra
                // folders.
                name=match.ManifestGame,
                integration="extend",
                files=(match.AdditionalFolders??Array.Empty<string>()).Select(path=>path.Replace('\\','/')).ToArray(),
                installDir=new[]{Path.GetFileName(match.InstallPath)}
            }},
            cloud=new{synchronize=false}
        });
        // The serialized JSON is written as config.yaml, which works because JSON is valid YAML
        // syntax.
        File.WriteAllText(Path.Combine(dir,"config.yaml"),content);return dir;
    }
    private string ConfigurationFor(string? manifestGame,bool allowCustom=true)
    {
        // Callers that pass allowCustom false (BackupAsync and DiscoverAsync when settings are not
        // enabled) never get the override config, even if an enabled entry exists.
        if(!allowCustom)return AutomaticConfigurationFor(manifestGame);
        string settings=Path.Combine(_dataRoot,"save-settings");if(manifestGame is null||!Directory.Exists(settings))return AutomaticConfigurationFor(manifestGame);
        // Scans every file in save-settings and takes the first enabled entry whose ManifestGame
        // matches. Disabled entries fall through to the automatic config.
        var match=Directory.EnumerateFiles(settings,"*.json").Select(path=>JsonSerializer.Deserialize<GameSaveSettings>(File.ReadAllText(path))).FirstOrDefault(item=>item is not null&&item.Enabled&&item.ManifestGame==manifestGame);if(match is null)return AutomaticConfigurationFor(manifestGame);
        // Unlike the auto directory, this one is fixed per game and reused, so InvokeAsync never
        // deletes it.
        var dir=Path.Combine(Config,"custom-"+GameSaveSettingsStore.Key(match.GameId));Directory.CreateDirectory(dir);
        // The chosen folder comes first, followed by remembered extra folders. Distinct here is
        // case-sensitive, so C:/Saves and c:/saves would both be kept.
        var folders=new[]{match.Folder.Replace('\\','/')}.Concat(AdditionalFolders(match.GameId).Select(path=>path.Replace('\\','/'))).Distinct().ToArray();
        string content=JsonSerializer.Serialize(new
        {
            manifest=new{enable=false},
            customGames=new[]{new{name=match.ManifestGame,files=folders,integration="override"}},
            cloud=new{synchronize=false}
        });
        // Writing to a .tmp file and then moving it with overwrite replaces config.yaml in one
        // step, so a reader never sees a half-written file.
        File.WriteAllText(Path.Combine(dir,"config.yaml.tmp"),content);File.Move(Path.Combine(dir,"config.yaml.tmp"),Path.Combine(dir,"config.yaml"),true);return dir;
    }
    private async Task<SaveResult> InvokeAsync(string[] args,string? game,CancellationToken cancellationToken,bool useCustom=true,bool allowEmpty=false)
    {
        // A missing executable fails at once, before the semaphore is taken, so nothing needs
        // releasing.
        if(!File.Exists(_executable))return new(false,"Ludusavi mangler");
        // The wait sits before the try, so a cancelled wait leaves nothing to release in the
        // finally.
        await _commands.WaitAsync(cancellationToken);
        string? generatedManifest=null;
        try
        {
            Directory.CreateDirectory(Archive);Directory.CreateDirectory(Config);
            // The shared manifest is seeded from the copy beside the executable only when it does
            // not exist yet. It is never refreshed here, which matches --no-manifest-update.
            string templateManifest=Path.Combine(Path.GetDirectoryName(_executable)!,"manifest.yaml");var manifest=Path.Combine(Config,"manifest.yaml");if(!File.Exists(manifest)&&File.Exists(templateManifest))File.Copy(templateManifest,manifest);
            // Recording the auto manifest path is what triggers removal of the throwaway config
            // directory in the finally.
            var configurationDirectory=ConfigurationFor(game,useCustom);if(Path.GetFileName(configurationDirectory).StartsWith("auto-",StringComparison.Ordinal))generatedManifest=Path.Combine(configurationDirectory,"manifest.yaml");
            var (code,json)=await _runner.RunAsync(_executable,new[]{"--config",configurationDirectory,"--no-manifest-update"}.Concat(args).ToArray(),cancellationToken);
            // A nonzero exit or blank stdout fails without returning the JSON.
            if(code!=0||string.IsNullOrWhiteSpace(json))return new(false,"Ludusavi fejlede");
            using var doc=JsonDocument.Parse(json);
            var root=doc.RootElement;
            // Any one of four reported error conditions fails the run and hands back the raw JSON
            // for the caller to inspect.
            if(root.TryGetProperty("errors",out var errors)&&errors.ValueKind==JsonValueKind.Object&&
                ((errors.TryGetProperty("someGamesFailed",out var failed)&&failed.ValueKind==JsonValueKind.True)||
                 (errors.TryGetProperty("unknownGames",out var unknown)&&unknown.ValueKind==JsonValueKind.Array&&unknown.GetArrayLength()>0)||
                 (errors.TryGetProperty("cloudConflict",out var conflict)&&conflict.ValueKind==JsonValueKind.Object)||
                 (errors.TryGetProperty("cloudSyncFailed",out var syncFailure)&&syncFailure.ValueKind==JsonValueKind.Object)))return new(false,"Ludusavi rapporterede fejl",game,json);
            // The per-game checks run only when a game name is given. FindAsync passes null
            // because its search term is not yet a manifest name.
            if(game is not null){
                // Only DiscoverAsync sets allowEmpty. An empty games object then counts as
                // success, so a game with no saves yet is not reported as missing.
                if(allowEmpty&&root.TryGetProperty("games",out var emptyGames)&&emptyGames.ValueKind==JsonValueKind.Object&&!emptyGames.EnumerateObject().Any())return new(true,"Ingen savefiler endnu",game,json);
                if(!root.TryGetProperty("games",out var games)||games.ValueKind!=JsonValueKind.Object||!games.TryGetProperty(game,out var selected))return new(false,"Spillet mangler i Ludusavis resultat",game,json);
                // An entry without a decision passes. Any decision other than Processed marks the
                // run as incomplete.
                if(selected.TryGetProperty("decision",out var decision)&&decision.GetString()!="Processed")return new(false,"Backup er ufuldstændig",game,json);
            }
            return new(true,"OK",game,json);
        }
        catch(Exception ex) when(ex is IOException or JsonException or System.ComponentModel.Win32Exception){return new(false,"Ludusavi kunne ikke læses");}
        finally{try{
            // Cleanup runs only for auto configs. It deletes the copied manifest first and then
            // empties and removes the rest of that directory.
            if(generatedManifest is not null){
                PlaythroughLibrary.CheckPath(generatedManifest);File.Delete(generatedManifest);
                // This is an iterative depth-first walk. Each directory is listed after its
                // parent, so files are gathered separately and directories in visit order.
                var directory=Path.GetDirectoryName(generatedManifest)!;var stack=new Stack<string>();stack.Push(directory);
                var directories=new List<string>();var remaining=new List<string>();
                while(stack.TryPop(out var current)){
                    PlaythroughLibrary.CheckPath(current);directories.Add(current);
                    foreach(var entry in Directory.EnumerateFileSystemEntries(current)){
                        PlaythroughLibrary.CheckPath(entry);
                        if(Directory.Exists(entry))stack.Push(entry);else remaining.Add(entry);
                    }
                }
                // Files go first so that the non-recursive Directory.Delete calls below find empty
                // folders.
                foreach(var file in remaining){PlaythroughLibrary.CheckPath(file);File.Delete(file);}
                // Reversing the visit order removes children before parents. For auto-x containing
                // sub, the list is [auto-x, sub] and deletion runs sub, then auto-x.
                foreach(var folder in directories.AsEnumerable().Reverse()){PlaythroughLibrary.CheckPath(folder);Directory.Delete(folder);}
            }
        }finally{_commands.Release();}}
    }

    public async Task<SaveResult> FindAsync(Game game,CancellationToken ct=default)
    {
        // When repack folders give an ambiguous save id, only an enabled user-chosen folder
        // resolves it. Disabled settings still fail here.
        var repack=RepackSaveLocations.Find(game.InstallPath);var configured=Settings.Load(game.Id);if(repack.Ambiguous&&configured?.Enabled!=true)return new(false,"Spillets save-ID er ikke entydigt · vælg save-mappe");
        // Any stored settings, enabled or not, decide the name and skip the tool. The install-root
        // record is refreshed with the current repack folders.
        if(configured is not null){RememberInstallRoot(game,configured.ManifestGame,repack.Folders);return new(true,configured.Enabled?"Valgt save-mappe":"Automatisk søgning",configured.ManifestGame);}
        var rootPath=Path.Combine(Config,"install-roots",GameSaveSettingsStore.Key(game.Id)+".json");
        var remembered=File.Exists(rootPath)?JsonSerializer.Deserialize<SaveInstallRoot>(File.ReadAllText(rootPath)):null;
        // The remembered record is used only when its GameId matches. Non-empty repack folders
        // replace its stored extra folders; otherwise the stored ones are kept.
        if(remembered is not null&&remembered.GameId==game.Id){RememberInstallRoot(game,remembered.ManifestGame,repack.Folders.Count>0?repack.Folders:remembered.AdditionalFolders??Array.Empty<string>());return new(true,"Gemt saveplacering",remembered.ManifestGame);}
        // With a null game, ConfigurationFor falls through to the shared config, and InvokeAsync
        // skips its per-game checks.
        var result = await InvokeAsync(new[]{"find","--api","--backup","--normalized",game.Name},null,ct);
        if(!result.Success||result.Json is null)return result;
        using var document=JsonDocument.Parse(result.Json);
        if(!document.RootElement.TryGetProperty("games",out var games)||games.ValueKind!=JsonValueKind.Object)return new(false,"Intet entydigt save-match");
        // Two or more matches fail. Zero matches succeed only when repack folders exist.
        int count=games.EnumerateObject().Count();if(count>1||(count==0&&repack.Folders.Count==0))return new(false,"Intet entydigt save-match");
        // With zero matches the name is built as Cartridge-<key>. Remembering the root lets later
        // calls return at the remembered-record step without running find again.
        string name=count==1?games.EnumerateObject().Single().Name:"Cartridge-"+GameSaveSettingsStore.Key(game.Id);RememberInstallRoot(game,name,repack.Folders);return result with{ManifestGame=name};
    }
    /// <summary>
    /// A missing file, or a record with null AdditionalFolders, gives an empty array.
    /// </summary>
    private string[] AdditionalFolders(string gameId)=>Path.Combine(Config,"install-roots",GameSaveSettingsStore.Key(gameId)+".json") is var path && File.Exists(path)?(JsonSerializer.Deserialize<SaveInstallRoot>(File.ReadAllText(path))?.AdditionalFolders ?? Array.Empty<string>()):Array.Empty<string>();
    private void RememberInstallRoot(Game game,string name,IReadOnlyList<string> folders)
    {
        // If the install path is missing, nothing is stored, so the next FindAsync runs find
        // again.
        if(!Directory.Exists(game.InstallPath))return;
        var directory=Path.Combine(Config,"install-roots");Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory,GameSaveSettingsStore.Key(game.Id)+".json"),JsonSerializer.Serialize(new SaveInstallRoot(game.Id,name,game.InstallPath,folders.ToArray())));
    }
    public async Task<SaveResult> BackupAsync(Game game,CancellationToken ct=default)
    {
        var match=await FindAsync(game,ct);if(!match.Success||match.ManifestGame is null)return match;
        var configured=Settings.Load(game.Id);var useCustom=configured?.Enabled==true;
        // The preview uses the same config choice as the real backup, so both see the same file
        // set.
        var preview=await InvokeAsync(new[]{"backup","--preview","--api","--no-cloud-sync","--path",Archive,match.ManifestGame},match.ManifestGame,ct,useCustom);
        if(!preview.Success)return preview;
        using(var document=JsonDocument.Parse(preview.Json!)){
            // The && binds tighter than ||, so the check fails when the game entry is missing or
            // when both files and registry are missing or empty. One registry key with no files
            // still goes ahead.
            if(!document.RootElement.TryGetProperty("games",out var games)||!games.TryGetProperty(match.ManifestGame,out var game_)||
               (!game_.TryGetProperty("files",out var files)||!files.EnumerateObject().Any())&&(!game_.TryGetProperty("registry",out var registry)||!registry.EnumerateObject().Any()))return new(false,"Ingen lokale savefiler fundet",match.ManifestGame,preview.Json);
            var backupDestination=new SaveBackupSettingsStore(_dataRoot).Load().Destination;
            // Only fully qualified file paths are checked. The backup is refused when the
            // configured destination overlaps the parent folder of any save file.
            if(backupDestination is not null&&game_.TryGetProperty("files",out var candidateFiles)&&candidateFiles.EnumerateObject().Any(file=>Path.IsPathFullyQualified(file.Name)&&SaveBackupSettingsStore.Overlaps(backupDestination,Path.GetDirectoryName(file.Name))))
                return new(false,"Backupmappen overlapper spillets saves. Vælg en separat backupmappe.");
        }
        // --differential-limit 0 is passed alongside the configured full limit. The format is
        // simple or zip, chosen by the constructor flag.
        var result=await InvokeAsync(new[]{"backup","--api","--force","--no-cloud-sync","--format",_simpleArchive?"simple":"zip","--full-limit",_fullLimit.ToString(CultureInfo.InvariantCulture),"--differential-limit","0","--path",Archive,match.ManifestGame},match.ManifestGame,ct,useCustom);
        // Only a successful run gets its status replaced. Failures keep the status from
        // InvokeAsync.
        return result with{Status=result.Success?"Backup gemt":result.Status};
    }
    public async Task<SaveDiscovery> DiscoverAsync(Game game, CancellationToken ct)
    {
        var match=await FindAsync(game,ct);if(!match.Success||match.ManifestGame is null)return new(false,"Saveplacering mangler · vælg mappe",Array.Empty<string>());
        // allowEmpty lets a recognized game with no save files yet come back as success.
        var preview=await InvokeAsync(new[]{"backup","--preview","--api","--no-cloud-sync","--path",Archive,match.ManifestGame},match.ManifestGame,ct,Settings.Load(game.Id)?.Enabled==true,true);if(!preview.Success||preview.Json is null)return new(false,preview.Status,Array.Empty<string>());
        using var document=JsonDocument.Parse(preview.Json);var paths=new List<string>();
        // When the allowEmpty branch accepted an empty games object, this lookup finds nothing and
        // paths stays empty, which gives the awaiting-first-save status.
        if(document.RootElement.GetProperty("games").TryGetProperty(match.ManifestGame,out var selected)){
            if(selected.TryGetProperty("files",out var files)&&files.ValueKind==JsonValueKind.Object)paths.AddRange(files.EnumerateObject().Select(file=>file.Name));
            // Registry keys for which SaveRegistryPolicy.IsMachineSettings is true are left out of
            // the listed paths.
            if(selected.TryGetProperty("registry",out var registry)&&registry.ValueKind==JsonValueKind.Object)paths.AddRange(registry.EnumerateObject().Where(key=>!SaveRegistryPolicy.IsMachineSettings(key)).Select(key=>key.Name));
        }
        var configured=Settings.Load(game.Id);
        // An enabled chosen folder wins. Otherwise folders are worked out from the manifest entry.
        var configuredFolders=configured is not null&&configured.Enabled?new[]{configured.Folder}:await ExpectedSaveFoldersAsync(game,match.ManifestGame,ct);
        // Unlike ConfigurationFor, duplicates are removed here ignoring case.
        var folders=configuredFolders.Concat(AdditionalFolders(game.Id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var discovery=new SaveDiscovery(true,paths.Count==0?"Save-match fundet · afventer første save":$"Saveplacering fundet · {paths.Count} filer/nøgler",paths,folders);
        // Each discovery overwrites save-discovery/<key>.json for the game before it is returned.
        var directory=Path.Combine(_dataRoot,"save-discovery");Directory.CreateDirectory(directory);File.WriteAllText(Path.Combine(directory,GameSaveSettingsStore.Key(game.Id)+".json"),JsonSerializer.Serialize(discovery));return discovery;
    }
    private async Task<string[]> ExpectedSaveFoldersAsync(Game game,string name,CancellationToken ct)
    {
        // This takes the gate itself, so DiscoverAsync calls it only after its InvokeAsync has
        // returned and released the gate.
        await _commands.WaitAsync(ct);string? configuration=null;try{
            configuration=ConfigurationFor(name);var (code,stdout)=await _runner.RunAsync(_executable,new[]{"--config",configuration,"--no-manifest-update","manifest","show","--api"},ct);if(code!=0)return Array.Empty<string>();
            // A nonzero exit or a missing game or files entry gives no folders rather than an
            // error.
            using var document=JsonDocument.Parse(stdout);if(!document.RootElement.TryGetProperty(name,out var game_)||!game_.TryGetProperty("files",out var files))return Array.Empty<string>();
            var folders=new List<string>();foreach(var file in files.EnumerateObject()){
                // An entry is skipped only when its when list is non-empty and every condition
                // names an os other than windows. [{os:linux},{os:mac}] is skipped, while
                // [{os:linux},{store:steam}] is kept because a condition without os counts.
                if(file.Value.TryGetProperty("when",out var when)&&when.GetArrayLength()>0&&!when.EnumerateArray().Any(condition=>!condition.TryGetProperty("os",out var os)||os.GetString()=="windows"))continue;
                // Known placeholders are expanded for the current user and install path, and
                // forward slashes become the platform separator.
                var value=file.Name.Replace("<winDocuments>",Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)).Replace("<winLocalAppData>",Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).Replace("<winAppData>",Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).Replace("<home>",Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).Replace("<base>",game.InstallPath).Replace('/',Path.DirectorySeparatorChar);
                // Entries that still hold placeholders or glob characters, or that are not
                // absolute, are dropped. A path with an extension, such as
                // <winDocuments>/Foo/save.dat, becomes its folder, Documents\Foo.
                if(value.IndexOfAny(new[]{'<','>','*','?','[',']'})<0&&Path.IsPathFullyQualified(value)){if(Path.HasExtension(value))value=Path.GetDirectoryName(value)!;folders.Add(value);}
            }
            // Case-insensitive distinct, matching the merge in DiscoverAsync.
            return folders.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }finally{try{if(configuration is not null&&Path.GetFileName(configuration).StartsWith("auto-",StringComparison.Ordinal))Directory.Delete(configuration,true);}finally{_commands.Release();}}
    }
    /// <summary>
    /// This runs on the manifest name alone with no FindAsync step, so callers must pass an already
    /// resolved name.
    /// </summary>
    public Task<SaveResult> BackupsAsync(string manifestGame,CancellationToken ct=default)
        =>InvokeAsync(new[]{"backups","--api","--path",Archive,manifestGame},manifestGame,ct);
    public Task<SaveResult> RestorePreviewAsync(string manifestGame,string backupId,CancellationToken ct=default)
        =>InvokeAsync(new[]{"restore","--preview","--api","--no-cloud-sync","--path",Archive,"--backup",backupId,manifestGame},manifestGame,ct);
    public async Task<IReadOnlyList<BackupVersion>> ListVersionsAsync(Game game,CancellationToken ct=default)
    {
        var match=await FindAsync(game,ct);if(!match.Success||match.ManifestGame is null)return Array.Empty<BackupVersion>();
        var backups=await BackupsAsync(match.ManifestGame,ct);if(!backups.Success||backups.Json is null)return Array.Empty<BackupVersion>();
        using var document=JsonDocument.Parse(backups.Json);if(!document.RootElement.TryGetProperty("games",out var games)||!games.TryGetProperty(match.ManifestGame,out var game_)||!game_.TryGetProperty("backups",out var backupItems)||backupItems.ValueKind!=JsonValueKind.Array)return Array.Empty<BackupVersion>();
        // Each version needs name and when. A missing property or an unparsable date throws
        // instead of being skipped.
        return backupItems.EnumerateArray().Select(version=>new BackupVersion(version.GetProperty("name").GetString()!,DateTimeOffset.Parse(version.GetProperty("when").GetString()!))).ToArray();
    }
    public async Task<RestorePlan> PlanRestoreAsync(Game game,string backupId,CancellationToken ct=default)
    {
        var match=await FindAsync(game,ct);if(!match.Success||match.ManifestGame is null)return new(false,match.Status,null,0);
        // The id "." is refused, and the id must appear exactly once in the listed versions.
        var backups=await ListVersionsAsync(game,ct);if(backupId=="."||backups.Count(version=>version.Id==backupId)!=1)return new(false,"Backupversionen mangler eller er ikke entydig",null,0);
        var preview=await RestorePreviewAsync(match.ManifestGame,backupId,ct);if(!preview.Success||preview.Json is null)return new(false,preview.Status,null,0);
        using var document=JsonDocument.Parse(preview.Json);
        if(!document.RootElement.TryGetProperty("games",out var games)||!games.TryGetProperty(match.ManifestGame,out var selected))return new(false,"Restore-preview fandt ingen spil",null,0);
        int count=0;
        if(selected.TryGetProperty("files",out var files)&&files.ValueKind==JsonValueKind.Object){
            var current=Settings.Load(game.Id);if(current?.Enabled==true){
                // The trailing separator keeps a sibling folder from matching. With C:\S the
                // prefix is C:\S\, so C:\S2\a is rejected.
                var folder=Path.TrimEndingDirectorySeparator(Path.GetFullPath(current.Folder))+Path.DirectorySeparatorChar;
                // When a chosen folder is enabled, every file must lie under it and the version
                // must hold no registry keys. Otherwise the restore would write outside that
                // folder.
                if(files.EnumerateObject().Any(file=>!Path.GetFullPath(file.Name).StartsWith(folder,StringComparison.OrdinalIgnoreCase))||
                   (selected.TryGetProperty("registry",out var registry)&&registry.ValueKind==JsonValueKind.Object&&registry.EnumerateObject().Any()))
                    return new(false,"Denne version tilhører en anden saveplacering. Vælg den oprindelige save-mappe først.",null,0);
            }
            count+=files.EnumerateObject().Count();
        }
        if(selected.TryGetProperty("registry",out var keys)&&keys.ValueKind==JsonValueKind.Object)
            count+=keys.EnumerateObject().Count();
        // The plan counts file and registry entries together. A total of zero is a failure, not an
        // empty plan.
        return count>0?new(true,"Restore-preview klar",match.ManifestGame,count):new(false,"Restore-preview fandt ingen filer",null,0);
    }
    public Task<SaveResult> RestoreAsync(string manifestGame,string backupId,CancellationToken ct=default)
        =>InvokeAsync(new[]{"restore","--api","--force","--no-cloud-sync","--path",Archive,"--backup",backupId,manifestGame},manifestGame,ct);
    /// <summary>
    /// Public callers always get the hash check after a real restore.
    /// </summary>
    public Task RestorePortableAsync(PlaythroughRevision revision,IReadOnlyDictionary<string,string> targets,CancellationToken ct,bool previewOnly=false)
        =>RestorePortableCoreAsync(revision,targets,ct,previewOnly,true);
    /// <summary>
    /// Reads a legacy backup by restoring its files into a staging folder, then hashing them to
    /// build verified progress entries.
    /// </summary>
    public async Task<(string ManifestGame, ProgressFile[] Progress)> InspectLegacyAsync(Game game,string backupId,Func<string,string> logicalPath,CancellationToken ct)
    {
        var match=await FindAsync(game,ct);
        if(!match.Success||match.ManifestGame is null)throw new IOException("Tidligere saves kunne ikke identificeres.");
        var preview=await RestorePreviewAsync(match.ManifestGame,backupId,ct);
        if(!preview.Success||preview.Json is null)throw new IOException("Tidligere saves kunne ikke læses.");
        using var document=JsonDocument.Parse(preview.Json);
        // A save whose registry holds progress, as judged by SaveRegistryPolicy.HasProgress,
        // cannot be imported and throws.
        var selected=document.RootElement.GetProperty("games").GetProperty(match.ManifestGame);if(SaveRegistryPolicy.HasProgress(selected))throw new UnsupportedRegistrySaveException();
        var fileProperties=selected.GetProperty("files").EnumerateObject().ToArray();
        // The hash starts empty and the size comes from the preview's bytes. Both are replaced
        // after staging.
        var files=fileProperties.Select(file=>new ProgressFile(logicalPath(file.Name),file.Name,"",file.Value.GetProperty("bytes").GetInt64())).ToArray();
        // Staged files are named by index under a unique folder. The map is keyed by logical path,
        // so two files with the same logical path make ToDictionary throw.
        var staging=Path.Combine(Config,"legacy-import-"+Guid.NewGuid().ToString("N"));var temporary=files.Select((file,index)=>(file.Path,Path.Combine(staging,index.ToString()))).ToDictionary(value=>value.Item1,value=>value.Item2);
        // This is a minimal revision that carries only the progress files, manifest game and
        // backup id that the restore needs.
        var revision=new PlaythroughRevision(1,"",Array.Empty<string>(),"","","","","","","","",DateTimeOffset.UtcNow,files,match.ManifestGame,backupId,[],null);
        // Content is not verified here because the expected hashes are still empty.
        await RestorePortableCoreAsync(revision,temporary,ct,false,false);
        // The stored hash and length come from the staged copy, not from the preview figures.
        var verified=new List<ProgressFile>();foreach(var file in files){var path=temporary[file.Path];verified.Add(file with{Hash=await PlaythroughLibrary.HashAsync(path,ct),Length=new FileInfo(path).Length});}
        // The staging folder is removed only when nothing else is left inside it.
        foreach(var path in temporary.Values)File.Delete(path);if(Directory.Exists(staging)&&!Directory.EnumerateFileSystemEntries(staging).Any())Directory.Delete(staging);
        return (match.ManifestGame,verified.ToArray());
    }
    private async Task RestorePortableCoreAsync(PlaythroughRevision revision,IReadOnlyDictionary<string,string> targets,CancellationToken ct,bool previewOnly,bool verifyContent)
    {
        // A revision with no progress files never runs the tool.
        if(revision.Progress.Length==0)return;
        // Each restore gets its own config folder, so runs never share a config file.
        string config=Path.Combine(Config,"restore-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(config);
        try{
            // Each progress file is redirected from its source to the target named by its logical
            // path. A target missing for any path throws KeyNotFoundException.
            SaveBackupSettingsStore.WriteJson(Path.Combine(config,"config.yaml"),new{manifest=new{enable=false},cloud=new{synchronize=false},restore=new{toggledRegistry=SaveRegistryPolicy.RestoreExclusions(revision.ManifestGame)},redirects=revision.Progress.Select(f=>new{kind="restore",source=f.Source.Replace('\\','/'),target=targets[f.Path].Replace('\\','/')}).ToArray()});
            // The preview always runs first, even when a real restore follows.
            using(var document=JsonDocument.Parse(await Invoke(true))){
                // The game entry must list files, and SaveRegistryPolicy must confirm that
                // settings are excluded; otherwise the restore is refused.
                if(!document.RootElement.TryGetProperty("games",out var games)||!games.TryGetProperty(revision.ManifestGame,out var selected)||!selected.TryGetProperty("files",out var files)||!SaveRegistryPolicy.RestoreExcludesSettings(selected))throw new InvalidDataException("Gennemspilningen kan ikke indlæses som filbaserede saves.");
                var expected=targets.Values.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The redirected paths (or the original name where none is given) must equal the
                // target set exactly, ignoring case. A single extra or missing path stops the
                // restore before anything is written.
                if(!files.EnumerateObject().Select(f=>f.Value.TryGetProperty("redirectedPath",out var r)&&r.ValueKind==JsonValueKind.String?r.GetString()!:f.Name).Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(expected))throw new InvalidDataException("Saveplaceringen på denne pc skal kontrolleres før gennemspilningen kan indlæses.");
            }
            if(previewOnly)return;
            // The real restore runs only after the preview has matched the expected targets.
            await Invoke(false);
            // The filter keeps all progress files or none, depending on verifyContent. Each target
            // must exist and hash to the revision's stored value.
            foreach(var file in revision.Progress.Where(progress=>verifyContent)){if(!File.Exists(targets[file.Path])||await PlaythroughLibrary.HashAsync(targets[file.Path],ct)!=file.Hash)throw new IOException("De indlæste saves kunne ikke verificeres. Reparer skiftet under Gemte spil.");}
        }finally{var configPath=Path.Combine(config,"config.yaml");if(File.Exists(configPath))File.Delete(configPath);if(!Directory.EnumerateFileSystemEntries(config).Any())Directory.Delete(config);}
        // This local helper runs outside the gate, so a portable restore can overlap other runs.
        async Task<string> Invoke(bool preview){
            var command=new List<string>{"--config",config,"--no-manifest-update","restore","--api","--no-cloud-sync","--path",Archive,"--backup",revision.BackupId,revision.ManifestGame};
            // The mode flag goes last, after the game name.
            command.Add(preview?"--preview":"--force");
            var (Code,Stdout)=await _runner.RunAsync(_executable,command,ct);
            // A nonzero exit throws. Stdout is returned only for successful runs.
            if(Code!=0)throw new IOException("Ludusavi kunne ikke indlæse denne gennemspilning.");return Stdout;
        }
    }
    /// <summary>
    /// One record per game is stored as install-roots/&lt;key&gt;.json, and both FindAsync and
    /// AutomaticConfigurationFor read it.
    /// </summary>
    private sealed record SaveInstallRoot(string GameId,string ManifestGame,string InstallPath,string[]? AdditionalFolders=null);
}
