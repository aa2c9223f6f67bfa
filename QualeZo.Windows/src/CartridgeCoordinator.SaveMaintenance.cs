/*
 * Runs either a save-folder reconfiguration or a manual backup for one game as a journaled
 * session, serialized through the shared _effects semaphore. It refuses early when an exit is
 * prepared or a restart is pending, the game is not found, its latest journal state is "unknown",
 * a session is active, or the game is running. Otherwise it opens a journal session and effect,
 * calls the save service, records the outcome in the journal and catalog, and maps exceptions to
 * replies.
 */
using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    private async Task<CartridgeReply> SaveMaintenanceAsync(
        CartridgeRequest request, bool configure, CancellationToken ct)
    {
        using var profileScope = CaptureProfile();
        // Awaited before the try, so a cancelled wait never reaches the Release in finally.
        await _effects.WaitAsync(ct);
        try
        {
            if (_exitPreparedUntil > DateTimeOffset.UtcNow
                || CartridgeSetup.RestartPending(_deviceRoot))
                return new CartridgeReply(false, "cartridge_closing", "Cartridge er ved at lukke.");
            var game = FindGame(request.GameId);
            if (game is null) return new CartridgeReply(false, "game_not_found");
            // The generic catch below writes "unknown", so an interrupted run blocks later runs
            // for that game.
            if (_journal.Latest(game.Id)?.State == "unknown")
                return new CartridgeReply(false, "previous_execution_unknown");
            lock (_stateGate)
            {
                if (_active is not null)
                    return new CartridgeReply(false, "session_already_active");
                // Any pending restore is discarded inside the same lock as the active-session
                // check.
                _pendingRestore = null;
            }
            if (_runtime.IsRunning(game))
                return new CartridgeReply(false, "game_still_running", "Luk spillet først.");
            // The cast in the configure branch depends on this check.
            if (configure && _saves is not ICartridgeSaveConfiguration)
                return new CartridgeReply(false, "configuration_unavailable");
            var session = _journal.Begin(game.Id);
            var effect = _journal.BeginEffect(
                session.Id,
                configure ? "save_configuration" : "manual_backup");
            try
            {
                var result = configure
                    ? await ((ICartridgeSaveConfiguration)_saves).ConfigureAsync(
                        game, request.SaveFolder!, ct)
                    : await _saves.BackupAsync(game, ct);
                _journal.CompleteEffect(
                    effect, result.Success ? "completed" : "failed",
                    "save_maintenance_finished");
                _journal.SetState(
                    session.Id,
                    result.Success ? "completed" : "failed",
                    "save_maintenance_finished");
                // A configure call always sets the "backup pending" status, even when it fails. A
                // backup shows result.Status, prefixed when the backup did not succeed.
                _catalog.Upsert(game with
                {
                    SaveStatus = configure
                        ? "Saveplacering ændret · backup afventer"
                        : result.Success ? result.Status : $"Saves ikke beskyttet: {result.Status}"
                });
                return new CartridgeReply(
                    result.Success,
                    result.Success ? "save_maintenance_completed"
                        : "save_maintenance_failed", result.Status);
            }
            catch (ArgumentException exception)
            {
                // Both the effect and the session are closed as failed, with a specific reason.
                _journal.CompleteEffect(effect, "failed", "invalid_save_folder");
                _journal.SetState(session.Id, "failed", "invalid_save_folder");
                return new CartridgeReply(false, "invalid_save_folder", exception.Message);
            }
            catch (Exception)
            {
                // Any other exception, including cancellation, leaves the effect uncompleted and
                // marks the session "unknown".
                _journal.SetState(session.Id, "unknown", "save_maintenance_unknown");
                return new CartridgeReply(
                    false,
                    "save_maintenance_unknown",
                    "Handlingen blev afbrudt. Kontrollér saves før du prøver igen.");
            }
        }
        finally
        {
            _effects.Release();
        }
    }
}
