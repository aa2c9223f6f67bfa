/*
 * Classifies a window by its process name, window class and title, returning true for a fixed set
 * of shell surfaces: task switching, settings, start, search, text input, taskbar and certain
 * explorer island windows. Process names match without regard to case, while classes and titles
 * must match exactly.
 */
namespace LorroVel.Sofa;

internal static class NativeControllerNavigation
{
    public static bool Contains(string processName, string? windowClass = null, string? windowTitle = null)
    {
        // A null, empty or whitespace process name never matches.
        if (string.IsNullOrWhiteSpace(processName)) return false;
        if (IsTaskSwitcher(processName, windowClass, windowTitle)) return true;
        if (processName.StartsWith("SystemSettings", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("StartMenuExperienceHost", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("ShellExperienceHost", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("SearchHost", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("SearchApp", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("TextInputHost", StringComparison.OrdinalIgnoreCase)) return true;
        // Any other process besides explorer stops here, so the class checks below apply only to
        // explorer.
        if (!processName.Equals("explorer", StringComparison.OrdinalIgnoreCase)) return false;
        return windowClass is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "XamlExplorerHostIslandWindow_WASDK" or "XamlExplorerHostIslandWindow" or "Windows.UI.Core.CoreWindow" ||
            (windowClass == "Microsoft.UI.Content.PopupWindowSiteBridge" && windowTitle is "Start" or "Search");
    }

    public static bool IsTaskSwitcher(
        string processName,
        string? windowClass,
        string? title,
        bool requested = false)
    {
        // The || joins both process names into the ternary's condition, so other processes return
        // false. In an island or core window, a title of "Task Switching" or "Opgaveskift"
        // matches. A null or empty title matches only when requested is true, so Contains, which
        // leaves requested false, never matches on an empty title.
        return String.Equals(processName, "explorer", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(processName, "ShellExperienceHost", StringComparison.OrdinalIgnoreCase)
                ? windowClass is "MultitaskingViewFrame" or "TaskSwitcherWnd" ||
                  (windowClass is "XamlExplorerHostIslandWindow" or "XamlExplorerHostIslandWindow_WASDK" or "Windows.UI.Core.CoreWindow" &&
                   ((requested && String.IsNullOrEmpty(title)) || title is "Task Switching" or "Opgaveskift"))
                : false;
    }
}
