using System.Text.Json;
using System.Net.Http;
using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    /// <summary>
    /// Reports the chosen game's current saved game and the active profile's playtime; expected
    /// storage, access and JSON failures become an unavailable reply instead of throwing.
    /// </summary>
    private async Task<CartridgeReply> CurrentSavedGameAsync(string gameId, CancellationToken ct)
    {
        using var profile = CaptureProfile();
        // The release sits in finally, so the semaphore is freed on every path, including the
        // early not-found return.
        await _effects.WaitAsync(ct);
        try
        {
            var game = FindGame(gameId);
            if (game is null) return new(false, "game_not_found");
            // If _saves lacks either capability, the reply still succeeds, with an empty
            // saved-game list or null playtime.
            var current = (_saves as ICartridgePlaythroughs)?.CurrentSavedGame(game);
            var profileId = (_saves as ICartridgeSaveProfiles)?.CurrentProfile.Id;
            return new(true, "current_saved_game", SavedGames: current is null ? [] : [_journal.WithPlaytime(game.Id, current)], Playtime: profileId is null ? null : _journal.Playtime(game.Id, profileId, null));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or JsonException) { return new(false, "current_saved_game_unavailable"); }
        finally { _effects.Release(); }
    }
    private async Task<CartridgeReply> SearchMetadataAsync(CartridgeRequest request, CancellationToken ct)
    {
        var game = FindGame(request.GameId);
        if (game is null) return new(false, "game_not_found");
        try
        {
            // A null search term falls back to the game's name.
            return new(true, "metadata_results", Candidates: await _metadata.SearchAsync(request.Search ?? game.Name, request.Page, ct));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or ArgumentException or InvalidOperationException or System.Security.Cryptography.CryptographicException or TaskCanceledException or JsonException)
        {
            return new(false, "metadata_search_failed", "Søgningen kunne ikke gennemføres. Kontrollér datakilden og forbindelsen, og prøv igen.");
        }
    }
}
