/*
 * Watches system-wide focus changes, foreground changes and mouse button presses, and calls the
 * dismiss action when the user leaves the target window or clicks outside the keyboard window. The
 * constructor builds two callbacks and keeps them in readonly fields so the delegates passed to
 * native code stay referenced while the hooks exist. Both WinEvent hooks share the focus callback,
 * and the low-level mouse hook uses the other. Dispose sets _disposed, which both callbacks check
 * first, and then removes whichever hooks were installed.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace LorroVel.Sofa;

internal sealed class KeyboardTargetMonitor : IDisposable
{
    private const uint EventObjectFocus = 0x8005;
    private const uint EventSystemForeground = 0x0003;
    private const nint WmLeftButtonDown = 0x0201;
    private const nint WmRightButtonDown = 0x0204;
    private const nint WmMiddleButtonDown = 0x0207;
    private const int WhMouseLl = 14;
    private const uint GetAncestorRoot = 2;

    private readonly Action _dismiss;
    private readonly nint _target;
    private readonly nint _keyboard;
    private readonly WinEvent _focusCallback;
    private readonly MouseHook _mouseCallback;
    private nint _focusHook;
    private nint _foregroundHook;
    private nint _mouseHook;
    private bool _disposed;

    public KeyboardTargetMonitor(nint target, nint keyboard, Action dismiss)
    {
        _target = target; _keyboard = keyboard; _dismiss = dismiss;
        _focusCallback = (_, kind, window, _, _, _, _) =>
        {
            // Events for the keyboard's own windows are ignored, so focusing the keyboard never
            // dismisses it.
            if (_disposed || BelongsTo(window, _keyboard)) return;
            // Dismisses when the target is no longer the foreground window, or when a focus event
            // lands inside the target's own window tree; a foreground change to another window
            // always takes the first branch.
            if (GetForegroundWindow() != _target || kind == EventObjectFocus && BelongsTo(window, _target))
                _dismiss();
        };
        _mouseCallback = (code, message, data) =>
        {
            // A negative hook code must not be processed, and only left, right and middle
            // button-down messages count. The low-level mouse data begins with the screen point,
            // which is read here as a Point.
            if (!_disposed && code >= 0 && message is WmLeftButtonDown or WmRightButtonDown or WmMiddleButtonDown &&
                !BelongsTo(WindowFromPoint(Marshal.PtrToStructure<Point>(data)), _keyboard))
                _dismiss();
            // The message is always forwarded, so clicks reach the window under the cursor whether
            // or not dismissal ran.
            return CallNextHookEx(0, code, message, data);
        };
        _focusHook = SetWinEventHook(EventObjectFocus, EventObjectFocus, 0, _focusCallback, 0, 0, 0);
        _foregroundHook = SetWinEventHook(EventSystemForeground, EventSystemForeground, 0, _focusCallback, 0, 0, 0);
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseCallback, GetModuleHandle(null), 0);
        // Dispose releases any hooks that did succeed before the exception is thrown.
        if (_focusHook == 0 || _foregroundHook == 0 || _mouseHook == 0) { Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
    }

    /// <summary>
    /// A zero target always counts as gone. For example, target 0x10 with foreground 0x20 returns
    /// true, and target 0x10 with foreground 0x10 returns false.
    /// </summary>
    internal static bool ShouldDismiss(nint target, nint foreground) => target == 0 || target != foreground;
    public bool TargetStillActive => !ShouldDismiss(_target, GetForegroundWindow());

    /// <summary>
    /// With flag 2, GetAncestor returns the top-level window, so a child control counts as part of
    /// its root window.
    /// </summary>
    private static bool BelongsTo(nint window, nint root) => window != 0 && (window == root || GetAncestor(window, GetAncestorRoot) == root);

    public void Dispose()
    {
        // The guard makes repeated Dispose calls harmless, and setting the flag first makes late
        // callbacks return early.
        if (_disposed) return;
        _disposed = true;
        if (_focusHook != 0) UnhookWinEvent(_focusHook);
        if (_foregroundHook != 0) UnhookWinEvent(_foregroundHook);
        if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
        _focusHook = _foregroundHook = _mouseHook = 0;
    }

    private delegate void WinEvent(nint hook, uint kind, nint window, int obj, int child, uint thread, uint time);
    private delegate nint MouseHook(int code, nint message, nint data);
    /// <summary>
    /// The field order matches the native POINT layout, which both WindowFromPoint and the
    /// marshalling of mouse data depend on.
    /// </summary>
    private struct Point { public int X; public int Y; }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(Point point);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEvent callback, uint process, uint thread, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(nint hook);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)] private static extern nint SetWindowsHookEx(int kind, MouseHook callback, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
}
