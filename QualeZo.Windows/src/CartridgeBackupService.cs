/*
 * Backs up player saves in the background and answers the backup requests that reach it. A loop
 * scans every five minutes, or sooner after a wake signal: for each installed game it sends a
 * "game.backup" request to the coordinator. Every pass of the loop, roughly every 30 seconds, also
 * synchronizes saves and copies pending transfers. Request() stores at most one wake signal in
 * _wake, and _scan stops scans from overlapping. The scan's outcome is kept in _scanMessage and
 * added to the status text.
 */
using LorroVel;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace QualeZo.Windows;

public sealed class CartridgeBackupService(GameCatalog catalog, CartridgeCoordinator coordinator, ICartridgePlaythroughs saves, SaveBackupTransfer? transfer, ILogger<CartridgeBackupService> logger, string? dataRoot = null) : BackgroundService
{
    /// <summary>
    /// _scan allows one scan at a time. _wake has a maximum count of 1, so repeated Request calls
    /// collapse into a single pending wake-up.
    /// </summary>
    readonly SemaphoreSlim _scan = new(1, 1), _wake = new(0, 1);
    string _scanMessage = "";

    public SaveBackupStatus Status()
    {
        var status = saves.Status;
        // The scan message goes on its own line, and only when it is non-empty.
        return status with { Message = status.Message + (string.IsNullOrEmpty(_scanMessage) ? "" : "\n" + _scanMessage) };
    }

    public void Configure(string folder)
    {
        // Both rejections throw ArgumentException, which HandleAsync turns into
        // "backup_folder_invalid".
        if (saves is UnconfiguredPlayerSaves) throw new ArgumentException(saves.Status.Message);
        if (saves is CurrentPlayerSaves) throw new ArgumentException("Spillerdataenes placering vælges under Mine mapper.");
        var root = dataRoot ?? CartridgePaths.DataRoot;
        // The exclusions gather each game's absolute install path, its configured save folder and
        // its discovered save folders. Relative install paths are dropped.
        var excluded = catalog.All().Select(game => game.InstallPath).Where(Path.IsPathFullyQualified).ToList();
        foreach (var game in catalog.All())
        {
            var settings = new GameSaveSettingsStore(root).Load(game.Id);
            if (settings is not null) excluded.Add(settings.Folder);
            var discoveryPath = Path.Combine(root, "save-discovery", GameSaveSettingsStore.Key(game.Id) + ".json");
            if (File.Exists(discoveryPath))
            {
                var discovery = JsonSerializer.Deserialize<SaveDiscovery>(File.ReadAllText(discoveryPath));
                excluded.AddRange(discovery?.Folders ?? Array.Empty<string>());
            }
        }
        new SaveBackupSettingsStore(root).Save(folder, excluded);
        // Wakes the loop so the first backup follows soon after the folder is configured.
        Request();
    }

    public void Request()
    {
        // The count check avoids most releases on a full semaphore. The catch covers two callers
        // releasing at the same moment.
        if (_wake.CurrentCount == 0) try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    public async Task<CartridgeReply> HandleAsync(CartridgeRequest request, CancellationToken ct)
    {
        if (request.Version != 1) return new(false, "unsupported_version");
        // Without configured saves, only the status query is answered.
        if (saves is UnconfiguredPlayerSaves && request.Operation != "saves.backup.status") return new(false, "setup_required", "Vælg Spillerdata i opsætningen først.");
        switch (request.Operation)
        {
            case "saves.backup.configure":
                try { Configure(request.BackupFolder); return new(true, "backup_configured", "Backupmappe gemt. Kopiering starter i baggrunden."); }
                catch (ArgumentException ex) { return new(false, "backup_folder_invalid", ex.Message); }
            case "saves.backup.status": return new(true, "backup_status", Status().Message);
            case "saves.backup.run": Request(); return new(true, "backup_queued", "Kontrollerer saves og kopierer backups i baggrunden.");
            case "game.backup.download":
                var game = catalog.Find(request.GameId ?? "");
                if (game is null) return new(false, "game_not_found");
                try { return new(true, "backup_downloaded", await saves.DownloadAsync(game, ct)); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or JsonException) { return new(false, "backup_download_failed", "Backupkopier kunne ikke hentes. Kontrollér backupmappen og forbindelsen."); }
            default: return new(false, "unknown_operation");
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no save setup configured, the service does no background work at all.
        if (saves is UnconfiguredPlayerSaves) return;
        // Yielding lets host startup continue instead of running the first scan synchronously.
        await Task.Yield();
        // MinValue makes the first pass scan at once.
        var nextScan = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Wait(0) consumes the wake signal so it triggers only one scan. A wake is noticed
            // only after the 30-second delay: a Request made 10 seconds into the delay waits up to
            // 20 more seconds.
            try { if (DateTimeOffset.UtcNow >= nextScan || _wake.CurrentCount > 0) { _wake.Wait(0); await ScanAsync(stoppingToken); nextScan = DateTimeOffset.UtcNow.AddMinutes(5); } }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _scanMessage = "Backupkontrol kunne ikke afsluttes. Lokale saves er bevaret.";
                logger.LogWarning("Save backup check failed: {Type}", ex.GetType().Name);
                // A failed scan is retried after the same five-minute interval. Only the exception
                // type name is logged.
                nextScan = DateTimeOffset.UtcNow.AddMinutes(5);
            }
            try
            {
                // Synchronization runs on every pass, even when the scan was skipped or failed.
                if (saves is PlaythroughSaves playthroughs) await playthroughs.SynchronizeAsync(stoppingToken);
                else await saves.SyncAsync(stoppingToken);
                if (transfer is not null) await transfer.CopyPendingAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { logger.LogWarning("Save transfer check failed: {Type}", ex.GetType().Name); }
            try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    async Task ScanAsync(CancellationToken ct)
    {
        if (saves is UnconfiguredPlayerSaves) return;
        // A zero timeout skips this scan if another one holds the lock, rather than waiting for
        // it.
        if (!await _scan.WaitAsync(0, ct)) return;
        try
        {
            var saved = 0; var missing = 0; var busy = 0;
            // Disposed when the scan ends.
            using var activeSaves = saves.ForProfile(saves.CurrentProfile);
            foreach (var game in catalog.All().Where(g => g.Installed))
            {
                var reply = await coordinator.HandleAsync(new(1, "game.backup", game.Id), ct);
                if (reply.Success) saved++;
                else if (reply.Code is "game_still_running" or "session_already_active" or "installation_busy") busy++;
                else missing++;
            }
            // Only failures that are not busy states produce the warning; a scan without such
            // failures clears it.
            _scanMessage = missing == 0 ? "" : "Nogle spil kunne ikke sikkerhedskopieres. Se status på spillets side.";
        }
        finally { _scan.Release(); }
    }
}
