/*
 * Refreshes metadata across the whole catalog by running the per-game refresh on each entry in
 * turn and folding the results into one reply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QualeZo.Contracts;
using QualeZo.Desktop;
using LorroVel;
using Microsoft.Extensions.Logging;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    private async Task<CartridgeReply> RefreshMetadataAsync(CancellationToken cancellationToken)
    {
        // Returns early only when neither the metadata source nor the store service is available.
        if (!_metadata.IsConfigured && _storeService is null) return new CartridgeReply(false, "metadata_not_configured", "Opsæt datakilden i Kit → Indstillinger → Spilbibliotek → Datakilder.");
        var matched = 0;
        CartridgeReply? firstFailure = null;
        foreach (var game in _catalog.All())
        {
            var result = await RefreshMetadataAsync(game.Id, cancellationToken);
            // Only the metadata_updated code counts as a match; other successful codes are
            // ignored, and ??= keeps the earliest failure.
            if (result.Success && result.Code == "metadata_updated") matched++;
            else if (!result.Success) firstFailure ??= result;
        }
        // An empty catalog reports success for 0 games, while 0 matches with any failure returns
        // that first failure.
        return matched > 0 || firstFailure is null
            ? new CartridgeReply(true, "catalog_refreshed", $"Spiloplysninger opdateret for {matched} spil.{(firstFailure is null ? "" : " Nogle spil kunne ikke matches i datakilden.")}")
            : firstFailure;
    }
}
