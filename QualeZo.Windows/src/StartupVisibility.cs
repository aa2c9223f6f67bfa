/*
 * Decides whether the window starts hidden, and consumes a one-time flag file that asks for the
 * window to be shown after an install.
 */
using System.IO;

namespace QualeZo.Windows;

internal static class StartupVisibility
{
    internal const string InstallRequestFileName = "show-after-install.flag";

    /// <summary>
    /// --show overrides --background and --open-cartridge, flag names are compared
    /// case-insensitively, and with no flags the window is shown.
    /// </summary>
    internal static bool StartHidden(string[] args)
        => !args.Contains("--show", StringComparer.OrdinalIgnoreCase)
            && (args.Contains("--background", StringComparer.OrdinalIgnoreCase)
                || args.Contains("--open-cartridge", StringComparer.OrdinalIgnoreCase));

    internal static bool ConsumeInstallRequest(string installRoot)
    {
        var path = Path.Combine(installRoot, InstallRequestFileName);
        try
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
