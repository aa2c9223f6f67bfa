using LorroVel;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QualeZo.Windows;

/// <summary>
/// Runs the player-data reconciler for the life of the host, so local save captures are published
/// to the shared player-data folder.
/// </summary>
public sealed class CartridgePlayerDataService(
    PlayerDataReconciler reconciler,
    ILogger<CartridgePlayerDataService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await reconciler.RunAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // A reconciler fault stops only the publishing; the host and the Kit keep running, and
            // the next start tries again.
            logger.LogError(exception, "Player data reconciliation stopped");
        }
    }
}
