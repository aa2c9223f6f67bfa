using System.Threading;
using System.Text.Json;
using LorroVel;
namespace QualeZo.Windows; public sealed partial class CartridgeCoordinator:IDisposable
{
/// <summary>
/// Runs the checks in order, asks the save service for a restore plan, then stores it as the one
/// pending restore, replacing any earlier one.
/// </summary>
async Task<CartridgeReply> CreateRestorePreviewAsync(string id,string backupId,CancellationToken ct)
{
 // Backup ids that are blank or longer than 256 characters are refused before any lookup.
 if(string.IsNullOrWhiteSpace(backupId)||backupId.Length>256)return Rejected("invalid_backup_id");
 var game=FindGame(id);if(game is null)return Rejected("game_not_found");
 if(_journal.Latest(id)?.State=="unknown")return Rejected("previous_execution_unknown");
 lock(_stateGate)if(_active is not null)return Rejected("session_already_active");
 if(_runtime.IsRunning(game))return Rejected("game_still_running");
 var plan=await _saves.PlanRestoreAsync(game,backupId,ct);
 if(!plan.Success||plan.ManifestGame is null)return new(false,"restore_preview_failed",Message:plan.Status);
 // The confirmation token expires five minutes after creation; the profile id stays null when the
 // save service has no profile support.
 var pending=new PendingRestore(Guid.NewGuid().ToString("N"),id,backupId,plan.ManifestGame,plan.ChangedItems,DateTimeOffset.UtcNow.AddMinutes(5),_saves is ICartridgeSaveProfiles profiles?profiles.CurrentProfile.Id:null);
 lock(_stateGate)_pendingRestore=pending;
 return new(true,"restore_preview_ready",ConfirmationId:pending.Token,ChangedItems:plan.ChangedItems);
 static CartridgeReply Rejected(string reason)=>new(false,reason);
}
/// <summary>
/// Yields null without profile support; otherwise scopes to the current profile.
/// </summary>
IDisposable? CaptureProfile()=>(_saves as ICartridgeSaveProfiles)?.ForProfile((_saves as ICartridgeSaveProfiles)!.CurrentProfile);
}
