using System.Text.Json.Serialization;

namespace LorroVel;

public sealed record TransferIdentity(long Bytes,string ResourceKey,bool RangeSupported,string? ValidatorHash=null,string? SourceSha256=null,DateTimeOffset? ModifiedUtc=null){
 /// <summary>
 /// Both byte counts must be equal and positive. When both sides have a SHA-256, those decide,
 /// case-insensitively; otherwise the resource key and a non-null validator hash must both match.
 /// Example: both 500 bytes, one hash missing, same key, validators "x" and "x" gives true, but a
 /// null validator gives false.
 /// </summary>
 public bool SameContent(TransferIdentity next)=>Bytes>0&&Bytes==next.Bytes&&((SourceSha256!=null&&next.SourceSha256!=null)?SourceSha256.Equals(next.SourceSha256,StringComparison.OrdinalIgnoreCase):ResourceKey==next.ResourceKey&&ValidatorHash!=null&&ValidatorHash==next.ValidatorHash);
 /// <summary>
 /// Both the old and the new identity must accept ranges, so a server that drops range support
 /// forces a fresh download even for identical content.
 /// </summary>
 public bool CanResume(TransferIdentity next)=>RangeSupported&&next.RangeSupported&&SameContent(next);
}
/// <summary>
/// The ETag, URL and cookie flag are left out of JSON, so serialized output carries only the
/// identity.
/// </summary>
public sealed record TransferSource(TransferIdentity Identity,[property:JsonIgnore]string? StrongETag=null,[property:JsonIgnore]string? Url=null,[property:JsonIgnore]bool UseCookie=true);
/// <summary>
/// ResumePreserved tells that the partial files were kept for a later resume or review.
/// </summary>
public sealed class DownloadSourceException(string code,string message,bool permanent=false,TimeSpan? retryAfter=null,bool resumePreserved=false):HttpRequestException(message){public string Code{get;}=code;public bool Permanent{get;}=permanent;public TimeSpan? RetryAfter{get;}=retryAfter;public bool ResumePreserved{get;}=resumePreserved;}
public sealed class UnconfiguredPlayerSaves:ICartridgePlaythroughs,ICartridgeSaves,ICartridgeSaveProfiles,ICartridgeSaveDiscovery,ICartridgeSaveConfiguration{
 /// <summary>
 /// Pending actions report this text, the same text that Status carries.
 /// </summary>
 static InvalidOperationException Pending()=>new("Vælg Spillerdata i opsætningen først.");
 public CartridgeProfile CurrentProfile=>throw Pending();
 public SaveBackupStatus Status=>new(null,0,null,"Vælg Spillerdata i opsætningen først.");
 public SavedGameChoice? CurrentSavedGame(Game game)=>null;public IReadOnlyList<SavedGameChoice> List(Game game)=>Array.Empty<SavedGameChoice>();public bool CanResume(Game game)=>false;
 public IDisposable ForProfile(CartridgeProfile profile)=>throw Pending();
 public Task PrepareAsync(Game game,CancellationToken ct)=>Task.FromException(Pending());public Task RecoverAsync(Game game,CancellationToken ct)=>Task.FromException(Pending());public Task CreateAsync(Game game,string name,string? copyProgress,CancellationToken ct)=>Task.FromException(Pending());
 public Task SelectAsync(Game game,string run,CancellationToken ct)=>Task.FromException(Pending());public Task RenameAsync(Game game,string run,string name,CancellationToken ct)=>Task.FromException(Pending());
 public Task ResolveAsync(Game game,string progress,CancellationToken ct)=>Task.FromException(Pending());public Task ImportLegacyAsync(Game game,CancellationToken ct)=>Task.FromException(Pending());
 /// <summary>
 /// Sync completes without error instead of faulting, so a sync pass does nothing until a folder is
 /// set.
 /// </summary>
 public Task SyncAsync(CancellationToken ct)=>Task.CompletedTask;
 public Task<string?> DownloadAsync(Game game,CancellationToken ct)=>Task.FromException<string?>(Pending());
 /// <summary>
 /// These result-returning calls give a false-flagged result with the status message instead of
 /// failing, so callers can show it.
 /// </summary>
 public Task<SaveResult> ConfigureAsync(Game game,string? folder,CancellationToken ct)=>Task.FromResult(new SaveResult(false,Status.Message,null,null));
 public Task<SaveDiscovery> DiscoverAsync(Game game,CancellationToken ct)=>Task.FromResult(new SaveDiscovery(false,Status.Message,Array.Empty<string>(),null));
 public Task<SaveResult> BackupAsync(Game game,CancellationToken ct=default)=>Task.FromResult(new SaveResult(false,Status.Message,null,null));
 public Task<IReadOnlyList<BackupVersion>> ListVersionsAsync(Game game,CancellationToken ct=default)=>Task.FromResult<IReadOnlyList<BackupVersion>>(Array.Empty<BackupVersion>());
 public Task<RestorePlan> PlanRestoreAsync(Game game,string backupId,CancellationToken ct=default)=>Task.FromResult(new RestorePlan(false,Status.Message,null,0));
 public Task<SaveResult> RestoreAsync(string manifestGame,string backupId,CancellationToken ct=default)=>Task.FromResult(new SaveResult(false,Status.Message,null,null));
}
