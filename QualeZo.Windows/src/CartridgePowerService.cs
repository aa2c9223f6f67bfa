using LorroVel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace QualeZo.Windows;

/// <summary>
/// The power operations of the pipe: Windows shutdown, restart and lock, and the explicit TV off.
/// The Windows actions need live mode and PowerActionsEnabled, the same gate as sleep; the TV off is
/// gated by the display service itself.
/// </summary>
public sealed class CartridgePowerService(
    ILocalPowerActions actions,
    ICartridgePowerDisplay display,
    IConfiguration configuration,
    ILogger<CartridgePowerService> logger,
    CartridgeActionJournal? journal = null)
{
    public async Task<CartridgeReply> ExecuteAsync(string operation, CancellationToken ct)
    {
        if (operation == "television.off")
            return await display.PowerOffTelevisionAsync(ct);
        if (operation is not ("windows.shutdown" or "windows.restart" or "windows.lock"))
            return new CartridgeReply(false, "unknown_operation");
        if (configuration["Agent:Mode"] != "live" || !configuration.GetValue<bool>("Agent:PowerActionsEnabled"))
            return new CartridgeReply(false, "power_disabled", "Strømhandlinger er ikke aktiveret i Kit.");

        var actionId = journal?.Begin(operation);
        try
        {
            CartridgeReply reply;
            switch (operation)
            {
                case "windows.lock":
                    await actions.LockAsync(ct);
                    reply = new CartridgeReply(true, "windows_locked", "Windows er låst.");
                    break;
                default:
                    // Closing Cartridge (and the TV-off that may follow it) is asked for first. Its
                    // outcome is a reply, not an exception, so a refusal is logged and Windows is
                    // still shut down: the shutdown closes Cartridge anyway.
                    var prepared = await display.PrepareShutdownAsync(ct);
                    if (!prepared.Success)
                        logger.LogWarning("Cartridge was not prepared for {Operation}: {Code}", operation, prepared.Code);
                    if (operation == "windows.restart")
                    {
                        await actions.RestartAsync(ct);
                        reply = new CartridgeReply(true, "windows_restarting", "Windows genstarter.");
                    }
                    else
                    {
                        await actions.ShutdownAsync(ct);
                        reply = new CartridgeReply(true, "windows_shutting_down", "Windows lukker ned.");
                    }
                    break;
            }
            if (actionId is not null) journal!.Complete(actionId, true);
            return reply;
        }
        catch (Exception exception) when (!ct.IsCancellationRequested && exception is
            System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            if (actionId is not null) journal!.Complete(actionId, false);
            logger.LogWarning(exception, "Power action {Operation} failed", operation);
            return new CartridgeReply(false, "power_failed", "Strømhandlingen kunne ikke udføres.");
        }
    }
}
