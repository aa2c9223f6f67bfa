/*
 * Handles per-game session queries for the coordinator: reporting status, bringing a running
 * game's window forward, clearing a session whose outcome is unknown, and watching a launched game
 * until it stops. Status and acknowledgement combine the journal's latest record with live runtime
 * checks. MonitorAsync records playtime while waiting for a stop, then calls FinishAsync, which
 * runs finishing one at a time through the _effects semaphore.
 */
using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    CartridgeReply Status(string id)
    {
        Game? game = FindGame(id);
        if (game is null) return new(false, "game_not_found");
        SessionRecord? latest = _journal.Latest(id);
        // A focusable window overrides the journal; otherwise the latest record's state is used,
        // falling back to "idle" when no record or state exists, e.g. no window and state
        // "finished" gives "finished".
        var state = _runtime.HasFocusableWindow(game) ? "running" : latest?.State == "unknown" ? "unknown" : latest?.State ?? "idle";
        return new(true, "status", game.SaveStatus, state);
    }

    CartridgeReply Resume(string id)
    {
        Game? game = FindGame(id);
        if (game is null) return new(false, "game_not_found");
        // The profile check comes before the running and focus checks, so its error takes
        // precedence.
        if (_saves is ICartridgeSaveProfiles profiles && !profiles.CanResume(game)) return new(false, "different_profile_running", Message: "Spillet kører med en anden profil. Luk spillet før du skifter fremskridt.");
        if (!_runtime.IsRunning(game)) return new(false, "game_not_running");
        if (!_runtime.FocusRunning(game)) return new(false, "game_focus_failed", Message: "Spilvinduet kunne ikke vises. Prøv via proceslinjen.");
        return new(true, "game_focused", Message: "Spillet er vist igen.", SessionState: "running");
    }

    CartridgeReply AcknowledgeUnknown(string id)
    {
        SessionRecord? latest = _journal.Latest(id);
        Game? game = FindGame(id);
        // A missing game and a non-unknown session both give no_unknown_session.
        if (latest?.State != "unknown" || game is null) return new(false, "no_unknown_session");
        if (_runtime.IsRunning(game)) return new(false, "game_still_running");
        _journal.SetState(latest.Id, "unknown_acknowledged", "user_acknowledged_unknown");
        // Clears _active only if it is still this session, so a newer session stays active.
        lock (_stateGate) if (_active?.Id == latest.Id) _active = null;
        return new(true, "unknown_acknowledged");
    }

    async Task MonitorAsync(string sessionId, Game game)
    {
        try
    {
        Task<bool> stopped = _runtime.WaitForConfirmedStopAsync(game, CancellationToken.None);
        while (!stopped.IsCompleted)
        {
            // Wakes at least every ten seconds so playtime is observed while the stop is pending.
            await Task.WhenAny(stopped, Task.Delay(TimeSpan.FromSeconds(10)));
            if (!stopped.IsCompleted && _runtime.IsRunning(game)) _journal.ObservePlaytime(sessionId, false, true);
        }
        // Only a confirmed stop finishes the session.
        if (await stopped)
        {
            _journal.ObservePlaytime(sessionId, true, true);
            await FinishAsync(game.Id, CancellationToken.None);
            return;
        }
        _journal.ObservePlaytime(sessionId, true, false);
    }
    catch (Exception)
    {
        // After any failure the session is marked unknown, but only if it is still the active one.
        _journal.ObservePlaytime(sessionId, true, false);
        lock (_stateGate)
        {
            if (_active?.Id == sessionId)
            {
                _journal.SetState(sessionId, "unknown", "lifecycle_unknown");
                return;
            }
        }
    }
    }

    async Task<CartridgeReply> FinishAsync(string id, CancellationToken ct)
    {
        // A cancelled wait throws before the try, so Release runs only after a successful acquire.
        await _effects.WaitAsync(ct);
        try
        {
            return await FinishLockedAsync(id, ct, false);
        }
        finally { _effects.Release(); }
    }
}
