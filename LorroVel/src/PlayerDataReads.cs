using System.Text.Json;

namespace LorroVel;

/// <summary>
/// Read-only handler for player data requests: profiles, player groups,
/// profile settings and saved games. Game requests are enriched with
/// playtime from the session journal when one is available.
/// </summary>
public sealed class PlayerDataReads
{
    private PlayerDataIndex playerIndex;
    private SessionJournal? sessionJournal;

    public PlayerDataReads(PlayerDataIndex index, SessionJournal? sessions = null)
    {
        playerIndex = index;
        sessionJournal = sessions;
    }

    /// <summary>
    /// Checks run in order, so the first failing rule decides the error code.
    /// </summary>
    public CartridgeReply Handle(CartridgeRequest request)
    {
        if (request.Version != 1)
        {
            return new CartridgeReply(false, "unsupported_version");
        }

        if (!CartridgeReadOperations.IsPlayerDataRead(request.Operation))
        {
            return new CartridgeReply(false, "read_operation_required");
        }

        // Only game operations need a game id; other reads pass it through to the index unchecked.
        if (request.Operation.StartsWith("game.", StringComparison.Ordinal)
            && (string.IsNullOrWhiteSpace(request.GameId) || request.GameId.Length > 512))
        {
            return new CartridgeReply(false, "invalid_game_id");
        }

        // Both ids share one error code and one limit of 128 characters; null ids pass.
        if (request.ProfileId is { Length: > 128 }
            || (request.SaveOwnerId?.Length ?? 0) > 128)
        {
            return new CartridgeReply(false, "invalid_profile_id");
        }

        PlayerDataView view = playerIndex.View(
            request.GameId,
            request.ProfileId,
            request.Operation == "game.saves.current");
        // A caller that sends the owner it saw is refused once the active owner differs, including
        // when the index now has no active owner.
        if (request.SaveOwnerId is not null
            && request.SaveOwnerId != view.ActiveOwner?.Id)
        {
            return new CartridgeReply(
                false,
                "players_changed",
                "Spillergruppen er ændret. Åbn Gemte spil igen.");
        }
        IReadOnlyList<SavedGameChoice> savedGames = view.SavedGames;
        PlaytimeSummary? playtime = null;
        // Game reads take per-save and total playtime from the session
        // journal; the larger of the stored and journalled value wins, and
        // the later last-played time is kept.
        if (request.Operation.StartsWith("game.", StringComparison.Ordinal)
            && sessionJournal is not null)
        {
            SessionPlaytimeView playtimeView = sessionJournal.ReadPlaytime(request.GameId);
            // ToArray runs the projection once here, so the reply carries fixed values rather than
            // a query over the journal view.
            savedGames = savedGames.Select(p =>
            {
                PlaytimeSummary? runTime = playtimeView.Runs.GetValueOrDefault(
                    (p.ProfileId, p.Id));
                PlaytimeSummary? ownerTime = playtimeView.Owners.GetValueOrDefault(
                    p.ProfileId);
                return p with
                {
                    PlayedSeconds = Math.Max(p.PlayedSeconds, runTime?.Seconds ?? 0),
                    TotalPlayedSeconds = Math.Max(
                        p.TotalPlayedSeconds,
                        ownerTime?.Seconds ?? 0),
                    LastPlayedUtc = (runTime?.LastPlayedUtc) is { } profiledLast
                        && (p.LastPlayedUtc is not { } t || profiledLast > t)
                            ? profiledLast
                            : p.LastPlayedUtc
                };
            }).ToArray();
            // Falls back to the active owner when no profile is named; with neither, the lookup
            // uses an empty key and playtime stays null unless the journal holds that key.
            playtime = playtimeView.Owners.GetValueOrDefault(
                request.ProfileId ?? view.ActiveOwner?.Id ?? "");
        }

        // Any other read operation that passed the check above, including game operations besides
        // the current save, gets the saved games list.
        return request.Operation switch
        {
            "profile.list" => new CartridgeReply(true, "profiles", Profiles: view.Profiles, PlayerData: view.State),
            "players.groups.list" => new CartridgeReply(true, "player_groups", PlayerGroups: view.Groups, PlayerData: view.State),
            "profile.settings.get" => new CartridgeReply(true, "profile_settings", PlayerSettings: view.Settings, PlayerData: view.State),
            "game.saves.current" => new CartridgeReply(
                true,
                "current_saved_game",
                SavedGames: savedGames,
                PlayerData: view.State,
                Playtime: playtime),
            _ => new CartridgeReply(true, "saved_games", SavedGames: savedGames, PlayerData: view.State),
        };
    }
}
