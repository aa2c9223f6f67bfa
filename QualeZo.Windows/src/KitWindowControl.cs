using Avalonia.Threading;
using QualeZo.Desktop;

namespace QualeZo.Windows;

/// <summary>
/// Shows or hides the Kit window for a workflow step. Both go through the running Avalonia app on
/// its UI thread.
/// </summary>
public sealed class KitWindowControl : IKitWindowControl
{
    public async Task<string> SetVisibleAsync(bool visible)
    {
        if (Avalonia.Application.Current is not App) throw new InvalidOperationException("kit_unavailable");
        if (visible)
        {
            App.ShowFromController();
            return "kit_shown";
        }
        await Dispatcher.UIThread.InvokeAsync(App.HideFromWorkflow);
        return "kit_hidden";
    }
}
