/*
 * Refreshes a game's descriptive metadata and turns each outcome into a CartridgeReply with a
 * status code and user message instead of throwing. The store service is tried first, then the
 * configured metadata source, and afterwards the catalog is updated so later lookups see the
 * fetched title.
 */
using LorroVel;
using System.Net.Http;
using System.Threading;
using System.Text.Json;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    private async Task<CartridgeReply> RefreshMetadataAsync(string id, CancellationToken ct)
    {
        var game = FindGame(id);
        if (game is null)
        {
            return new CartridgeReply(false, "game_not_found");
        }
        // A null store service makes this comparison false, so the method falls through to the
        // metadata source.
        if (_storeService?.ApplyLibraryInformation(game) == true)
        {
            return new CartridgeReply(true, "metadata_updated", "Spiloplysninger fra det fælles katalog er opdateret.");
        }
        if (!_metadata.IsConfigured)
        {
            return new CartridgeReply(false, "metadata_not_configured",
                "Opsæt datakilden i Kit → Indstillinger → Spilbibliotek → Datakilder.");
        }
        try
        {
            var result = await _metadata.RefreshAsync(game, ct);
            // A result with a source id but no selected source counts as success and returns
            // before anything is written to the catalog.
            if (result is not null && result.SourceId is not null && result.SelectedSource is null)
            {
                return new CartridgeReply(true, "metadata_cached_legacy",
                    "Gemte oplysninger og billeder er bevaret. Vælg et nyt spilmatch for at hente fra de nye kilder.");
            }
            if (result is not null && result.Title != game.Name)
            {
                _catalog.UpdateSourceTitle(game.Id, result.Title);
            }
            // This lookup runs after the title update. When it resolves to an entry with a
            // different Id that has no stored metadata, the result is copied there with GameId
            // rewritten, and existing metadata is left untouched.
            var saveTarget = _catalog.Find(game.Id);
            if (result is not null && saveTarget is not null && saveTarget.Id != game.Id
                && GameMetadataStore.Load(saveTarget.Id) is null)
            {
                GameMetadataStore.Save(result with { GameId = saveTarget.Id });
            }
            return result is null
                ? new CartridgeReply(false, "metadata_no_match",
                    "Intet sikkert match i datakilden. Ret spillets navn og prøv igen.")
                : new CartridgeReply(true, "metadata_updated", "Spiloplysninger og billede er opdateret.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
            or InvalidDataException or IOException or System.Security.Cryptography.CryptographicException
            or InvalidOperationException or JsonException)
        {
            // Only the listed exception types become this reply, including a TaskCanceledException
            // from cancelling the token. Any other exception from the refresh propagates to the
            // caller.
            return new CartridgeReply(false, "metadata_unavailable", "Spiloplysninger kunne ikke hentes.");
        }
    }
}
