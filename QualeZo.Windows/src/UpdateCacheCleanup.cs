using System.IO;
using System.Text.RegularExpressions;

namespace QualeZo.Windows;

public static class UpdateCacheCleanup
{
    /// <summary>Canonical location shared by the installer and the cleanup task.</summary>
    public static string DefaultRoot => UpdateRestartState.DefaultRoot;

    /// <summary>
    /// Removes old setup partials once per launch. It is not a background service,
    /// so there is no registered update attempt to leak.
    /// </summary>
    public static void Run(string root, Version installedVersion)
    {
        try { RunCore(root, installedVersion); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static void RunCore(string root, Version installedVersion)
    {
        // A missing root or a root that is a reparse point is skipped, so cleanup never follows a
        // link out of the cache.
        if (!Directory.Exists(root)
            || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            return;

        foreach (var file in Directory.EnumerateFiles(root))
        {
            var match = Regex.Match(Path.GetFileName(file), "^(?:QualeZo|SteamMachineHelper)-(\\d+\\.\\d+\\.\\d+)-Setup\\.(?:exe(?:\\.download)?|install\\.log)$");
            // Only files whose setup version is at or below the installed one are deleted; newer
            // downloads are kept for a pending update.
            if (!match.Success || !Version.TryParse(match.Groups[1].Value, out var version) || version > installedVersion) continue;
            try
            {
                // Reparse points are left alone, and a file that is locked or denied is skipped
                // without stopping the loop.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) File.Delete(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
