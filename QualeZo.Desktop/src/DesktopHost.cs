/*
 * Configures the Avalonia app builder for App with platform detection and warning-level trace
 * logging.
 */
using Avalonia;
using Avalonia.Logging;

namespace QualeZo.Desktop;

public static class DesktopHost
{
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(LogEventLevel.Warning);
    }
}
