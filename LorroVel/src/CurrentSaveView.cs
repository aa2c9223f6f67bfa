namespace LorroVel;
public static class CurrentSaveView
{
    /// <summary>
    /// Each scanned entry pairs a revision (Item1) with a path (Item2), and entries are grouped per
    /// profile, game and playthrough. The run folder is taken as two directory levels above the
    /// first entry's path, so every entry in a group is assumed to share that run.
    /// </summary>
    public static async Task PublishAsync(PlaythroughLibrary library,string root,CancellationToken ct)
    {
        foreach (var group in library.Scan(root).GroupBy(x=>(x.Item1.ProfileId,x.Item1.GameKey,x.Item1.PlaythroughId)))
        {
            var heads=PlaythroughLibrary.Heads(group.Select(x=>x.Item1));
            var run=Path.GetDirectoryName(Path.GetDirectoryName(group.First().Item2))!;
            // The lock file is opened with FileShare.None and disposed at the end of each loop
            // pass, so no other process can open it while this run is recovered and republished.
            using var runLock=new FileStream(PlaythroughLibrary.SafeChild(run,".current.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            PlaythroughLibrary.Hidden(Path.Combine(run,".current.lock"),true);
            // Interrupted work is settled before anything new is staged: legacy leftovers first,
            // then any pending flat publication recorded in the intent file.
            await RecoverLegacyAsync(library,run,ct);
            await FinishAsync(library,run,ct);
            var legacy=PlaythroughLibrary.SafeChild(run,"Aktuelt");
            var legacyRevision=PlaythroughLibrary.Read<PlaythroughRevision>(Path.Combine(legacy,".current.json"));
            if(Directory.Exists(legacy))await VerifyViewAsync(library,legacy,ct);
            var current = PlaythroughLibrary.Read<PlaythroughRevision>(Path.Combine(run, ".current.json"));
            var conflict = PlaythroughLibrary.SafeChild(run, "Vælg fremskridt.txt");
            // More than one head means divergent progress, so a notice is left in the run folder.
            // With exactly one head the notice is removed again.
            if (heads.Length != 1)
                await File.WriteAllTextAsync(conflict, "Der er spillet videre på flere enheder. Åbn Gemte spil i Cartridge og vælg, hvilke fremskridt du vil fortsætte. Alle muligheder er bevaret. Filerne her viser den senest færdiggjorte kopi.", ct);
            else if (File.Exists(conflict)) File.Delete(conflict);
            // With several heads the view stays on the last finished copy. For example, with two
            // heads and an existing current.json, head equals current, the Id check below is
            // false, and nothing is republished.
            var head = heads.Length == 1 ? heads[0] : current ?? legacyRevision;
            if(head is null)continue;
            if(current?.Id!=head.Id)
            {
                // With no current.json, an existing Ludusavi folder or readme belongs to nobody
                // known, so publishing stops rather than overwrite it.
                if(current is not null)await VerifyArchiveAsync(library,current,run,ct);else if(Directory.Exists(Path.Combine(run,"Ludusavi"))||File.Exists(Path.Combine(run,"Gemt spil.txt")))throw new IOException("Mappen indeholder egne filer. De er bevaret.");
                // Single throws unless exactly one scanned entry in the group has the head's Id.
                var source=group.Single(x=>x.Item1.Id==head.Id).Item2;
                await library.VerifyAsync(head,source,ct);
                // The staging folder is a direct child of the run with a random "N"-format GUID,
                // which is the name shape FinishAsync later demands.
                var staging=PlaythroughLibrary.SafeChild(run,".flat-"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(staging,"Ludusavi"));
                PlaythroughLibrary.Hidden(staging,true);
                foreach(var file in head.Files)
                {
                    var target=PlaythroughLibrary.SafeChild(staging,"Ludusavi/"+file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(PlaythroughLibrary.SafeChild(source,"Ludusavi/"+file.Path),target);
                }
                SaveBackupSettingsStore.WriteJson(Path.Combine(staging,".current.json"),head);
                PlaythroughLibrary.Hidden(Path.Combine(staging,".current.json"),true);
                var readme=Path.Combine(staging,"Gemt spil.txt");
                await File.WriteAllTextAsync(readme,$"{head.ProfileName} · {head.GameName} · {head.Name}\nGemt på {head.DeviceName}, {head.CreatedUtc.ToLocalTime():g}.\n\nHer er dine fremskridt, inklusive spillets egne save slots og autosaves. Mappen opdateres automatisk.\nLudusavi-mappen er en almindelig backup. Behold mapping.yaml sammen med filerne.\nMapper og filer med punktum hjælper med synkronisering og skal ikke redigeres.\n",ct);
                // The staged view is verified before the intent is written, so the intent only
                // ever points at a complete, checked stage.
                await VerifyViewAsync(library,staging,ct);
                var intent=Path.Combine(run,".publish-flat.json");
                // Writing the intent is the commit point; from here FinishAsync, whether called
                // next or on a later run, carries the swap through.
                SaveBackupSettingsStore.WriteJson(intent,new Publication(head.Id,Path.GetFileName(staging)));
                PlaythroughLibrary.Hidden(intent,true);
                await FinishAsync(library,run,ct);
            }
            // The legacy folder is deleted only after the new archive matches the head and the
            // legacy view itself still verifies.
            if(Directory.Exists(legacy))
            {
                await VerifyArchiveAsync(library,head,run,ct);
                await VerifyViewAsync(library,legacy,ct);
                DeleteOwnedView(legacy,run);
            }
        }
    }
    /// <summary>
    /// Resumable swap driven by the intent file. Each step checks what already happened, so it can
    /// be rerun after a crash at any point, and the intent is deleted last.
    /// </summary>
    private static async Task FinishAsync(PlaythroughLibrary library,string run,CancellationToken ct)
    {
        var intent=PlaythroughLibrary.SafeChild(run,".publish-flat.json");
        var publication=PlaythroughLibrary.Read<Publication>(intent);
        if(publication is null)return;
        // The short-circuit keeps the slice safe: a Stage shorter than six characters fails
        // StartsWith before [6..] is taken.
        if(!publication.Stage.StartsWith(".flat-",StringComparison.Ordinal)||!Guid.TryParseExact(publication.Stage[6..],"N",out _))throw new InvalidDataException("Ugyldig save-publicering.");
        var stage=PlaythroughLibrary.SafeChild(run,publication.Stage);
        var next=PlaythroughLibrary.Read<PlaythroughRevision>(Path.Combine(stage,".current.json"));
        var current=PlaythroughLibrary.Read<PlaythroughRevision>(Path.Combine(run,".current.json"));
        var previous=PlaythroughLibrary.SafeChild(run,".previous-flat");
        // A missing staged current.json means the stage was already cleaned up, so the swap must
        // have completed and current.json must name the published revision.
        if(next is null)
        {
            if(current?.Id!=publication.Revision)throw new InvalidDataException("Save-publiceringen kunne ikke bekræftes.");
            await VerifyArchiveAsync(library,current,run,ct);
        }
        else
        {
            if(next.Id!=publication.Revision)throw new InvalidDataException("Ugyldig save-publicering.");
            var stagedArchive=Path.Combine(stage,"Ludusavi");
            var liveArchive=PlaythroughLibrary.SafeChild(run,"Ludusavi");
            // If the staged archive is gone it was already moved to the live location, so only the
            // metadata steps below are redone.
            if(Directory.Exists(stagedArchive))
            {
                await VerifyViewAsync(library,stage,ct);
                if(Directory.Exists(liveArchive))
                {
                    // A live archive without current.json is unrecorded content and is left in
                    // place.
                    if(current is null)throw new IOException("Ukendt indhold er bevaret.");
                    await VerifyArchiveAsync(library,current,run,ct);
                    Directory.CreateDirectory(previous);PlaythroughLibrary.Hidden(previous,true);
                    SaveBackupSettingsStore.WriteJson(Path.Combine(previous,".current.json"),current);
                    // The old archive and its revision are parked in .previous-flat before the
                    // staged archive takes its place, so a copy exists at every moment.
                    Directory.Move(liveArchive,PlaythroughLibrary.SafeChild(previous,"Ludusavi"));
                }
                Directory.Move(stagedArchive,liveArchive);
            }
            await VerifyArchiveAsync(library,next,run,ct);
            File.Copy(Path.Combine(stage,"Gemt spil.txt"),Path.Combine(run,"Gemt spil.txt"),true);
            SaveBackupSettingsStore.WriteJson(Path.Combine(run,".current.json"),next);
            PlaythroughLibrary.Hidden(Path.Combine(run,".current.json"),true);
        }
        if(Directory.Exists(previous))
        {
            if(PlaythroughLibrary.Read<PlaythroughRevision>(Path.Combine(previous,".current.json"))is null)throw new InvalidDataException("Den tidligere kopi kunne ikke bekræftes.");
            await VerifyViewAsync(library,previous,ct);DeleteOwnedView(previous,run);
        }
        if(Directory.Exists(stage))
        {
            // After the move, only the staged current.json and readme may remain; anything else
            // stops cleanup and keeps the stage.
            if(PlaythroughLibrary.Files(stage).Any(f=>Path.GetRelativePath(stage,f) is not (".current.json"or"Gemt spil.txt")))throw new IOException("Ukendt indhold i arbejdsmappen er bevaret.");
            DeleteOwnedView(stage,run);
        }
        File.Delete(intent);
    }
    /// <summary>
    /// Cleans up the older layout: restores the previous view when the current one is missing, and
    /// discards an old staging folder without finishing that publication.
    /// </summary>
    private static async Task RecoverLegacyAsync(PlaythroughLibrary library,string run,CancellationToken ct)
    {
        var previous=PlaythroughLibrary.SafeChild(run,".previous-current");
        var current=PlaythroughLibrary.SafeChild(run,"Aktuelt");
        if(Directory.Exists(previous))
        {
            await VerifyViewAsync(library,previous,ct);
            if(!Directory.Exists(current)){Directory.Move(previous,current);PlaythroughLibrary.Hidden(current,false);}
            else
            {
                await VerifyViewAsync(library,current,ct);DeleteOwnedView(previous,run);
            }
        }
        var intent=PlaythroughLibrary.SafeChild(run,".publish.json");
        var publication=PlaythroughLibrary.Read<Publication>(intent);if(publication is null)return;
        // Old-layout stage names are ".current-" (nine characters) followed by an "N"-format GUID.
        if(!publication.Stage.StartsWith(".current-",StringComparison.Ordinal)||!Guid.TryParseExact(publication.Stage[9..],"N",out _))throw new InvalidDataException("Ugyldig save-publicering.");
        var stage=PlaythroughLibrary.SafeChild(run,publication.Stage);
        if(Directory.Exists(stage)){await VerifyViewAsync(library,stage,ct);DeleteOwnedView(stage,run);}
        File.Delete(intent);
    }
    /// <summary>
    /// Checks the revision through the library, then requires every file under Ludusavi to be one
    /// the revision lists, compared case-insensitively with forward slashes. A missing archive
    /// passes only when the revision lists no files.
    /// </summary>
    private static async Task VerifyArchiveAsync(PlaythroughLibrary library,PlaythroughRevision revision,string path,CancellationToken ct)
    {
        await library.VerifyAsync(revision,path,ct);
        var expected=revision.Files.Select(f=>f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var archive=PlaythroughLibrary.SafeChild(path,"Ludusavi");
        if(!Directory.Exists(archive))
        {
            if(expected.Count==0)return;
            throw new IOException("Savefiler mangler.");
        }
        foreach(var file in PlaythroughLibrary.Files(archive)) if(!expected.Contains(Path.GetRelativePath(archive,file).Replace('\\', '/')))throw new IOException("Backupmappen er ændret manuelt. Indholdet er bevaret.");
    }
    /// <summary>
    /// A view is a folder holding current.json, an archive that matches it, and at most the readme
    /// besides. Any other file means manual edits, and the folder is kept.
    /// </summary>
    private static async Task VerifyViewAsync(PlaythroughLibrary library,string path,CancellationToken ct)
    {
        PlaythroughLibrary.CheckPath(path);
        var revision=PlaythroughLibrary.Read<PlaythroughRevision>(Path.Combine(path,".current.json"))??throw new InvalidDataException("Backupmappen indeholder andre filer. Den er ikke blevet overskrevet.");
        await VerifyArchiveAsync(library,revision,path,ct);
        foreach(var file in PlaythroughLibrary.Files(path))
        {
            var relative=Path.GetRelativePath(path,file).Replace('\\', '/');
            // The Ludusavi/ prefix is compared case-sensitively, while archive entries themselves
            // were matched case-insensitively above.
            if(!relative.StartsWith("Ludusavi/",StringComparison.Ordinal)&&relative is not (".current.json"or"Gemt spil.txt"))throw new IOException("Backupmappen er ændret manuelt. Indholdet er bevaret.");
        }
    }
    /// <summary>
    /// Recursive deletion is allowed only for a direct child of the run folder, compared by full
    /// path.
    /// </summary>
    private static void DeleteOwnedView(string path,string run)
    {
        if(Path.GetDirectoryName(Path.GetFullPath(path))!=Path.GetFullPath(run))throw new IOException("Ugyldig arbejdsmappe.");
        PlaythroughLibrary.CheckPath(path);Directory.Delete(path,true);
    }
    private sealed record Publication(string Revision,string Stage);
}
/// <summary>
/// Positional record; value equality compares all eight members, Basis by its own equality.
/// </summary>
public sealed record ActiveCurrentSave(int FormatVersion,string LibraryId,string GameId,string OwnerId,string PlaythroughId,string ProgressId,PlayerDataDocument Basis,string OperationId);
/// <summary>
/// Positional record grouping a path, target, source, SHA-256 string and byte count.
/// </summary>
public sealed record CurrentSaveRestoreInput(string Path,string Target,string Source,string Sha256,long Bytes);
