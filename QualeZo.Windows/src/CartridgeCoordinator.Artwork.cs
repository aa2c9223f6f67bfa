/*
 * Answers artwork requests for a catalog game by finding the game, then either searching or
 * importing images from a web source, or listing images from the metadata service. Both handlers
 * turn a missing game or an expected failure into an unsuccessful CartridgeReply with a code and
 * user-facing text instead of throwing. Exceptions outside each catch filter still reach the
 * caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using LorroVel;
using Microsoft.Extensions.Logging;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    /// <summary>
    /// Returns null when the catalog has no game with this id, and each handler answers
    /// "game_not_found" before doing any network work.
    /// </summary>
    private Game? FindGame(string id) => _catalog.Find(id);

    private async Task<CartridgeReply> WebArtworkAsync(
        CartridgeRequest request,
        CancellationToken ct
    ) {
        var game = FindGame(request.GameId);
        if (game is null)
            return new CartridgeReply(false, "game_not_found", null);
        try {
            // Any operation other than the search name falls through to import.
            if (request.Operation == "game.artwork.search") {
                // A missing source is passed as an empty string, and a missing search text
                // defaults to the game's name.
                var pages = await _webArtwork.SearchAsync(
                    request.ArtworkSource ?? "",
                    request.Search ?? game.Name,
                    ct
                );
                return new CartridgeReply(
                    true,
                    "artwork_pages",
                    null,
                    ArtworkPages: pages
                );
            }
            var candidates = await _webArtwork.ImportAsync(
                game,
                request.ArtworkSource ?? "",
                request.ArtworkPage ?? "",
                ct
            );
            // The message embeds the candidate count and the source, so three images from a source
            // named A read "3 ... A ...".
            return new CartridgeReply(
                true,
                "artwork_imported",
                $"{candidates.Count} billeder fra {request.ArtworkSource} er klar til valg.",
                Artwork: candidates
            );
        }
        catch (Exception exception) when (
            exception is HttpRequestException
                or IOException
                or UnauthorizedAccessException
                or ArgumentException
                or InvalidOperationException
                or TaskCanceledException
                or JsonException
                or RegexMatchTimeoutException
        ) {
            // Only ArgumentException and InvalidOperationException pass their own message to the
            // user, while the other filtered types get a fixed retry hint.
            return new CartridgeReply(
                false,
                "artwork_unavailable",
                exception is ArgumentException or InvalidOperationException
                    ? exception.Message
                    : "Billedkilden kunne ikke læses. Prøv igen eller vælg en anden kilde."
            );
        }
    }

    private async Task<CartridgeReply> ArtworkAsync(
        string id,
        bool refresh,
        CancellationToken ct
    ) {
        var game = FindGame(id);
        if (game is null)
            return new CartridgeReply(false, "game_not_found", null);
        try {
            // An empty list still succeeds, but carries a hint to pick a local image file.
            var images = await _metadata.ArtworkAsync(game, ct, refresh);
            return new CartridgeReply(
                true,
                "artwork_list",
                images.Count == 0
                    ? "Ingen billedforslag fundet. Du kan vælge din egen billedfil."
                    : null,
                Artwork: images
            );
        }
        catch (Exception exception) when (
            exception is HttpRequestException
                or IOException
                or UnauthorizedAccessException
                or ArgumentException
                or InvalidOperationException
                or TaskCanceledException
                or JsonException
                or CryptographicException
        ) {
            // Every caught type here gets the same fixed message.
            return new CartridgeReply(
                false,
                "artwork_unavailable",
                "Billeder kunne ikke hentes. Vælg spiloplysninger, kontrollér forbindelsen, eller brug din egen billedfil."
            );
        }
    }
}
