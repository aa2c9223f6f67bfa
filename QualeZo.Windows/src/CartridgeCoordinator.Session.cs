using System.ComponentModel;
using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    /// <summary>
    /// How long a prepared exit keeps new launches and save maintenance out while Cartridge, the
    /// television or Windows is closing.
    /// </summary>
    private static readonly TimeSpan ExitWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Closes running games and secures their saves (two-phase, see PrepareExitLockedAsync), then
    /// runs the caller's exit action. Any reply other than activity_stopped is returned as it is,
    /// including the confirmation request. The exit action runs outside the effects gate, so it
    /// may take its time without holding other requests; the exit window keeps launches and
    /// backups from starting meanwhile and is lifted again when the action does not succeed.
    /// </summary>
    public async Task<CartridgeReply> ExecuteExitAsync(
        CartridgeRequest request,
        Func<CancellationToken, Task<CartridgeReply>> afterExit,
        CancellationToken ct)
    {
        await _effects.WaitAsync(ct);
        try
        {
            var prepared = await PrepareExitLockedAsync(request, ct);
            if (!prepared.Success || prepared.Code != "activity_stopped") return prepared;
            _exitPreparedUntil = DateTimeOffset.UtcNow.Add(ExitWindow);
        }
        finally { _effects.Release(); }
        var succeeded = false;
        try
        {
            var reply = await afterExit(ct);
            succeeded = reply.Success;
            return reply;
        }
        finally
        {
            if (!succeeded) _exitPreparedUntil = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Selects one profile (profile.select) or a group of 1-4 players (players.select). Open
    /// games belong to the current players, so with games running the first call answers
    /// profile_game_running with a token; the same call with that token, for the same switch and
    /// the same open games, closes them, secures their saves under the current players and only
    /// then switches. A failed close or backup leaves the profile unchanged.
    /// </summary>
    private async Task<CartridgeReply> SelectProfileAsync(CartridgeRequest request, CancellationToken ct)
    {
        IReadOnlyList<string>? ids = request.Operation == "players.select"
            ? request.PlayerProfileIds
            : request.ProfileId is null ? null : [request.ProfileId];
        if (ids is null || ids.Count is < 1 or > PlayerGroups.MaximumPlayers
            || ids.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 128)
            || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
            return new(false, "invalid_profile_id");
        await _effects.WaitAsync(ct);
        try
        {
            if (_exitPreparedUntil > DateTimeOffset.UtcNow)
                return new(false, "cartridge_closing", "Cartridge er ved at lukke.");
            // Every id must be known before any game is closed for the switch.
            var known = _playerProfiles?.Index.Profiles()
                ?? new CartridgeProfileStore(Path.Combine(_deviceRoot, "profiles.sqlite")).All();
            var selected = ids.Select(id => known.FirstOrDefault(profile => profile.Id == id)).ToArray();
            if (selected.Any(profile => profile is null))
                return new(false, "profile_not_found", "Profilen findes ikke.");
            var from = SaveProfile.ForSaves(_deviceRoot).Id;
            var to = PlayerGroups.Identity(selected!).Id;
            ActiveSession? active;
            lock (_stateGate) active = _active;
            var running = _catalog.All().Where(_runtime.IsRunning).OrderBy(game => game.Id, StringComparer.Ordinal).ToArray();
            var runningIds = running.Select(game => game.Id).ToArray();
            if (running.Length > 0 && from != to)
            {
                var pending = _pendingProfile;
                if (pending is null || request.ConfirmationId != pending.Token || pending.From != from || pending.To != to
                    || pending.Session != active?.Id || pending.Expires < DateTimeOffset.UtcNow
                    || !pending.Games.AsSpan().SequenceEqual(runningIds))
                {
                    _pendingProfile = new(Guid.NewGuid().ToString("N"), from, to, runningIds, active?.Id,
                        DateTimeOffset.UtcNow.AddMinutes(5));
                    return new(false, "profile_game_running",
                        "Åbne spil: " + string.Join(", ", running.Select(game => game.Name)) +
                        ". Gem dine fremskridt; spillene lukkes, før profilen skiftes.",
                        ConfirmationId: _pendingProfile.Token, RunningGameIds: runningIds);
                }
                _pendingProfile = null;
                var journal = new CartridgeActionJournal(Path.Combine(_deviceRoot, "actions.sqlite"));
                // The same close and 8-second wait as an exit; a game still open after that is
                // closed by the player.
                if (!await CloseRunningAsync(running, journal, "profile_close:", ct).ConfigureAwait(false)) return CloseManually();
                // Games opened outside a session are backed up here, under the players they were
                // played by; the session's own game is backed up by FinishLockedAsync below.
                foreach (var game in running.Where(game => game.Id != active?.Game.Id))
                {
                    using var scope = CaptureProfile();
                    var backup = await _saves.BackupAsync(game, ct).ConfigureAwait(false);
                    if (!backup.Success)
                        return new(false, "profile_backup_failed", "Spillet er lukket, men gemte spil kunne ikke sikres. Profilen er ikke skiftet.");
                }
            }
            // Reselecting the same players (in any order) keeps their saves, so their games stay
            // open and their session runs on.
            if (active is not null && from != to)
            {
                var finished = await FinishLockedAsync(active.Game.Id, ct, requireBackup: true).ConfigureAwait(false);
                if (!finished.Success) return finished;
            }
            if (_playerProfiles is not null) _playerProfiles.SelectPlayers(ids);
            else SaveProfile.SelectPlayers(_deviceRoot, ids);
            return new(true, "profile_selected", "Profilen er skiftet.");
        }
        catch (ArgumentException exception)
        {
            return new(false, "invalid_profile_id", exception.Message);
        }
        finally { _effects.Release(); }
    }

    /// <summary>
    /// Asks each running game to close, journaled under the prefix and the game id, and polls every
    /// 200 ms for up to 8 seconds until all have exited. False when a game refused the request or is
    /// still open after the wait; the player then closes it.
    /// </summary>
    private async Task<bool> CloseRunningAsync(Game[] running, CartridgeActionJournal journal, string intentPrefix, CancellationToken ct)
    {
        foreach (var game in running)
        {
            var intent = journal.Begin(intentPrefix + game.Id);
            var closed = _runtime.RequestClose(game);
            journal.Complete(intent, closed);
            if (!closed) return false;
        }
        var deadline = DateTimeOffset.UtcNow.AddSeconds(8);
        while (running.Any(_runtime.IsRunning) && DateTimeOffset.UtcNow < deadline)
            await Task.Delay(200, ct).ConfigureAwait(false);
        return !running.Any(_runtime.IsRunning);
    }

    /// <summary>
    /// Starts a game for the current players: their saves are put in place first, the start is
    /// journaled, and a confirmed start becomes the active session that MonitorAsync follows until
    /// the game exits and its saves are backed up. A caller that names the save owner it showed is
    /// refused once the players have changed.
    /// </summary>
    private async Task<CartridgeReply> LaunchAsync(string gameId, CancellationToken ct, string? saveOwnerId)
    {
        using var profileScope = CaptureProfile();
        await _effects.WaitAsync(ct);
        try
        {
            if (_exitPreparedUntil > DateTimeOffset.UtcNow || CartridgeSetup.RestartPending(_deviceRoot))
                return new(false, "cartridge_closing", "Cartridge er ved at lukke.");
            var game = FindGame(gameId);
            if (game is null) return new(false, "game_not_found");
            if (_storeService?.BlocksGame(game.Id) == true)
                return new(false, "game_blocked", "Spillet kan ikke startes fra Cartridge.");
            if (_journal.Latest(game.Id)?.State == "unknown")
                return new(false, "previous_execution_unknown");
            var profiles = _saves as ICartridgeSaveProfiles;
            var profile = profiles?.CurrentProfile;
            if (saveOwnerId is not null && saveOwnerId != profile?.Id)
                return new(false, "players_changed", "Spillergruppen er ændret. Åbn Gemte spil igen.");
            lock (_stateGate)
            {
                if (_active is not null)
                    return new(false, "session_already_active");
                // A restore prepared before the start no longer matches the saves the game writes.
                _pendingRestore = null;
            }
            if (_runtime.IsRunning(game))
                return new(false, "game_still_running", "Spillet kører allerede. Vælg Fortsæt for at vise det.");
            var session = _journal.Begin(game.Id);
            var launched = false;
            try
            {
                if (profiles is not null)
                {
                    var prepare = _journal.BeginEffect(session.Id, "prepare_profile_saves");
                    try { await profiles.PrepareAsync(game, ct); }
                    catch (Exception exception) when (exception is InvalidOperationException or IOException
                        or InvalidDataException or UnauthorizedAccessException or ArgumentException)
                    {
                        _journal.CompleteEffect(prepare, "failed", "profile_saves_not_ready");
                        _journal.SetState(session.Id, "failed", "profile_saves_not_ready");
                        return new(false, "profile_saves_not_ready", exception is InvalidOperationException
                            ? exception.Message
                            : "Dine gemte spil kunne ikke gøres klar. Filerne er bevaret.");
                    }
                    _journal.CompleteEffect(prepare, "completed", "profile_saves_ready");
                }
                _journal.SetState(session.Id, "launching", "game_launch_requested");
                await _runtime.LaunchAsync(game, ct);
                launched = true;
                if (!await _runtime.WaitForConfirmedStartAsync(game, ct))
                {
                    _journal.SetState(session.Id, "failed", "game_start_unconfirmed");
                    return new(false, "game_start_unconfirmed", "Spillet startede ikke. Prøv igen.");
                }
            }
            catch (FileNotFoundException exception)
            {
                // The runtime names the missing part in the message (game_install_missing or
                // game_executable_missing).
                _journal.SetState(session.Id, "failed", exception.Message);
                return new(false, exception.Message, "Spillets filer blev ikke fundet. Kontrollér installationen.");
            }
            catch (Exception exception) when (!launched && exception is InvalidOperationException or Win32Exception)
            {
                _journal.SetState(session.Id, "failed", "game_launch_failed");
                return new(false, "game_launch_failed", exception is InvalidOperationException && exception.Message.Contains(' ')
                    ? exception.Message
                    : "Spillet kunne ikke startes. Kontrollér installationen og prøv igen.");
            }
            catch (Exception) when (!launched)
            {
                _journal.SetState(session.Id, "failed", "game_launch_cancelled");
                throw;
            }
            catch (Exception)
            {
                // The game may be running although the start was not confirmed.
                _journal.SetState(session.Id, "unknown", "game_start_unknown");
                throw;
            }
            _journal.SetState(session.Id, "running", "game_started");
            if (profile is not null)
                _journal.StartPlaytime(session.Id, game.Id, profile.Id, (_saves as ICartridgePlaythroughs)?.CurrentSavedGame(game)?.Id);
            lock (_stateGate) _active = new ActiveSession(session.Id, game, profile);
            _ = Task.Run(() => MonitorAsync(session.Id, game));
            return new(true, "game_started", "Spillet er startet.", "running");
        }
        finally { _effects.Release(); }
    }
}
