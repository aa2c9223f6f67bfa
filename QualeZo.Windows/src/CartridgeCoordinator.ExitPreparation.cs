/*
 * Prepares an exit by closing running games and securing their saves, while keeping the cartridge
 * open on any failure. If games are running, the first call returns a confirmation token and a
 * later call must echo it. The confirmed call closes the games, finishes the active session with a
 * required backup, and then backs up every other game queued in _exitBackups. Queued entries are
 * removed only after a successful backup, so a failed or interrupted exit retries them on the next
 * call.
 */
using LorroVel;
namespace QualeZo.Windows;
public sealed partial class CartridgeCoordinator:IDisposable
{
    private sealed partial record ActiveSession(string Id,Game Game,CartridgeProfile Profile);
    private async Task<CartridgeReply> PrepareExitLockedAsync(CartridgeRequest request,CancellationToken ct)
    {
        string root=_deviceRoot;
        string profileId=_saves is UnconfiguredPlayerSaves?"setup":SaveProfile.ForSaves(root).Id;
        ActiveSession? active;
        lock(_stateGate)active=_active;
        var running=_catalog.All().Where(_runtime.IsRunning).OrderBy(game=>game.Id,StringComparer.Ordinal).ToArray();
        if(_saves is UnconfiguredPlayerSaves&&running.Length>0)return new(false,"setup_game_running","Gem og luk åbne spil, før Spillerdata aktiveres. De tidligere filer er bevaret.");
        var runningIds=running.Select(game=>game.Id).ToArray();
        var pending=_pendingExit;
        // Games from a matching pending exit that have already stopped are still queued for
        // backup, even though no new confirmation covers them.
        var resumable=pending!=null&&pending.Operation==request.Operation&&pending.ProfileId==profileId
            ?pending.Games.Select(FindGame).OfType<Game>().Where(game=>running.All(candidate=>candidate.Id!=game.Id)).ToArray()
            :[];
        // The token is honoured only if the operation, profile, session, expiry and exact
        // ordinal-sorted running ids all match. For example, if the pending games were [a,b] and
        // only [a] runs now, a fresh token is issued instead.
        if(running.Length>0&&
            (pending==null||request.ConfirmationId!=pending.Token||pending.Operation!=request.Operation||pending.ProfileId!=profileId||
            pending.SessionId!=active?.Id||pending.Expires<DateTimeOffset.UtcNow||!pending.Games.AsSpan().SequenceEqual(runningIds)))
        {_pendingExit=new(Guid.NewGuid().ToString("N"),request.Operation,profileId,active?.Id,runningIds,DateTimeOffset.UtcNow.AddMinutes(5));
            var message=running.Length==0?"":"Åbne spil: "+string.Join(", ",running.Select(game=>game.Name))+". Husk at gemme først.\n";
            return new(false,"activity_confirmation_required",message.Trim(),ConfirmationId:_pendingExit.Token,RunningGameIds:runningIds);}
        _pendingExit=null;
        var journal=new CartridgeActionJournal(Path.Combine(root,"actions.sqlite"));
        // TryAdd keeps an earlier queued profile. The active game is skipped because
        // FinishLockedAsync backs it up itself.
        foreach(var game in running.Concat(resumable).Where(game=>game.Id!=active?.Game.Id))_exitBackups.TryAdd(game.Id,(game,SaveProfile.ForSaves(root)));
        if(!await CloseRunningAsync(running,journal,"exit_close:",ct).ConfigureAwait(false))return ExitCloseManually();
        if(active!=null)
        {var result=await FinishLockedAsync(active.Game.Id,ct,requireBackup:true).ConfigureAwait(false);
            if(!result.Success)return result.Code=="profile_backup_failed"
                ?new(false,"exit_backup_failed","Spillet er lukket, men gemte spil kunne ikke sikres. Cartridge forbliver åben.")
                :result;}
        // ToArray snapshots the queue, because entries are removed inside the loop.
        foreach(var (id,item) in _exitBackups.ToArray())
        {
            var (game,profile)=item;
            // A game that was restarted aborts the exit and leaves its entry queued.
            if(_runtime.IsRunning(game))return ExitCloseManually();
            using var scope=(_saves as ICartridgeSaveProfiles)?.ForProfile(profile);
            string intent=journal.Begin("exit_backup:"+game.Id);
            var result=await _saves.BackupAsync(game,ct).ConfigureAwait(false);journal.Complete(intent,result.Success);
            if(!result.Success)return new(false,"exit_backup_failed","Gemte spil kunne ikke sikres. Cartridge forbliver åben.");
            _exitBackups.Remove(id);
        }
        // A final check catches any game started while the backups ran.
        if(_catalog.All().Any(_runtime.IsRunning))return ExitCloseManually();
        return new(true,"activity_stopped");
    }
    private static CartridgeReply ExitCloseManually()=>new(false,"game_still_running","Spillet er stadig åbent. Gem dine fremskridt og luk spillet. Cartridge forbliver åben.");
    /// <summary>
    /// This variant's wording is for profile switching rather than exit.
    /// </summary>
    private static CartridgeReply CloseManually()=>new(false,"game_still_running","Spillet er stadig åbent. Gå tilbage, gem dine fremskridt og luk spillet, før du skifter profil.");
}
