/*
 * Handles two coordinator requests: applying a chosen Steam metadata entry to a catalog game, and
 * rescanning the ZIP archive library, then fetching metadata for archive-installable games that
 * have none stored. Expected failures come back as a CartridgeReply with a status code and Danish
 * user text instead of an exception. During the scan, a three-minute budget limits metadata
 * fetching, but caller cancellation still throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    private async Task<CartridgeReply> SelectMetadataAsync(CartridgeRequest request, CancellationToken ct)
    {
        var game = FindGame(request.GameId);
        // The `is not > 0` pattern also rejects a null id, so `.Value` below cannot fail.
        if (game is null || request.MetadataId is not > 0 || request.MetadataSource != "Steam")
            return new CartridgeReply(false, "invalid_metadata_choice");
        try
        {
            var metadata = await _metadata.SelectAsync(game, request.MetadataId.Value, ct);
            _catalog.UpdateSourceTitle(game.Id, metadata.Title);
            if (request.UseSourceTitle)
                _catalog.ResetTitle(game.Id);
            var updatedGame = _catalog.Find(game.Id);
            // When the re-read game has a different id from the requested one, the metadata is
            // saved again under that id.
            if (updatedGame.Id != game.Id)
                GameMetadataStore.Save(metadata with { GameId = updatedGame.Id });
            return new CartridgeReply(true, "metadata_updated",
                "Spiloplysninger og billeder er gemt.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or ArgumentException or InvalidOperationException or CryptographicException
            or TaskCanceledException or JsonException)
        {
            // TaskCanceledException is in the filter, so cancellation here becomes a failure reply
            // rather than propagating.
            return new CartridgeReply(false, "metadata_select_failed",
                "Spiloplysningerne kunne ikke gemmes. Prøv igen.");
        }
    }

    private async Task<CartridgeReply> ScanArchivesAsync(CancellationToken ct)
    {
        if (_archives is null)
            return new CartridgeReply(false, "archive_unavailable");
        try
        {
            await Task.Run(() => _archives.Scan(ct), ct);
            var games = _catalog.All().Where(game => game.CanInstallFromArchive).ToArray();
            if (!_metadata.IsConfigured)
                return new CartridgeReply(true, "archives_scanned",
                    $"{games.Length} spil i ZIP-biblioteket. Opsæt datakilden i Kit for at hente billeder og spiloplysninger.",
                    ChangedItems: 0);
            var matched = 0; var unmatched = 0;
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // When the budget runs out, the loop ends with a break and the reply is still
            // successful, whereas caller cancellation throws out of the loop.
            budget.CancelAfter(TimeSpan.FromMinutes(3));
            foreach (var game in games)
            {
                ct.ThrowIfCancellationRequested();
                if (budget.IsCancellationRequested)
                    break;
                // Only games with no stored metadata are fetched. For example, with 10 games of
                // which 4 have metadata, at most 6 are fetched, and each counts as matched or
                // unmatched.
                if (GameMetadataStore.Load(game.Id) is null)
                    if ((await RefreshMetadataAsync(game.Id, budget.Token)).Success) matched++; else unmatched++;
            }
            // The unmatched sentence appears only when the count is nonzero, and the retry hint
            // appears only once the budget is cancelled.
            return new CartridgeReply(true, "archives_scanned",
                $"{_catalog.All().Count(game => game.CanInstallFromArchive)} spil i ZIP-biblioteket. Oplysninger hentet for {matched} spil.{(unmatched == 0 ? "" : $" {unmatched} spil kræver et rettet navn eller et nyt forsøg.")}{(budget.IsCancellationRequested ? " Hent flere spiloplysninger ved at opdatere biblioteket igen." : "")}",
                ChangedItems: matched);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return new CartridgeReply(false, "archive_scan_failed", ex.Message); }
    }
}
