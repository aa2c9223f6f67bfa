using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    /// <summary>
    /// Lists and changes a game's playthroughs for the current players. Create starts an empty
    /// playthrough and copy starts one from the progress named by RevisionId; select and rename
    /// name the playthrough by PlaythroughId; resolve keeps the progress named by RevisionId from
    /// a conflict. Changes wait for the game to be closed, are journaled like other save work, and
    /// answer with the updated list.
    /// </summary>
    private async Task<CartridgeReply> ManageSavesAsync(CartridgeRequest request, CancellationToken ct)
    {
        if (_saves is not ICartridgePlaythroughs playthroughs)
            return new(false, "saves_unavailable");
        using var profileScope = CaptureProfile();
        await _effects.WaitAsync(ct);
        try
        {
            var game = FindGame(request.GameId);
            if (game is null) return new(false, "game_not_found");
            if (request.Operation == "game.saves.list")
                return new(true, "saved_games", SavedGames: SavedGames(playthroughs, game));
            var incomplete = request.Operation switch
            {
                "game.saves.create" => string.IsNullOrWhiteSpace(request.Name),
                "game.saves.copy" => string.IsNullOrWhiteSpace(request.Name) || request.RevisionId is null,
                "game.saves.select" => request.PlaythroughId is null,
                "game.saves.rename" => request.PlaythroughId is null || string.IsNullOrWhiteSpace(request.Name),
                "game.saves.resolve" => request.RevisionId is null,
                _ => true
            };
            if (incomplete) return new(false, "invalid_saves_request");
            if (_exitPreparedUntil > DateTimeOffset.UtcNow)
                return new(false, "cartridge_closing", "Cartridge er ved at lukke.");
            if (_journal.Latest(game.Id)?.State == "unknown")
                return new(false, "previous_execution_unknown");
            lock (_stateGate)
            {
                if (_active?.Game.Id == game.Id)
                    return new(false, "session_already_active");
            }
            if (_runtime.IsRunning(game))
                return new(false, "game_still_running", "Luk spillet først.");
            var session = _journal.Begin(game.Id);
            var effect = _journal.BeginEffect(session.Id, request.Operation["game.".Length..].Replace('.', '_'));
            try
            {
                await (request.Operation switch
                {
                    "game.saves.create" => playthroughs.CreateAsync(game, request.Name!, null, ct),
                    "game.saves.copy" => playthroughs.CreateAsync(game, request.Name!, request.RevisionId, ct),
                    "game.saves.select" => playthroughs.SelectAsync(game, request.PlaythroughId!, ct),
                    "game.saves.rename" => playthroughs.RenameAsync(game, request.PlaythroughId!, request.Name!, ct),
                    _ => playthroughs.ResolveAsync(game, request.RevisionId!, ct)
                });
                _journal.CompleteEffect(effect, "completed", "saves_changed");
                _journal.SetState(session.Id, "completed", "saves_changed");
                return new(true, "saves_changed", "Gemte spil er opdateret.", SavedGames: SavedGames(playthroughs, game));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // The save classes check before they change files and give the reason in Danish;
                // other file errors get a fixed text.
                _journal.CompleteEffect(effect, "failed", "saves_change_failed");
                _journal.SetState(session.Id, "failed", "saves_change_failed");
                return new(false, "saves_change_failed",
                    exception is ArgumentException or InvalidOperationException or InvalidDataException
                        ? exception.Message
                        : "Gemte spil kunne ikke ændres. Filerne er bevaret.");
            }
            catch (Exception)
            {
                // As with save maintenance, an interruption leaves the session unknown and the
                // effect open until the saves have been checked.
                _journal.SetState(session.Id, "unknown", "saves_change_unknown");
                return new(false, "saves_change_unknown", "Handlingen blev afbrudt. Kontrollér saves før du prøver igen.");
            }
        }
        finally { _effects.Release(); }
    }

    private IReadOnlyList<SavedGameChoice> SavedGames(ICartridgePlaythroughs playthroughs, Game game) =>
        playthroughs.List(game).Select(choice => _journal.WithPlaytime(game.Id, choice)).ToArray();

    /// <summary>
    /// archive.organize files every available archive of the ZIP library into its game's package
    /// folder; archive.folder.rename gives one game's package folder a new name (Name). Both work
    /// inside the configured ZIP folder only.
    /// </summary>
    private async Task<CartridgeReply> ManageArchiveFoldersAsync(CartridgeRequest request, CancellationToken ct)
    {
        if (_archives is null)
            return new(false, "archive_unavailable");
        var source = _archives.Settings().SourceFolder;
        if (source is null)
            return new(false, "archive_unavailable", "Vælg først ZIP-mappen i Kit.");
        Game? game = null;
        if (request.Operation == "archive.folder.rename")
        {
            game = FindGame(request.GameId);
            if (game is null) return new(false, "game_not_found");
            if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 200)
                return new(false, "invalid_folder_name", "Skriv et mappenavn.");
        }
        await _effects.WaitAsync(ct);
        try
        {
            var folders = new GameFolderLibrary(_deviceRoot, _catalog, new StoreCatalog(_deviceRoot));
            if (game is null)
            {
                // Organizing moves files; it runs on the thread pool so the caller is not blocked.
                await Task.Run(() => folders.Organize(source, _archives, ct), ct);
                return new(true, "archives_organized", "ZIP-biblioteket er ordnet i spilmapper.");
            }
            await Task.Run(() => folders.Rename(source, game.Id, request.Name!, _archives), ct);
            return new(true, "archive_folder_renamed", "Pakkemappen er omdøbt.");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or InvalidDataException)
        {
            return new(false, "archive_folder_failed", exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(false, "archive_folder_failed", "Filerne kunne ikke flyttes. Kontrollér ZIP-mappen og prøv igen.");
        }
        finally { _effects.Release(); }
    }

    /// <summary>
    /// Carries out the restore shown by game.restore_preview. The token is used once and only
    /// for the same game within five minutes, and the restore runs for the players the preview was
    /// made for; a switch of players in between asks for a new preview.
    /// </summary>
    private async Task<CartridgeReply> RestoreCommitAsync(string gameId, string? confirmationId, CancellationToken ct)
    {
        await _effects.WaitAsync(ct);
        try
        {
            PendingRestore? pending;
            lock (_stateGate)
            {
                pending = _pendingRestore;
                if (pending is null || confirmationId is null || pending.Token != confirmationId
                    || pending.GameId != gameId || pending.ExpiresUtc < DateTimeOffset.UtcNow)
                    return new(false, "restore_confirmation_invalid", "Vis gendannelsen igen, og bekræft den inden for fem minutter.");
                if (_active is not null)
                    return new(false, "session_already_active");
                _pendingRestore = null;
            }
            var game = FindGame(gameId);
            if (game is null) return new(false, "game_not_found");
            if (_journal.Latest(game.Id)?.State == "unknown")
                return new(false, "previous_execution_unknown");
            if (_runtime.IsRunning(game))
                return new(false, "game_still_running", "Luk spillet først.");
            IDisposable? profileScope = null;
            if (_saves is ICartridgeSaveProfiles profiles)
            {
                var current = profiles.CurrentProfile;
                if (current.Id != pending.ProfileId)
                    return new(false, "restore_profile_changed", "Spillerne er skiftet siden forhåndsvisningen. Vis gendannelsen igen.");
                profileScope = profiles.ForProfile(current);
            }
            using (profileScope)
            {
                var session = _journal.Begin(game.Id);
                var effect = _journal.BeginEffect(session.Id, "restore_backup");
                try
                {
                    var result = await _saves.RestoreAsync(pending.ManifestGame, pending.BackupId, ct);
                    _journal.CompleteEffect(effect, result.Success ? "completed" : "failed", "restore_finished");
                    _journal.SetState(session.Id, result.Success ? "completed" : "failed", "restore_finished");
                    return new(result.Success, result.Success ? "restore_completed" : "restore_failed", result.Status,
                        ChangedItems: pending.ChangedItems);
                }
                catch (Exception)
                {
                    // A restore stopped halfway may have replaced some files, so the session stays
                    // unknown until the saves have been checked.
                    _journal.SetState(session.Id, "unknown", "restore_unknown");
                    return new(false, "restore_unknown", "Gendannelsen blev afbrudt. Kontrollér saves før du prøver igen.");
                }
            }
        }
        finally { _effects.Release(); }
    }
}
