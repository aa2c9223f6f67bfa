/*
 * Ends a game session once the game has exited, then handles listing save versions and building
 * restore previews. Finishing checks the active session against the id and records playtime and
 * play history. It then runs a post-exit save backup tracked as a journal effect, writes the
 * resulting save status to the catalog and clears the active session.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LorroVel;
using Microsoft.Extensions.Configuration;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    private async Task<CartridgeReply> FinishLockedAsync(
        string id,
        CancellationToken ct,
        bool requireBackup = false)
    {
        ActiveSession? active;
        // Snapshot under the lock. Clearing at the end re-checks the session Id, so a session
        // started meanwhile is not wiped.
        lock (_stateGate) active = _active;
        if (active is null || active.Game.Id != id) return new(false, "no_active_session");
        using var profileScope = active.Profile is null
            ? null
            : ((ICartridgeSaveProfiles)_saves).ForProfile(active.Profile);
        // Returns before anything is recorded, so the caller can retry once the game stops.
        if (_runtime.IsRunning(active.Game)) return new(false, "game_still_running");
        _journal.ObservePlaytime(active.Id, ended: true, confirmed: true);
        if (active.Profile is not null)
            _catalog.RecordPlayed(active.Profile.Id, active.Game.Id, DateTimeOffset.UtcNow);
        _journal.SetState(active.Id, "stopped", "game_exit_confirmed");
        var effect = _journal.BeginEffect(active.Id, "post_exit_backup");
        SaveResult backup;
        try
        {
            backup = await _saves.BackupAsync(active.Game, ct);
            var savedGame = (_saves as ICartridgePlaythroughs)?.CurrentSavedGame(active.Game);
            if (savedGame is not null)
                _journal.BindPlaytime(active.Id, savedGame.Id);
            _journal.CompleteEffect(effect, backup.Success ? "completed" : "failed", backup.Success ? "backup_saved" : "backup_unprotected");
        }
        catch (OperationCanceledException)
        {
            // On cancellation the effect is never completed and the session is marked unknown
            // before rethrowing.
            _journal.SetState(active.Id, "unknown", "post_exit_backup_unknown");
            throw;
        }
        catch (Exception)
        {
            // Any other failure is treated as an unsuccessful backup, and finishing continues.
            backup = new(false, "Backup fejlede");
            _journal.CompleteEffect(effect, "failed", "backup_failed");
        }
        // Returning here leaves the session stopped but still active, with the catalog untouched.
        if (requireBackup && !backup.Success)
            return new(false, "profile_backup_failed", "Spillet er lukket, men gemte spil kunne ikke sikres. Profilen er ikke skiftet.");
        // A failed backup keeps its status text, prefixed to flag unprotected saves.
        var result = active.Game with { SaveStatus = backup.Success ? backup.Status : "Saves ikke beskyttet: " + backup.Status };
        _catalog.Upsert(result);
        _journal.SetState(active.Id, "completed", backup.Success ? "session_backed_up" : "session_unprotected");
        lock (_stateGate) if (_active?.Id == active.Id) _active = null;
        return new(true, "session_finished", result.SaveStatus, "completed");
    }
    private async Task<CartridgeReply> VersionsAsync(string id, CancellationToken ct)
    {
        using var profileScope = CaptureProfile();
        var game = FindGame(id); if (game is null) return new(false, "game_not_found");
        return new(true, "versions", Versions: await _saves.ListVersionsAsync(game, ct));
    }
    private async Task<CartridgeReply> RestorePreviewAsync(string id, string backupId, CancellationToken ct)
    {
        using var profileScope = CaptureProfile();
        await _effects.WaitAsync(ct);
        // Holding `_effects` serializes preview creation, and `finally` releases it even on
        // exceptions.
        try { return await CreateRestorePreviewAsync(id, backupId, ct); } finally { _effects.Release(); }
    }
}
